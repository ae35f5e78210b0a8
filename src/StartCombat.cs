using UnityEngine;
using System.Collections;
using UnityEngine.Audio;

/// <summary>
/// An event that starts a combat against the specified enemy.
/// </summary>
public class StartCombat : KQEvent
{
    [SerializeField]
    private NPCEntity enemy;

    /// <summary>
    /// Should this enemy survive combat with the player? (Defeat it without killing it)
    /// If so, once the player's victory comes, the enemy will turn back to normal.
    /// </summary>
    [SerializeField]
    private bool enemySurvivesAfter = false;
   
    [SerializeField]
    private Sprite alternativeArena;

    [SerializeField]
    private GameObject alternativeBullroarerRoom;
    
    [SerializeField]
    private AudioClip backgroundSfx;
    
    [SerializeField]
    private float backgroundSfxVolume = 1.0f;
    
    /// <summary>
    /// Get whether the combat should start without the usual partical fade effect.
    /// </summary>
    [SerializeField]
    private bool instantStart;
    
    /// <summary>
    /// Get whether the combat should end without the usual partical fade effect.
    /// </summary>
    [SerializeField]
    private bool instantEnd;

    [SerializeField]
    private bool isTutorialFight;
    /// <summary>
    /// Event handler. Coroutine.
    /// </summary>
    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        // Unlike the other events, the player comes from the game rather than the event arguments,
        // so any entity can trigger a combat.
        PlayerEntity player = DRADERO.KQGame.Player;
        AudioMixer mixer = DRADERO.Audio.Mixer;

        float initial3DMusicVolume = 0f;
        float initial2DSfxVolume = 0f;
        float initial2DMusicVolume = 0f;

        float current3DMusicVolume = 0f;
        float current2DSfxVolume = 0f;
        float current2DMusicVolume = 0f;

        // Read before the fade so the same durations drive both the dim and the restore.
        float lightDownTime = player.LightOnMove.LightDownTime;
        float lightUpTime = player.LightOnMove.LightUpTime;

        // Disable player input.
        player.IsFrozen = true;

        // Prepare events.
        DRADERO.Events.Fire("Logic.PreparingCombat");

        // Wait a second for preparations to be performed.
        for (float t = 0f; t < 1f; t += Time.deltaTime)
        {
            // The counter grows by real frame time up to 1, so this waits about one second of game
            // time, whatever the frame rate.
            yield return null;
        }

        // Get initial values.
        mixer.GetFloat("3DMusicVolume", out initial3DMusicVolume);
        // Each group is captured separately so the restore ramp returns each to its own level.
        mixer.GetFloat("2DSfxVolume", out initial2DSfxVolume);
        mixer.GetFloat("2DMusicVolume", out initial2DMusicVolume);

        // Lower spotlight and music volume.
        if (!instantStart)
        {
            // Eliminate spotlight.
            player.LightOnMove.ChangeSpotSize(lightDownTime, 0f, 0f);

            // All three groups fall together to -80 dB, the mixer floor, over lightDownTime
            // seconds.
            for (float t = 0f; t < 1f; t += (Time.deltaTime / lightDownTime))
            {
                // Lower volume.
                current3DMusicVolume = Mathf.Lerp(initial3DMusicVolume, -80f, t);
                current2DSfxVolume = Mathf.Lerp(initial2DSfxVolume, -80f, t);
                current2DMusicVolume = Mathf.Lerp(initial2DMusicVolume, -80f, t);

                mixer.SetFloat("3DMusicVolume", current3DMusicVolume);
                mixer.SetFloat("2DSfxVolume", current2DSfxVolume);
                mixer.SetFloat("2DMusicVolume", current2DMusicVolume);

                yield return null;
            }
        }

        // Play background sound, if specified.
        if (backgroundSfx)
        {
            // Looped and tagged "combatSfx" so the stop call after combat can find it by name.
            DRADERO.Audio.Play2D(backgroundSfx, true, 0f, "combatSfx", DRADERO.Audio.SfxGroup2D).volume = backgroundSfxVolume;
        }

        // Start the combat. Coroutine.
        yield return DRADERO.KQCombat.StartCombat(enemy, enemySurvivesAfter, alternativeArena, alternativeBullroarerRoom, isTutorialFight);

        // Stop background sound, if specified.
        if (backgroundSfx)
        {
            // Only stopped when one was started, matching the play check above.
            DRADERO.Audio.Stop("combatSfx", false);
        }

        // Return to exploration.
        if (!instantEnd)
        {
            // Restore exploration parameters.
            DRADERO.KQGame.SetExplorationActive();

            // Restore music.
            DRADERO.Audio.UnPause("BackgroundMusic");
            
            // Restore spotlight.
            player.LightOnMove.ChangeSpotSize(0f, 0f, 0f);
            // The spot was snapped to zero first so this grows from nothing to the stationary
            // size.
            player.LightOnMove.ChangeSpotSize(lightUpTime, 0f, player.LightOnMove.StationarySize);

            // Ramps each group from silence back to its captured level over lightUpTime seconds.
            for (float t = 0f; t < 1f; t += (Time.deltaTime / lightUpTime))
            {
                // Raise Volume.
                current3DMusicVolume = Mathf.Lerp(-80f, initial3DMusicVolume, t);
                current2DSfxVolume = Mathf.Lerp(-80f, initial2DSfxVolume, t);
                current2DMusicVolume = Mathf.Lerp(-80f, initial2DMusicVolume, t);
                
                mixer.SetFloat("3DMusicVolume", current3DMusicVolume);
                mixer.SetFloat("2DSfxVolume", current2DSfxVolume);
                mixer.SetFloat("2DMusicVolume", current2DMusicVolume);
                
                yield return null;
            }
        }

        // Make sure of normal music volume.
        mixer.SetFloat("3DMusicVolume", 0f);
        // These hard-set the groups to 0 dB, which can differ from the captured starting levels.
        mixer.SetFloat("2DSfxVolume", 0f);
        mixer.SetFloat("2DMusicVolume", 0f);
        
        // Unlike cutscenes, the player is always unfrozen here, whatever its state before.
        player.IsFrozen = false;
    }
}
