/*
 * Routes game events to 2D playback and to mixer volume changes. Awake records the mixer's
 * starting levels and registers one handler per event name. Each handler then plays a clip or
 * localized line through DRADERO.Audio, or adjusts exposed mixer parameters. The pause,
 * concentration and dialogue flags are kept as fields and passed together into MixerVolsChanger, a
 * coroutine that fades several mixer groups toward levels chosen from those flags, with one fade
 * kept running at a time. The baseline levels from Awake are what ResetVolumes and the fades
 * return to, and OnSaveState and OnLoadState carry the background clip name and twelve mixer
 * levels across a save.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.Audio;

/// <summary>
/// Main audio controller. In charge of 2D sounds, usually those who belong to the GUI, speeches
/// and background music.
/// It uses the DRADERO.Audio manager to do the real reproduction of the sounds.
/// </summary>
public sealed class KQAudioManager : StatefulMonoBehaviour
{
    #region private fields

    /// <summary>
    /// Indexed by GetMusicIndex, so slot 18 must hold the main menu track and the array needs at
    /// least 19 entries for every listed scene to get music. OnCreditsDismissed plays its last
    /// entry, so the array must not be empty.
    /// </summary>
    [SerializeField]
    private AudioClip[] backgroundMusic;

    [SerializeField]
    private AudioClip combatMusic;

    [SerializeField]
    private AudioClip cutsceneMusic;
    
    [SerializeField]
    private AudioClip pauseMusic;

    [SerializeField]
    private AudioClip gameOverMusic;

    [SerializeField]
    private AudioClip creditsMusic;

    [SerializeField]
    private AudioClip startDialogueClip;

    [SerializeField]
    private AudioClip pauseMenuClip;

    [SerializeField]
    private AudioClip menuSelectClip;

    [SerializeField]
    private AudioClip menuUnSelectClip;

    [SerializeField]
    private AudioClip menuMovedClip;

    [SerializeField]
    private AudioClip combatStartedClip;

    [Tooltip("Value between 0 and 1 to set the attenuation during concentration")]
    private float concentrateAttenuation;

    private AudioClip previousAudioClip;

    /// <summary>
    /// Handle of the running MixerVolsChanger fade, kept so a new concentrate or pause event can
    /// stop it before starting the next one. Two fades running at once would both write the same
    /// mixer parameters every frame.
    /// </summary>
    private Coroutine mixerVolChangeCoroutine;
    /// <summary>
    /// Handle of the credits master-volume fade, kept so ResetVolumes can stop it before restoring
    /// levels.
    /// </summary>
    private Coroutine creditsFadeCoroutine;
    
    private float actualConcFactor;
    /// <summary>
    /// Mixer levels in dB captured in Awake, in the order of Awake's GetFloat calls: 0 master, 1
    /// 2D, 2 3D, 3 2D speech, 4 3D speech, 5 2D sfx, 6 3D sfx, 7 2D music, 8 3D music, 9
    /// concentration, 10 environment, 11 bypass. ResetVolumes and MixerVolsChanger use these
    /// indices directly.
    /// </summary>
    private float[] initialVolumes;

    /// <summary>
    /// Latest states from the pause, concentrate and dialogue events. Each mixer fade receives a
    /// copy of all three so it can combine them.
    /// </summary>
    private bool isPause;
    private bool isConcentrating;
    private bool isDialogueShowing;

    #endregion

    /// <summary>
    /// Gets the combat.
    /// </summary>
    /// <value>The combat.</value>
    public AudioClip CombatMusic
    {
        get
        {
            return combatMusic;
        }
    }

    /// <summary>
    /// Gets the cutscenes music.
    /// </summary>
    /// <value>The cutscenes music.</value>
    public AudioClip CutsceneMusic
    {
        get
        {
            return cutsceneMusic;
        }
    }

    /// <summary>
    /// Gets the start dialogue clip.
    /// </summary>
    /// <value>The start dialogue clip.</value>
    public AudioClip StartDialogueClip
    {
        get
        {
            return startDialogueClip;
        }
    }

    /// <summary>
    /// Called on initialization.
    /// </summary>
    void Awake()
    {
        AudioMixer auMixer = DRADERO.Audio.Mixer;

        // The size and the order of the reads below must match ResetVolumes and the index uses in
        // MixerVolsChanger.
        this.initialVolumes = new float[12];
        this.StateId = new Id128(0x00000001, 0x00000001, 0x00000001, 0x00000001);

        // These values become the baseline, so they are whatever the mixer holds when Awake runs,
        // before any handler registered below has changed it.
        auMixer.GetFloat("MasterVolume", out initialVolumes[0]);
        auMixer.GetFloat("2DVolume", out initialVolumes[1]);
        auMixer.GetFloat("3DVolume", out initialVolumes[2]);
        auMixer.GetFloat("2DSpeechVolume", out initialVolumes[3]);
        auMixer.GetFloat("3DSpeechVolume", out initialVolumes[4]);
        auMixer.GetFloat("2DSfxVolume", out initialVolumes[5]);
        auMixer.GetFloat("3DSfxVolume", out initialVolumes[6]);
        auMixer.GetFloat("2DMusicVolume", out initialVolumes[7]);
        auMixer.GetFloat("3DMusicVolume", out initialVolumes[8]);
        auMixer.GetFloat("ConcentrationVolume", out initialVolumes[9]);
        auMixer.GetFloat("EnvironmentVolume", out initialVolumes[10]);
        auMixer.GetFloat("BypassVolume", out initialVolumes[11]);

        // Scene events registrations
        DRADERO.Events.Register("Logic.GameSceneLoaded", new EventsManager.DRADEROEvent(this.OnGameSceneLoaded));

        // DialogsZone events
        DRADERO.Events.Register("Logic.Concentrate", new EventsManager.DRADEROEvent(this.OnConcentrate));
        DRADERO.Events.Register("Logic.DialogPoppedIn", new EventsManager.DRADEROEvent(this.OnDialoguePoppedIn));
        DRADERO.Events.Register("Logic.DialogStarted", new EventsManager.DRADEROEvent(this.OnDialogueStarted));
        DRADERO.Events.Register("Gui.DialogueDismissed", new EventsManager.DRADEROEvent(this.OnDialogueDismissed));

        // Pause Events
        DRADERO.Events.Register("Logic.GamePause", new EventsManager.DRADEROEvent(this.OnGamePause));
        DRADERO.Events.Register("Logic.GameOver", new EventsManager.DRADEROEvent(this.OnGameOver));
        DRADERO.Events.Register("Logic.EndGameOver", new EventsManager.DRADEROEvent(this.OnGameOverEnd));

        // Credits Events
        DRADERO.Events.Register("Logic.CreditsRollIn", new EventsManager.DRADEROEvent(this.OnCreditsRollIn));
        DRADERO.Events.Register("Gui.CreditsOver", new EventsManager.DRADEROEvent(this.OnCreditsOver));
        DRADERO.Events.Register("Gui.CreditsDismissed", new EventsManager.DRADEROEvent(this.OnCreditsDismissed));

        // Save Events
        DRADERO.Events.Register("Logic.SaveGame", new EventsManager.DRADEROEvent(this.OnSaveGame));
        
        // Menu Events
        DRADERO.Events.Register("Gui.MenuSelect", new EventsManager.DRADEROEvent(this.OnMenuSelect));
        DRADERO.Events.Register("Gui.MenuUnSelect", new EventsManager.DRADEROEvent(this.OnMenuUnSelect));
        DRADERO.Events.Register("Gui.MenuMoved", new EventsManager.DRADEROEvent(this.OnMenuMoved));

        // Voice menu Events
        DRADERO.Events.Register("Gui.VoiceMenu", new EventsManager.DRADEROEvent(this.OnVoiceMenu));

        DRADERO.Events.Register("Logic.PreparingCombat", new EventsManager.DRADEROEvent(this.OnCombatPrepared));
        DRADERO.Events.Register("Logic.CombatStarted", new EventsManager.DRADEROEvent(this.OnCombatStarted));
    }
    
    /// <summary>
    /// The combat cue sounds when combat is being prepared, ahead of the combat music that
    /// OnCombatStarted begins.
    /// </summary>
    private void OnCombatPrepared(object[] parameters)
    {
        DRADERO.Audio.Play2D(combatStartedClip, false, 0.0f, "2DGeneric", DRADERO.Audio.MasterGroup);
    }

    private void OnCombatStarted(object[] parameters)
    {
        // Background music is paused rather than stopped, and combat music loops under its own
        // name so OnGamePause and OnGameOver can address it separately.
        DRADERO.Audio.Pause("BackgroundMusic");
        DRADERO.Audio.Play2D(DRADERO.KQAudio.CombatMusic, true, 0.0f, "CombatMusic");
        // 0 dB is unity gain on a mixer group, so these three groups go to full level for combat
        // whatever an earlier fade left them at.
        DRADERO.Audio.Mixer.SetFloat("3DMusicVolume", 0f);
        DRADERO.Audio.Mixer.SetFloat("2DSfxVolume", 0f);
        DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", 0f);
    }

    private void OnVoiceMenu(object[] parameters)
    {
        // parameters[0] is the localized key passed to PlayLocalized2D.
        string title = (string)parameters[0];
        float delay = 0.3f;

        // An optional second element overrides the 0.3 delay. The unboxing cast needs a boxed
        // float there, so a boxed double or int would throw InvalidCastException.
        if (parameters.Length == 2)
            delay = (float)parameters[1];
        DRADERO.Audio.PlayLocalized2D(title, false, delay, "UISource", null);
    }

    private void OnMenuSelect(object[] parameters)
    {
        // All three menu sounds play once, with no delay, on the master group.
        DRADERO.Audio.Play2D(menuSelectClip, false, 0.0f, "2DGeneric", DRADERO.Audio.MasterGroup);
    }

    private void OnMenuUnSelect(object[] parameters)
    {
        DRADERO.Audio.Play2D(menuUnSelectClip, false, 0.0f, "2DGeneric", DRADERO.Audio.MasterGroup);
    }

    private void OnMenuMoved(object[] parameters)
    {
        DRADERO.Audio.Play2D(menuMovedClip, false, 0.0f, "2DGeneric", DRADERO.Audio.MasterGroup);
    }

    private void OnSaveGame(object[] parameters)
    {
        DRADERO.Audio.PlayLocalized2D("GameSaved", false, 0.5f, "2DGeneric", DRADERO.Audio.MasterGroup);
    }

    private void OnGameSceneLoaded(object[] parameters)
    {
        // parameters[0] is the name of the scene that was loaded.
        string aLevel = (string)parameters[0];

        // Mixer levels go back to the Awake baseline and the credits fade is stopped first, so a
        // master volume silenced by the credits does not carry into the new scene.
        this.ResetVolumes();

        // Now stop any previous audio
        DRADERO.Audio.StopAll(true);
        DRADERO.Audio.StopAllLocalized(true);

        // A track is chosen only when IsStateLoaded is false or the scene is the main menu;
        // otherwise no music is started here.
        if (!IsStateLoaded || aLevel == "MainMenu")
        {
            // Change scene for a different background music
            int clipIndex = GetMusicIndex(aLevel);

            // GetMusicIndex returns -1 for any scene name it does not list, which leaves the scene
            // silent after StopAll.
            if (clipIndex >= 0)
            {
                // Change the clip
                DRADERO.Audio.Play2D(backgroundMusic[clipIndex], true, 0.1f, "BackgroundMusic");
            }
        }
    }

    /// <summary>
    /// Maps a scene name to a backgroundMusic slot, and several names may share one: "DemoLevel"
    /// and "Level00" both give 0, while "Level04.3" gives 7. Any unlisted name keeps the initial
    /// -1.
    /// </summary>
    private int GetMusicIndex(string sceneName)
    {
        int result = -1;

        switch (sceneName)
        {
            case "DemoLevel":
            case "Level00":
                result = 0;
                break;

            case "Level01":
                result = 1;
                break;

            case "Level02.1":
                result = 2;
                break;

            case "Level02.2":
                result = 3;
                break;

            case "Level03":
                result = 4;
                break;

            case "Level04.1":
                result = 5;
                break;

            case "Level04.2":
                result = 6;
                break;

            case "Level04.3":
                result = 7;
                break;

            case "Level04.4":
                result = 8;
                break;

            case "Level05":
                result = 9;
                break;

            case "Level06":
                result = 10;
                break;

            case "Level07.1":
                result = 11;
                break;

            case "Level07.2":
                result = 12;
                break;

            case "Level07.3":
                result = 13;
                break;
                
            case "Level08":
                result = 14;
                break;

            case "Level09.1":
                result = 15;
                break;

            case "Level09.2":
                result = 16;
                break;

            case "Level10":
                result = 17;
                break;

            case "MainMenu":
                result = 18;
                break;
        }

        return result;
    }

    private void OnCreditsRollIn(object[] parameters)
    {
        // Change the clip
        DRADERO.Audio.Play2D(creditsMusic, false, 0.0f, "BackgroundMusic");
    }

    /// <summary>
    /// Fades master to -79 dB over one second of unscaled time. Nothing here brings it back until
    /// ResetVolumes runs, for example from OnCreditsDismissed or a scene load.
    /// </summary>
    private void OnCreditsOver(object[] parameters)
    {
        // Fade out the master volume
        creditsFadeCoroutine = StartCoroutine(MixerValueChanger("MasterVolume", -79.0f, 1.0f));
    }

    private void OnCreditsDismissed(object[] parameters)
    {
        // Stop previous background music
        DRADERO.Audio.Stop("BackgroundMusic", false);

        // Restart audio
        int clipIndex = backgroundMusic.Length - 1;        
        // Plays the last backgroundMusic entry looped; an empty array would make the index -1 and
        // throw. ResetVolumes then stops the credits fade and restores master, so the new track
        // can be heard.
        DRADERO.Audio.Play2D(backgroundMusic[clipIndex], true, 0.1f, "BackgroundMusic");

        this.ResetVolumes();
    }

    private void OnGameOver(object[] parameters)
    {
        // Combat music is stopped first so it does not play under the game over track, which goes
        // to the BackgroundMusic channel without looping.
        DRADERO.Audio.Stop("CombatMusic", false);

        // Change the clip
        DRADERO.Audio.Play2D(gameOverMusic, false, 0.0f, "BackgroundMusic");

        // Play the voice
        DRADERO.Audio.PlayLocalized2D("GameOver", false, 0.2f, "UISource");
    }

    /// <summary>
    /// Restores baseline levels so the mixer state left by the game over does not persist into
    /// loading.
    /// </summary>
    private void OnGameOverEnd(object[] parameters)
    {
        this.ResetVolumes();

        // Play the voice
        DRADERO.Audio.PlayLocalized2D("Loading", false, 0.0f, "UISource");
    }

    private void OnConcentrate(object[] parameters)
    {
        // parameters[0] is a bool: true to enter concentration, false to leave it.
        isConcentrating = (bool)parameters[0]; 
        
        // Any fade still running is stopped first. The new fade reads the mixer's current values
        // as its start, so reversing halfway continues from the present level instead of jumping.
        if(mixerVolChangeCoroutine != null)
            StopCoroutine(mixerVolChangeCoroutine);
        
        // Concentration switches in 0.1 seconds, while pause changes use 1 second.
        mixerVolChangeCoroutine = StartCoroutine(MixerVolsChanger(isConcentrating, isPause, isDialogueShowing, 0.1f));
    }

    private void OnDialoguePoppedIn(object[] parameters)
    {
        DRADERO.Audio.Play2D(startDialogueClip, false, 0.0f, "dialogueStarted");
        // Only the flag is set here. The mixer is not refaded until the next concentrate or pause
        // event, which then applies the dialogue levels.
        isDialogueShowing = true;
    }

    private void OnDialogueDismissed(object[] parameters)
    {
        isDialogueShowing = false;
    }

    private void OnDialogueStarted(object[] parameters)
    {
        // Expects at least five parameters: [0] the localized key, and [3] and [4] direction
        // vectors; [1] and [2] are not read here.
        Vector3 expectedPlayerDirection = (Vector3)parameters[3];
        Vector3 actualPlayerDirection = (Vector3)parameters[4];

        // Setup spatialization of this sound. We use a DialogueSpatializer for that
        LocalizedAudio audio = DRADERO.Audio.PlayLocalized2D((string)parameters[0], false, 0.0f, "DialogueSource");
        // Reuses a DialogueSpatializer already on the playing object and adds one only when
        // absent, so repeated dialogues on one object do not stack components.
        DialogueSpatializer spatializer = audio.gameObject.GetComponent<DialogueSpatializer>();

        if (!spatializer)
        {
            spatializer = audio.gameObject.AddComponent<DialogueSpatializer>();
        }

        spatializer.ExpectedPlayerDirection = expectedPlayerDirection;
        spatializer.ActualPlayerDirection = actualPlayerDirection;
    }

    private void OnGamePause(object[] parameters)
    {
        // The flag is stored before the cinematic check, so later fades see it even when this call
        // returns early without touching audio or the mixer.
        isPause = (bool)parameters[0];
        if (DRADERO.KQCinematics.IsPlaying)
        {
            //Cutscene music has priority
            return;
        }

        // The ding plays both when pausing and when unpausing.
        DRADERO.Audio.Play2D(pauseMenuClip, false, 0.0f, "pauseMenuDing", DRADERO.Audio.MasterGroup);

        if (isPause)
        {
            // Dialogue is paused, and pause music loops under its own name, which the unpause
            // branch stops.
            DRADERO.Audio.PauseLocalized("DialogueSource");
            DRADERO.Audio.Play2D(pauseMusic, true, 0.0f, "pauseMusicBG");

            if (DRADERO.KQCombat.IsFighting)
            {
                // BackgroundMusic es el sonido global de ciertas músicas durante la ejecución.
                // CombatMusic sonido global de la música en combate.
                // VoiceAudioSrc es el sonido asignado a las voces de la entidad.
                // FrontHandsAudioSrc es el sonido asignado a las acciones de curarse con píldoras y de bloquear del héroe.
                // LeftHandAudioSrc es el sonido asignado a los brazaletes izquierdos del héroe.
                // RightHandAudioSrc es el sonido asignado a los brazaletes derechos del héroe.
                // FootAudioSrc es el sonido asignado a las pisadas de la entidad.
                // combatSfx es el sonido global de actualizacón del combo.
                DRADERO.Audio.Pause("combatSfx");
                DRADERO.Audio.Pause("CombatMusic");
                PlayerEntity player = DRADERO.KQCombat.CombatPlayer;
                player.VoiceAudioSrc.Pause();
                player.FrontHandsAudioSrc.Pause();
                player.LeftHandAudioSrc.Pause();
                player.RightHandAudioSrc.Pause();
                player.FeetAudioSrc.Pause();
                for (int i = 0; i < DRADERO.KQCombat.Enemies.Count; i++)
                {
                    NPCEntity enemy = DRADERO.KQCombat.Enemies[i];
                    enemy.VoiceAudioSrc.Pause();
                    enemy.FrontHandsAudioSrc.Pause();
                    enemy.FeetAudioSrc.Pause();
                }
            }
            else
            {
                DRADERO.Audio.Pause("BackgroundMusic");
            }
        }
        else
        {
            // UISource carries the voice-menu lines from OnVoiceMenu, and they are cut off when
            // the game resumes.
            DRADERO.Audio.StopLocalized("UISource", false);
            DRADERO.Audio.Stop("pauseMusicBG", false);
            DRADERO.Audio.UnPauseLocalized("DialogueSource");

            // Mirrors the pause branch source for source; a source added to one branch needs the
            // matching call in the other, or it stays paused or was never paused.
            if (DRADERO.KQCombat.IsFighting)
            {
                DRADERO.Audio.UnPause("combatSfx");
                DRADERO.Audio.UnPause("CombatMusic");
                PlayerEntity player = DRADERO.KQCombat.CombatPlayer;
                player.VoiceAudioSrc.UnPause();
                player.FrontHandsAudioSrc.UnPause();
                player.LeftHandAudioSrc.UnPause();
                player.RightHandAudioSrc.UnPause();
                player.FeetAudioSrc.UnPause();
                for (int i = 0; i < DRADERO.KQCombat.Enemies.Count; i++)
                {
                    NPCEntity enemy = DRADERO.KQCombat.Enemies[i];
                    enemy.VoiceAudioSrc.UnPause();
                    enemy.FrontHandsAudioSrc.UnPause();
                    enemy.FeetAudioSrc.UnPause();
                }
            }
            else
            {
                DRADERO.Audio.UnPause("BackgroundMusic");
            }
        }

        if (mixerVolChangeCoroutine != null)
            StopCoroutine(mixerVolChangeCoroutine);
        // With a one-second fade at 60 frames per second, t grows by about 1/60 per frame, so the
        // change spans about 60 frames.
        mixerVolChangeCoroutine = StartCoroutine(MixerVolsChanger(isConcentrating, isPause, isDialogueShowing, 1.0f));
    }

    /// <summary>
    /// Flags are copied in at the start, so later events do not alter a running fade; callers stop
    /// it and start a new one. Concentration drives the concentration, environment, 3D music and 3D
    /// speech groups. 3D volume and 2D music follow pause first, then concentration, then dialogue,
    /// then normal play.
    /// </summary>
    private IEnumerator MixerVolsChanger(bool isConcentrating, bool isPause, bool isDialogueShowing, float seconds)
    {
        AudioMixer auMixer = DRADERO.Audio.Mixer;

        float initialConcVol, initialEnvVol, initial3DMusVol, initial3DSpVol, initial2DMusVol, initial3DVol;

        // Start points come from the live mixer, not the baseline, so an interrupted fade carries
        // on from where it stopped.
        auMixer.GetFloat("ConcentrationVolume", out initialConcVol);
        auMixer.GetFloat("EnvironmentVolume", out initialEnvVol);
        auMixer.GetFloat("3DMusicVolume", out initial3DMusVol);
        auMixer.GetFloat("3DSpeechVolume", out initial3DSpVol);
        auMixer.GetFloat("2DMusicVolume", out initial2DMusVol);
        auMixer.GetFloat("3DVolume", out initial3DVol);
        
        float t = 0;

        // t advances by unscaled time divided by seconds, so the fade still runs while
        // Time.timeScale is 0 during pause. With seconds 0.1 and 0.02-second frames, t steps 0,
        // 0.2, 0.4 and so on, and the loop ends after about five frames.
        while (t < 1)
        {
            if (isConcentrating)
            {
                // Concentration raises its own group to 0 dB and drives environment, 3D music and
                // 3D speech to -80 dB, the lowest level a mixer group takes.
                auMixer.SetFloat("ConcentrationVolume", Mathf.Lerp(initialConcVol, 0.0f, t));
                auMixer.SetFloat("EnvironmentVolume", Mathf.Lerp(initialEnvVol, -80.0f, t));
                auMixer.SetFloat("3DMusicVolume", Mathf.Lerp(initial3DMusVol, -80.0f, t));
                auMixer.SetFloat("3DSpeechVolume", Mathf.Lerp(initial3DSpVol, -80.0f, t));
            }
            else
            {
                auMixer.SetFloat("ConcentrationVolume", Mathf.Lerp(initialConcVol, initialVolumes[9], t));
                auMixer.SetFloat("EnvironmentVolume", Mathf.Lerp(initialEnvVol, initialVolumes[10], t));
                auMixer.SetFloat("3DMusicVolume", Mathf.Lerp(initial3DMusVol, initialVolumes[8], t));
                auMixer.SetFloat("3DSpeechVolume", Mathf.Lerp(initial3DSpVol, initialVolumes[4], t));
            }

            if (isPause)
            {
                auMixer.SetFloat("3DVolume", Mathf.Lerp(initial3DVol, -80.0f, t));
                auMixer.SetFloat("2DMusicVolume", Mathf.Lerp(-80.0f, initialVolumes[7], t));
            }
            else if (isConcentrating)
            {
                auMixer.SetFloat("3DVolume", Mathf.Lerp(initial3DVol, initialVolumes[2], t));
                auMixer.SetFloat("2DMusicVolume", Mathf.Lerp(initial2DMusVol, -80.0f, t));
            }
            else if(isDialogueShowing)
            {
                // A showing dialogue ducks 3D to -20 dB and 2D music to -40 dB instead of
                // silencing them.
                auMixer.SetFloat("3DVolume", Mathf.Lerp(initial3DVol, -20.0f, t));
                auMixer.SetFloat("2DMusicVolume", Mathf.Lerp(initial2DMusVol, -40.0f, t));
            }
            else
            {
                auMixer.SetFloat("3DVolume", Mathf.Lerp(initial3DVol, initialVolumes[2], t));
                auMixer.SetFloat("2DMusicVolume", Mathf.Lerp(-80.0f, initialVolumes[7], t));
            }

            // Yielding before t advances makes the first frame apply t = 0, the starting values.
            yield return null;
            t += Time.unscaledDeltaTime / seconds;
        }

        // The loop's last write used t below 1, so the exact targets are written once more here,
        // with the same branch order as inside the loop.
        if (isConcentrating)
        {
            auMixer.SetFloat("ConcentrationVolume", 0.0f);
            auMixer.SetFloat("EnvironmentVolume", -80.0f);
            auMixer.SetFloat("3DMusicVolume", -80.0f);
            auMixer.SetFloat("3DSpeechVolume", -80.0f);
        }
        else
        {
            auMixer.SetFloat("ConcentrationVolume", initialVolumes[9]);
            auMixer.SetFloat("EnvironmentVolume", initialVolumes[10]);
            auMixer.SetFloat("3DMusicVolume", initialVolumes[8]);
            auMixer.SetFloat("3DSpeechVolume", initialVolumes[4]);
        }

        if (isPause)
        {
            auMixer.SetFloat("3DVolume", -80.0f);
            auMixer.SetFloat("2DMusicVolume", initialVolumes[7]);
        }
        else if (isConcentrating)
        {
            auMixer.SetFloat("3DVolume", initialVolumes[2]);
            auMixer.SetFloat("2DMusicVolume", -80.0f);
        }
        else if (isDialogueShowing)
        {
            auMixer.SetFloat("3DVolume", -20.0f);
            auMixer.SetFloat("2DMusicVolume", -40.0f);
        }
        else
        {
            auMixer.SetFloat("3DVolume", initialVolumes[2]);
            auMixer.SetFloat("2DMusicVolume", initialVolumes[7]);
        }
    }

    /// <summary>
    /// Fades one exposed parameter to newVolume over time seconds of unscaled time. If time is 0,
    /// the division leaves t no longer at most 1 after the first frame, so the final SetFloat
    /// applies the target at once.
    /// </summary>
    private IEnumerator MixerValueChanger(string valueName, float newVolume, float time)
    {
        AudioMixer auMixer = DRADERO.Audio.Mixer;

        float initial;

        auMixer.GetFloat(valueName, out initial);

        float t = 0;

        while (t <= 1)
        {
            auMixer.SetFloat(valueName, Mathf.Lerp(initial, newVolume, t));

            yield return null;
            t += Time.unscaledDeltaTime / time;
        }

        // Writes the exact target, since the loop's last lerp may have used a t short of 1.
        auMixer.SetFloat(valueName, newVolume);
    }

    /// <summary>
    /// Reset the original volumes of the audio mixer.
    /// </summary>
    private void ResetVolumes()
    {
        AudioMixer auMixer = DRADERO.Audio.Mixer;

        // A credits fade still running would drive the master volume down again.
        if (creditsFadeCoroutine != null)
            StopCoroutine(creditsFadeCoroutine);

        // Writes all twelve baselines from Awake, by the same indices Awake filled.
        auMixer.SetFloat("MasterVolume", initialVolumes[0]);
        auMixer.SetFloat("2DVolume", initialVolumes[1]);
        auMixer.SetFloat("3DVolume", initialVolumes[2]);
        auMixer.SetFloat("2DSpeechVolume", initialVolumes[3]);
        auMixer.SetFloat("3DSpeechVolume", initialVolumes[4]);
        auMixer.SetFloat("2DSfxVolume", initialVolumes[5]);
        auMixer.SetFloat("3DSfxVolume", initialVolumes[6]);
        auMixer.SetFloat("2DMusicVolume", initialVolumes[7]);
        auMixer.SetFloat("3DMusicVolume", initialVolumes[8]);
        auMixer.SetFloat("ConcentrationVolume", initialVolumes[9]);
        auMixer.SetFloat("EnvironmentVolume", initialVolumes[10]);
        auMixer.SetFloat("BypassVolume", initialVolumes[11]);
    }

    /// <summary>
    /// Object is saving its state.
    /// </summary>
    /// <returns>The state to save.</returns>
    public override object OnSaveState()
    {
        AudioMixer auMixer = DRADERO.Audio.Mixer;

        // Save the current background music and the volumes        
        object[] state = new object[2];
        
        // Saves the name of the clip on the BackgroundMusic source. OnLoadState looks it up by
        // this name under the Resources path "Audio/Music/".
        state[0] = DRADERO.Audio.GetAudioSource("BackgroundMusic").clip.name;
        // Volumes are saved in an order different from initialVolumes: 0 2D, 1 3D, 2 bypass, 3
        // concentration, 4 environment, 5 master, and so on. OnLoadState must read them in this
        // order; master is slot 5 here but slot 0 in initialVolumes.
        state[1] = new float[12];

        auMixer.GetFloat("2DVolume", out ((float[])state[1])[0]);
        auMixer.GetFloat("3DVolume", out ((float[])state[1])[1]);
        auMixer.GetFloat("BypassVolume", out ((float[])state[1])[2]);
        auMixer.GetFloat("ConcentrationVolume", out ((float[])state[1])[3]);
        auMixer.GetFloat("EnvironmentVolume", out ((float[])state[1])[4]);
        auMixer.GetFloat("MasterVolume", out ((float[])state[1])[5]);
        auMixer.GetFloat("3DMusicVolume", out ((float[])state[1])[6]);
        auMixer.GetFloat("2DMusicVolume", out ((float[])state[1])[7]);
        auMixer.GetFloat("3DSfxVolume", out ((float[])state[1])[8]);
        auMixer.GetFloat("2DSfxVolume", out ((float[])state[1])[9]);
        auMixer.GetFloat("3DSpeechVolume", out ((float[])state[1])[10]);
        auMixer.GetFloat("2DSpeechVolume", out ((float[])state[1])[11]);

        return state;
    }

    /// <summary>
    /// Objecy is loading its state. There is a need to initialize all data.
    /// </summary>
    /// <param name="oldState">The state where to load the data.</param>
    public override void OnLoadState(object oldState)
    {
        // We want to keep previous background music, as well as the volumes state
        object[] state = (object[])oldState;
        // oldState must be the two-element array from OnSaveState: [0] the clip name and [1] the
        // twelve volumes.
        float[] volumes = (float[])state[1];
        string audioName = (string)state[0];

        // Load audio        
        AudioClip clip = Resources.Load<AudioClip>("Audio/Music/" + audioName);

        // Pause and dialogue flags are cleared so the next fade does not act on states from before
        // the load; the saved mixer levels below are applied as they are.
        isPause = false;
        isDialogueShowing = false;

        AudioMixer auMixer = DRADERO.Audio.Mixer;

        // Apply volume levels
        auMixer.SetFloat("2DVolume", volumes[0]);
        auMixer.SetFloat("3DVolume", volumes[1]);
        auMixer.SetFloat("BypassVolume", volumes[2]);
        auMixer.SetFloat("ConcentrationVolume", volumes[3]);
        auMixer.SetFloat("EnvironmentVolume", volumes[4]);
        auMixer.SetFloat("MasterVolume", volumes[5]);
        auMixer.SetFloat("3DMusicVolume", volumes[6]);
        auMixer.SetFloat("2DMusicVolume", volumes[7]);
        auMixer.SetFloat("3DSfxVolume", volumes[8]);
        auMixer.SetFloat("2DSfxVolume", volumes[9]);
        auMixer.SetFloat("3DSpeechVolume", volumes[10]);
        auMixer.SetFloat("2DSpeechVolume", volumes[11]);

        // Now reproduce it.
        if (clip)
        {
            // Reached only when Resources.Load found a clip with the saved name; otherwise just
            // the warning is logged. The volume levels above are applied in either case.
            DRADERO.Audio.Play2D(clip, true, 0.0f, "BackgroundMusic");
        }
        else
        {
            Debug.LogWarning("No background music found");
        }
    }
}
