using UnityEngine;
using System.Collections;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

/// <summary>
/// Cinematic events are responsible for all the story cutscenes in the KQ world.
/// </summary>
public class StartCinematics : KQEvent
{
    [SerializeField]
    private string cutsceneName = null;

    [SerializeField]
    private float vignette1Time = 0f;

    [SerializeField]
    private float vignette2Time = 0f;

    [SerializeField]
    private float vignette3Time = 0f;

    [SerializeField]
    private float alternativeBGTime = 0f;

    [SerializeField]
    private float endCutSceneTime = 0f;

    [SerializeField]
    private Sprite alternativeBackground = null;

    [SerializeField]
    private bool alternativeBackgroundAtEnd = false;

    [SerializeField]
    private string sceneToLoadAfter = null;

    /// <summary>
    /// Get whether the cutscene should start without the usual partical fade effect.
    /// </summary>
    [SerializeField]
    private bool instantStart;
    
    /// <summary>
    /// Get whether the cutscene should end without the usual partical fade effect.
    /// </summary>
    [SerializeField]
    private bool instantEnd;

    /// <summary>
    /// Event handler. Coroutine.
    /// </summary>
    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        // The cast assumes the entity that fires this event is always the player; any other entity
        // throws here.
        PlayerEntity player = (PlayerEntity)args.entity;
        
        AudioMixer mixer = DRADERO.Audio.Mixer;

        float initialMasterVolume = 0f;
        float currentMasterVolume = 0f;

        // Saved so the cutscene restores the player's earlier frozen state rather than unfreezing
        // unconditionally; a player let go during the cutscene (as a dialogue it cuts short does on
        // its end) stays free.
        bool wasPlayerFrozen = player.IsFrozen;
        float lightDownTime = player.LightOnMove.LightDownTime;
        float lightUpTime = player.LightOnMove.LightUpTime;

        // Disable player input.
        player.IsFrozen = true;

        // Get initial values.
        mixer.GetFloat("MasterVolume", out initialMasterVolume);

        // Lower spotlight and music volume.
        if (!instantStart)
        {
            // Eliminate spotlight.
            player.LightOnMove.ChangeSpotSize(lightDownTime, 0f, 0f);

            // The step is a fraction of lightDownTime, so the fade lasts about that many seconds;
            // with lightDownTime 0.5 at 60 fps, t rises by about 0.033 per frame, roughly 30
            // frames.
            for (float t = 0f; t < 1f; t += (Time.deltaTime / lightDownTime))
            {
                // Lower volume.
                currentMasterVolume = Mathf.Lerp(initialMasterVolume, -80f, t);
                // MasterVolume is in decibels, and -80 is the mixer's floor, so the fade ends at
                // silence.
                mixer.SetFloat("MasterVolume", currentMasterVolume);

                yield return null;
            }
        }

        // Finish setting volume.
        mixer.SetFloat("MasterVolume", -80f);

        // Start the cutscene. Coroutine.
        if (!string.IsNullOrEmpty(cutsceneName) && cutsceneName != "null")
        {
            // Waits until the cutscene coroutine finishes; the original master volume is passed
            // along so the cutscene can use its own audio level.
            yield return DRADERO.KQCinematics.StartCoroutine(DRADERO.KQCinematics.CutSceneStarter(cutsceneName, alternativeBGTime, vignette1Time, vignette2Time,
                vignette3Time, endCutSceneTime, alternativeBackground, alternativeBackgroundAtEnd, initialMasterVolume));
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
            // The spot was first snapped to zero so this grow starts from nothing and reaches the
            // stationary size over lightUpTime.
            player.LightOnMove.ChangeSpotSize(lightUpTime, 0f, player.LightOnMove.StationarySize);

            for (float t = 0f; t < 1f; t += (Time.deltaTime / lightUpTime))
            {
                // Revert to normal sound.
                currentMasterVolume = Mathf.Lerp(-80f, initialMasterVolume, t);
                mixer.SetFloat("MasterVolume", currentMasterVolume);

                yield return null;
            }
        }

        // Make sure of normal music volume.
        mixer.SetFloat("MasterVolume", 0f);
        
        // Restored only after the fade so the player can't move during the volume ramp.
        player.IsFrozen = wasPlayerFrozen && player.IsFrozen;
        
        // Switch to menu, if desired.
        if (!string.IsNullOrEmpty(sceneToLoadAfter))
        {
            // Loaded last, after volume and input are restored, because loading the scene ends
            // this object's coroutine.
            SceneManager.LoadScene(sceneToLoadAfter);
        }
    }

    /// <summary>
    /// Name of the cutscene to start.
    /// </summary>
    public string CutsceneName { get { return cutsceneName; } }
}
