/*
 * xUnit facts that load the level, drive the engine with Engine.Run, Engine.Step and key presses,
 * and then check the audio stack. They cover the listener's probe and local absorption, the fan's
 * occlusion, reverb, late reflections and interaural delay, and the DRADERO.Audio manager's music,
 * menu sounds, mixer volumes and fades. Every fact starts by loading the level, either directly or
 * through Fan, before it looks up any object. Signal checks read 8192 samples of one output
 * channel with Output and measure them with Bands, Energy and Lag, mostly as ratios between two
 * readings. Teleport moves the player to whole-unit points on the x-z plane.
 */
using System;
using System.Linq;
using Gartelin.BullRoarer.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class AudioTests
{
    /// <summary>The level's fan, humming in the east room behind the partition from the player's start.</summary>
    private static AudioSource Fan()
    {
        // Because Fan loads the level itself, the facts built on it never call GameHost.Level.
        GameHost.Level();
        // The source sits on the HotSpot child of Fan; the reverb fact moves its parent to carry
        // the source away from the rooms.
        return GameHost.Find<AudioSource>("Fan/HotSpot");
    }

    /// <summary>
    /// Height is always 0; the facts use (2, 0) for the east room and (1, 0) for a point whose line
    /// to the fan passes the doorway.
    /// </summary>
    private static void Teleport(int x, int z)
    {
        DRADERO.KQGame.Player.Move(new Vector3(x, 0f, z), true);
    }

    /// <summary>
    /// Channel 0 is the left ear and 1 the right, as the late-reflection fact reads them; the 8192
    /// length also sets the window that Lag sums over, which needs well over 1200 samples.
    /// </summary>
    private static float[] Output(AudioSource source, int channel)
    {
        var samples = new float[8192];
        source.GetOutputData(samples, channel);
        return samples;
    }

    /// <summary>Levels of the low band (a 32-sample moving average) and of the high band (the first difference).</summary>
    private static (double low, double high) Bands(float[] x)
    {
        // low and high collect squares over the whole buffer; sum is the running total of a
        // sliding 32-sample window.
        double low = 0, high = 0, sum = 0;
        for (int i = 1; i < x.Length; i++)
        {
            // From i = 32 on, the sample that leaves the window is taken off, so sum always covers
            // the last 32 samples at most.
            sum += x[i] - (i >= 32 ? x[i - 32] : 0f);
            // Dividing by 1024 = 32² squares the window's mean: a steady 0.5 gives a sum of 16 and
            // 16² / 1024 = 0.25 = 0.5², while an alternating ±0.5 averages to about 0.
            low += sum * sum / 1024;
            // The first difference cancels slow changes: a steady 0.5 adds 0, while an alternating
            // ±0.5 adds 1 per sample.
            high += (x[i] - x[i - 1]) * (x[i] - x[i - 1]);
        }
        // These are root sums rather than means, so only ratios between buffers of equal length
        // mean anything, and the facts use them only that way.
        return (Math.Sqrt(low), Math.Sqrt(high));
    }

    /// <summary>
    /// Sums in double; the late fact compares left to right with it, so the buffer length cancels
    /// out.
    /// </summary>
    private static double Energy(float[] x) => x.Sum(v => (double)v * v);

    /// <summary>The lag, in samples, at which b best matches a: a[i] against b[i - lag].</summary>
    private static int Lag(float[] a, float[] b, int from, int to)
    {
        // Tries every lag from 'from' to 'to' inclusive and keeps the one with the largest raw
        // cross-correlation.
        return Enumerable.Range(from, to - from + 1).MaxBy(lag =>
        {
            double c = 0;
            // The range 1100 to length − 100 keeps b[i − lag] inside the buffer for lags from −100
            // to 1100. With a == b and from = 8, lag 0 (the signal against itself) is left out, so
            // the peak is the strongest delayed copy.
            for (int i = 1100; i < a.Length - 100; i++) c += a[i] * b[i - lag];
            return c;
        });
    }

    /// <summary>
    /// Returns the source the audio manager keeps under that id; the last fact expects null once
    /// StopAll has run and a step has passed.
    /// </summary>
    private static AudioSource Source2D(string id) => DRADERO.Audio.GetAudioSource(id);

    [Fact]
    public void TheListenerSweepsItsRoomAndFollowsTheProbeItStandsIn()
    {
        GameHost.Level();
        var listener = GameHost.Find<BullRoarerListenerFilter>("Player/Camera");
        Probe west = GameHost.Find<Probe>("Acoustics/WestProbe");
        // The player starts in the west room, so a tenth of a second must already put the listener
        // on the west probe.
        Engine.Run(0.1f);
        Assert.Same(west, listener.CurrentProbe);
        // Within the probe's reach the only surface of the west room is the wooden partition.
        SolidMaterialProperties wood = SolidMaterialProperties.SOLID_MATERIALS[(int)SolidMaterial.ThickWood];
        // Precision 4 compares to four decimal places: with wood the only surface in reach, the
        // local figures must equal wood's own coefficients.
        Assert.Equal(wood.LowFreqAbsCoefficient, listener.LocalLowFreqAbsorption, 4);
        Assert.Equal(wood.HighFreqAbsCoefficient, listener.LocalHighFreqAbsorption, 4);
        Assert.Equal(wood.ResonanceIndex, listener.LocalResonanceIndex, 4);
        Assert.InRange(listener.LocalClosureIndex, 0.05f, 0.5f);
        Assert.InRange(listener.LocalAverageDistance, 1f, west.RoomMaxDistance * 0.5f);

        // (2, 0) lies in the east room, and one second of running must switch CurrentProbe to the
        // east probe.
        Teleport(2, 0);
        Engine.Run(1f);
        Assert.Same(GameHost.Find<Probe>("Acoustics/EastProbe"), listener.CurrentProbe);
        // The east room adds the brick wall to the partition.
        Assert.InRange(listener.LocalLowFreqAbsorption, wood.LowFreqAbsCoefficient + 0.01f, 0.38f);
    }

    [Fact]
    public void AWallBetweenTheFanAndTheListenerMufflesTheHighBandMostAndAClearLineLeavesItAsItIs()
    {
        AudioSource fan = Fan();
        Engine.Run(0.1f);
        // The baseline bands are taken 0.1 s in, before the muffling has had time to act.
        var (low0, high0) = Bands(Output(fan, 0));
        // After seven more seconds the low band must have fallen to 0.1–5% of the baseline and the
        // high band's ratio to under half of that; for example, low/low0 = 0.02 needs high/high0
        // below 0.01.
        Engine.Run(7f);
        var (low, high) = Bands(Output(fan, 0));
        Assert.InRange(low / low0, 0.001, 0.05);
        // The message reports both ratios when the check fails.
        Assert.True(high / high0 < 0.5 * low / low0, "high band " + high / high0 + ", low band " + low / low0);

        // From (1, 0) the line to the fan passes through the doorway.
        Teleport(1, 0);
        // Four seconds later the source filter must report another room but a clear line of sight,
        // and the high-to-low ratio must be back within 25% of the baseline: a baseline of 0.4
        // allows 0.3 to 0.5.
        Engine.Run(4f);
        var (low1, high1) = Bands(Output(fan, 0));
        Assert.False(fan.GetComponent<BullRoarerSourceFilter>().IsListenerSameRoom);
        Assert.True(fan.GetComponent<BullRoarerSourceFilter>().IsListenerLoS);
        Assert.InRange(high1 / low1, 0.75 * high0 / low0, 1.25 * high0 / low0);
    }

    [Fact]
    public void AListenerOnTheIgnoreRaycastLayerSeesTheFanAgainOnceTheLineToItClears()
    {
        AudioSource fan = Fan();
        // Off the casts, the listener's own collider no longer stands on the line to the source.
        GameObject.Find("Player/Camera").layer = 2;
        Engine.Run(1f);
        var filter = fan.GetComponent<BullRoarerSourceFilter>();
        // At the start the wall still blocks the line, so the layer change alone must not restore
        // line of sight; only the move to (1, 0) does.
        Assert.False(filter.IsListenerLoS);
        Teleport(1, 0);
        Engine.Run(1f);
        Assert.True(filter.IsListenerLoS);
    }

    [Fact]
    public void TheFansReverbComesFromTheProbesAroundItAndThePresetOutsideThem()
    {
        AudioSource fan = Fan();
        Engine.Run(1f);
        var reverb = fan.GetComponent<AudioReverbFilter>();
        Probe[] probes = { GameHost.Find<Probe>("Acoustics/WestProbe"), GameHost.Find<Probe>("Acoustics/EastProbe") };
        // One speed of sound, read from the west probe, serves both rooms; 343–345 m/s is air at
        // about 20 °C.
        float c = probes[0].SpeedOfSound;
        Assert.InRange(c, 343f, 345f);
        // Each range runs between the values the formula gives for the two probes, so the fan's
        // reverb must lie between the rooms'. The delay is a round trip, 2 × average distance / c:
        // 3.43 m gives 0.02 s. roomLF is 2000 × log10(1 − absorption) in millibels: 0.1 gives
        // about −91.5.
        Assert.InRange(reverb.reverbDelay, probes.Min(p => p.RoomAverageDistance) * 2f / c, probes.Max(p => p.RoomAverageDistance) * 2f / c);
        Assert.InRange(reverb.decayHFRatio, probes.Min(p => p.RoomHighFreqRT60 / p.RoomLowFreqRT60), probes.Max(p => p.RoomHighFreqRT60 / p.RoomLowFreqRT60));
        Assert.InRange(reverb.roomLF, probes.Min(p => 2000f * Math.Log10(1f - p.RoomLowFreqAbsorption)), probes.Max(p => 2000f * Math.Log10(1f - p.RoomLowFreqAbsorption)));
        Assert.InRange(reverb.decayTime, 0.001f, probes.Max(p => p.RoomMeanRT60));
        // −10000 mB is the floor of the reverb filter's levels, so reflections must be fully off
        // while the reverb level only has to stay below 0.
        Assert.True(reverb.reverbLevel < 0f && reverb.reflectionsLevel == -10000f);

        // Beyond the reach of every ray from the rooms.
        fan.transform.parent.position = new Vector3(0f, 0f, 200f);
        Engine.Run(1f);
        // The arrays are compared element by element with exact float equality, so a value that is
        // only near the preset fails.
        Assert.Equal(new[] { 1f, 0.5f, 0.04f, 0f, 0f, 0f, 100f, 100f },
            new[] { reverb.decayTime, reverb.decayHFRatio, reverb.reverbDelay, reverb.reverbLevel, reverb.roomLF, reverb.roomHF, reverb.diffusion, reverb.density });
    }

    [Fact]
    public void InTheFansRoomTheLateFilterAddsItsDelayedCopiesPannedTowardTheNearestWall()
    {
        AudioSource fan = Fan();
        Teleport(2, 0);
        // Two seconds in the fan's room, after which the source filter must report the same room
        // as the listener.
        Engine.Run(2f);
        var late = fan.GetComponent<BullRoarerSourceLateFilter>();
        Assert.True(fan.GetComponent<BullRoarerSourceFilter>().IsListenerSameRoom);
        Assert.InRange(late.EarlyReflectionsDensity, 1, 3);
        // Both channels are read with no engine step between them, so they cover the same stretch
        // of output.
        float[] left = Output(fan, 0), right = Output(fan, 1);
        // The direct sound leaves the source filter's equaliser 3 samples late.
        int delay = (int)Math.Round(late.EarlyReflectionsDelay * AudioSettings.outputSampleRate) - 3;
        // Matching the left channel against itself from lag 8 upward finds its delayed copy; one
        // sample of slack is allowed either way.
        Assert.InRange(Lag(left, left, 8, 1000), delay - 1, delay + 1);
        // The partition, on the listener's left, is the nearest surface.
        Assert.InRange(late.LeftRightPan, 0.6f, 1f);
        // The left channel must carry at least 1.5 times the energy of the right.
        Assert.True(Energy(left) > 1.5 * Energy(right));
    }

    [Fact]
    public void TheFansHotspotTurnsTheInterauralDelayOffAndWithItOnTheFarEarHearsLater()
    {
        AudioSource fan = Fan();
        Engine.Run(0.5f);
        // With the delay off, both ears must line up exactly: the best lag between −40 and 40 is
        // 0.
        Assert.Equal(0, Lag(Output(fan, 0), Output(fan, 1), -40, 40));

        // The delay is switched on by hand, and half a second lets it take effect.
        fan.GetComponent<SpatialAudioSource>().IsInternauralDelayEnabled = true;
        Engine.Run(0.5f);
        // The fan is on the listener's right: its sound reaches the left ear later.
        Transform camera = GameObject.Find("Player/Camera").transform;
        // The ears sit at the camera position ± right × 0.115, that is, 0.23 m apart.
        Vector3 halfEars = camera.right * 0.115f, at = fan.transform.position;
        // late is the far ear's extra path over the speed of sound, in samples: a 0.2 m difference
        // at 343 m/s and 48000 Hz is about 28 samples, inside the ±40 that is searched.
        float late = (Vector3.Distance(at, camera.position - halfEars) - Vector3.Distance(at, camera.position + halfEars)) /
                     GameHost.Find<Probe>("Acoustics/WestProbe").SpeedOfSound * AudioSettings.outputSampleRate;
        // A positive lag means left[i] matches right[i − lag], so the left channel trails the
        // right by that many samples.
        Assert.InRange(Lag(Output(fan, 0), Output(fan, 1), -40, 40), late - 1f, late + 1f);
    }

    private static float Volume(string name)
    {
        // Mixer values are in decibels: the facts read 0 as full level and −80 as silent.
        DRADERO.Audio.Mixer.GetFloat(name, out float value);
        return value;
    }

    [Fact]
    public void EachSceneStartsItsMusicAndTheMenusSoundTheirMovesSelectionsAndVoices()
    {
        GameHost.Level();
        AudioSource music = Source2D("BackgroundMusic");
        // The level must start its own looping music, whose clip is named Level.
        Assert.True(music.isPlaying && music.loop);
        Assert.Equal("Level", music.clip.name);

        SceneManager.LoadScene("MainMenu");
        Engine.Run(0.5f);
        // Half a second after loading MainMenu, the same BackgroundMusic id must carry the
        // MainMenu clip.
        Assert.Equal("MainMenu", Source2D("BackgroundMusic").clip.name);
        DRADERO.Events.Fire("Gui.MenuMoved", DRADEROEventPriority.Normal);
        Engine.Step();
        Assert.Equal("MenuMovedClip", Source2D("2DGeneric").clip.name);
        DRADERO.Events.Fire("Gui.MenuSelect", DRADEROEventPriority.Normal, null, null, null);
        DRADERO.Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Keybindings");
        // Both events fire in one frame, yet after the step 2DGeneric holds the select clip while
        // the voice plays on the separate UISource, so neither replaces the other.
        Engine.Step();
        Assert.Equal("MenuSelectClip", Source2D("2DGeneric").clip.name);
        // Generic UI sounds must go to the master group, while the localised voice goes to the 2D
        // speech group.
        Assert.Same(DRADERO.Audio.MasterGroup, Source2D("2DGeneric").outputAudioMixerGroup);
        LocalizedAudio voice = DRADERO.Audio.GetLocalizedSource("UISource");
        Assert.Equal("Keybindings", voice.Source.clip.name);
        Assert.True(voice.Source.isPlaying);
        Assert.Same(DRADERO.Audio.SpeechGroup2D, voice.Source.outputAudioMixerGroup);
    }

    [Fact]
    public void PauseSwapsTheLevelMusicForThePauseMusicAndCombatForTheCombatMusic()
    {
        GameHost.Level();
        // Escape opens the pause menu: the level music stops, the Pause music and the menu ding
        // play, and 3DVolume drops to −80 dB.
        GameHost.Press(1.1f, KeyCode.Escape);
        AudioSource music = Source2D("BackgroundMusic"), pauseMusic = Source2D("pauseMusicBG");
        Assert.False(music.isPlaying);
        Assert.True(pauseMusic.isPlaying);
        Assert.Equal("Pause", pauseMusic.clip.name);
        Assert.Equal("PauseMenuClip", Source2D("pauseMenuDing").clip.name);
        Assert.Equal(-80f, Volume("3DVolume"));

        // A second Escape must reverse the swap and put 3DVolume back at 0 dB.
        GameHost.Press(1.1f, KeyCode.Escape);
        Assert.True(music.isPlaying);
        Assert.False(pauseMusic.isPlaying);
        Assert.Equal(0f, Volume("3DVolume"));

        DRADERO.Events.Fire("Logic.PreparingCombat", DRADEROEventPriority.Normal);
        DRADERO.Events.Fire("Logic.CombatStarted", DRADEROEventPriority.Normal);
        // Preparing and starting combat in one frame must, after the step, stop the level music
        // and loop the Combat clip on its own id.
        Engine.Step();
        Assert.Equal("CombatStartedClip", Source2D("2DGeneric").clip.name);
        Assert.False(music.isPlaying);
        Assert.True(Source2D("CombatMusic").isPlaying && Source2D("CombatMusic").loop);
        Assert.Equal("Combat", Source2D("CombatMusic").clip.name);
    }

    [Fact]
    public void ConcentratingSilencesTheWorldButTheConcentrationGroupAndTheNextSceneRestoresTheMixer()
    {
        GameHost.Level();
        Engine.Run(1f);
        // LeftShift is pressed again before each of twenty steps.
        for (int i = 0; i < 20; i++)
        {
            Engine.Press(KeyCode.LeftShift);
            Engine.Step();
        }
        // Concentration must keep its own group and the 3D group at 0 dB and drop environment, 3D
        // music, 3D speech and 2D music to −80.
        Assert.Equal(new[] { 0f, -80f, -80f, -80f, -80f, 0f },
            new[] { "ConcentrationVolume", "EnvironmentVolume", "3DMusicVolume", "3DSpeechVolume", "2DMusicVolume", "3DVolume" }.Select(Volume));

        SceneManager.LoadScene(Scenes.LEVEL);
        Engine.Step();
        // After loading the level again, a single step must return every volume in
        // Scenes.MIXER_VOLUMES to 0.
        Assert.All(Scenes.MIXER_VOLUMES, name => Assert.Equal(0f, Volume(name)));
    }

    [Fact]
    public void TheCreditsPlayTheirMusicThenFadeOutAndGameOverPlaysItsMusicAndVoice()
    {
        GameHost.Level();
        DRADERO.Events.Fire("Logic.CreditsRollIn", DRADEROEventPriority.Normal, 1f, 0f);
        Engine.Step();
        Assert.Equal("Credits", Source2D("BackgroundMusic").clip.name);
        // RunUntil fails with the given message after the given seconds. The master must fall
        // below −40 dB within 8 s, then the menu music must return within 5 s more, with the
        // master back at 0.
        GameHost.RunUntil(() => Volume("MasterVolume") < -40f, 8f, "the fade after the credits");
        GameHost.RunUntil(() => Source2D("BackgroundMusic").clip.name == "MainMenu", 5f, "the menu music after the credits");
        Assert.Equal(0f, Volume("MasterVolume"));

        DRADERO.KQGame.Player.Die(false);
        GameHost.RunUntil(() => DRADERO.KQGame.IsGameOver, 4f, "game over");
        // Half a second after game over, both the music and the UI voice must carry the GameOver
        // clip.
        Engine.Run(0.5f);
        Assert.Equal("GameOver", Source2D("BackgroundMusic").clip.name);
        Assert.Equal("GameOver", DRADERO.Audio.GetLocalizedSource("UISource").Source.clip.name);
        DRADERO.Events.Fire("Logic.EndGameOver", DRADEROEventPriority.IMMEDIATE);
        // With IMMEDIATE priority the voice is read straight after firing, with no step, and it
        // must already have switched to Loading.
        Assert.Equal("Loading", DRADERO.Audio.GetLocalizedSource("UISource").Source.clip.name);
    }

    [Fact]
    public void TheAudioManagerKeysItsSourcesByIdAndFadesFromClipToClip()
    {
        GameHost.Level();
        AudioClip combat = Resources.Load<AudioClip>("Audio/Music/Combat"), pause = Resources.Load<AudioClip>("Audio/Music/Pause");
        AudioSource a = DRADERO.Audio.Play2D(combat, true, 0f, "A");
        Engine.Run(0.2f);
        float played = a.time;
        // Asking again for the same clip under id A must return the same source without rewinding
        // it, since its time must not go back.
        Assert.Same(a, DRADERO.Audio.Play2D(combat, true, 0f, "A"));
        Assert.True(a.time >= played, "the same clip is not restarted");
        // A different clip under A must reuse the source and swap its clip.
        Assert.Same(a, DRADERO.Audio.Play2D(pause, false, 0f, "A"));
        Assert.Equal("Pause", a.clip.name);
        // Without an id, Play2D must hand out a source other than A.
        Assert.NotSame(a, DRADERO.Audio.Play2D(pause));
        // A localised voice can share the id A with the 2D source, and Pause and PauseLocalized
        // each stop their own one.
        LocalizedAudio voice = DRADERO.Audio.PlayLocalized2D("NewGame", false, 0f, "A");
        Assert.Equal("NewGame", voice.Source.clip.name);

        DRADERO.Audio.Pause("A");
        DRADERO.Audio.PauseLocalized("A");
        Assert.False(a.isPlaying || voice.Source.isPlaying);
        DRADERO.Audio.UnPause("A");
        Assert.True(a.isPlaying);
        DRADERO.Audio.Stop("A");
        Assert.False(a.isPlaying);
        // Stop must leave the source registered under A.
        Assert.Same(a, Source2D("A"));

        AudioSource music = Source2D("BackgroundMusic");
        music.volume = 0.8f;
        // From volume 0.8 the fact expects a fade-out over 0.5 s (0.2–0.6 after 0.25 s, clip still
        // Level), the Combat clip by 0.55 s at under 0.2, then a fade back to 0.75–0.8 by 1.15 s.
        DRADERO.Audio.StartCoroutine(DRADERO.Audio.AudioChanger("BackgroundMusic", combat, 0.5f, 0.5f));
        Engine.Run(0.25f);
        Assert.InRange(music.volume, 0.2f, 0.6f);
        Assert.Equal("Level", music.clip.name);
        Engine.Run(0.3f);
        Assert.Equal("Combat", music.clip.name);
        Assert.True(music.isPlaying && music.volume < 0.2f);
        Engine.Run(0.6f);
        Assert.InRange(music.volume, 0.75f, 0.8f);

        // StopAll(true) plus one step must drop every id, so both A and BackgroundMusic look up as
        // null.
        DRADERO.Audio.StopAll(true);
        Engine.Step();
        Assert.Null(Source2D("A"));
        Assert.Null(Source2D("BackgroundMusic"));
    }
}
