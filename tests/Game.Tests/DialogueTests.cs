/*
 * Drives the StoryRoom level through GameHost and Engine to check dialogue from start to finish.
 * It covers talking to the Storyteller or the Apprentice, the freezing of both speakers, the
 * lowered mixer volumes, subtitle timing, skipping, pausing, the Tale cutscene that follows, the
 * tutorial's platform-specific dialogue and the subtitle file parser. Each test reaches its
 * starting point through Facing or HearTheStorytellersFirstLine. It records named events with
 * GameHost.Listen and waits with GameHost.RunUntil, which takes a condition, a time limit and a
 * description. Subtitles and Speech look their objects up again on every read, so each read
 * reflects what exists at that moment.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class DialogueTests
{
    /// <summary>
    /// The Storyteller's two subtitle lines; the parser test reads LINE_2 as entry 2, shown from
    /// 1.1 to 1.8 seconds.
    /// </summary>
    private const string LINE_1 = "Come closer, traveller.", LINE_2 = "Listen to the tale of this place.";

    /// <summary>The level, once the controls answer, with the player turned to the Storyteller (90) or the Apprentice (-90).</summary>
    private static PlayerEntity Facing(float turn)
    {
        PlayerEntity player = GameHost.Level("StoryRoom");
        Engine.Run(1f);
        // Only the sign of turn is used: any positive value presses D, and anything else,
        // including 0, presses A, so Facing(-90f) presses A.
        GameHost.Press(0.5f, turn > 0f ? KeyCode.D : KeyCode.A);
        return player;
    }

    /// <summary>Turns to the Storyteller, talks to it and waits for its first line.</summary>
    private static void HearTheStorytellersFirstLine()
    {
        Facing(90f);
        GameHost.Press(0f, KeyCode.Space);
        GameHost.RunUntil(() => Subtitles.text == LINE_1, 2f, "the first line");
    }

    /// <summary>
    /// Looked up by its path under the framework objects, which stay in place, so it still works
    /// after the dialogue source is gone.
    /// </summary>
    private static Text Subtitles { get { return GameHost.Framework("CBF_ForegroundGui/SubtitlesManager/Subtitles").GetComponent<Text>(); } }

    /// <summary>
    /// Once a dialogue ends, GetLocalizedSource returns null, as the first test asserts, and
    /// reading .Source would then throw; tests read Speech only while a speech runs.
    /// </summary>
    private static AudioSource Speech { get { return DRADERO.Audio.GetLocalizedSource("DialogueSource").Source; } }

    private static float Volume(string name)
    {
        // The return value of GetFloat is ignored. The tests expect -20 to -19 while a dialogue
        // runs and 0 once the volumes are restored.
        DRADERO.Audio.Mixer.GetFloat(name, out float value);
        return value;
    }

    [Fact]
    public void TalkingToTheStorytellerFreezesThePlayerLowersTheVolumesAndShowsTheLinesUntilTheSpeechEnds()
    {
        PlayerEntity player = Facing(90f);
        // Listen is called before the press, so events raised by the press itself are recorded in
        // fired, in order, each with its name and args.
        var fired = GameHost.Listen("Logic.DialogStarted", "Gui.DialogueDismissed");
        GameHost.Press(0.1f, KeyCode.Space);
        Assert.Equal(EntityState.Dialogue, player.CurrentState);
        Assert.True(player.IsFrozen);
        NPCEntity storyteller = GameHost.Find<NPCEntity>("Exploration/Storyteller");
        Assert.Equal(EntityState.Dialogue, storyteller.CurrentState);
        Assert.True(storyteller.IsFrozen);
        Assert.True(DRADERO.Audio.GetAudioSource("dialogueStarted").isPlaying);

        GameHost.RunUntil(() => Subtitles.text == LINE_1, 2f, "the first line");
        // The three non-master volumes are checked only after the first line shows, since lowering
        // them is part of starting the dialogue.
        foreach (string volume in new[] { "3DVolume", "2DMusicVolume", "2DSfxVolume" }) Assert.InRange(Volume(volume), -20f, -19f);
        Assert.Equal("Storyteller", Speech.clip.name);
        Assert.True(Speech.isPlaying);
        // With the player turned +90 toward the Storyteller, the speech is expected to come from
        // Vector3.right.
        Assert.Equal(Vector3.right, Speech.GetComponent<DialogueSpatializer>().ExpectedPlayerDirection);
        GameHost.RunUntil(() => Subtitles.text == LINE_2, 1f, "the second line");
        // The last line is already showing, but the dialogue lasts until its speech ends, not
        // until its last subtitle appears.
        Assert.DoesNotContain(fired, f => f.name == "Gui.DialogueDismissed");

        GameHost.RunUntil(() => fired.Any(f => f.name == "Gui.DialogueDismissed"), 1f, "the end of the speech");
        // The extra 0.6 seconds let the source be released and the volumes come back before they
        // are checked.
        Engine.Run(0.6f);
        Assert.Null(DRADERO.Audio.GetLocalizedSource("DialogueSource"));
        Assert.Equal(0f, Volume("3DVolume"));
        Assert.Equal(0f, Volume("2DMusicVolume"));
        Assert.Equal(EntityState.Idle, storyteller.CurrentState);
        Assert.False(storyteller.IsFrozen);
        // A zero-time press that already moves the player shows its controls were given back.
        GameHost.Press(0f, KeyCode.D);
        Assert.Equal(EntityState.Moving, player.CurrentState);
    }

    [Fact]
    public void ADialogueCutsWhatThePlayerIsSayingAndItsNextLineIsHeard()
    {
        PlayerEntity player = Facing(-90f);
        // Hum_1 is already playing when the dialogue starts, so the first assertion checks that
        // the dialogue cut it.
        player.Say(Resources.Load<AudioClip>("Audio/Sfx/Hum_1"));
        GameHost.Press(0.1f, KeyCode.Space);
        Assert.False(player.VoiceAudioSrc.isPlaying);

        player.Say(Resources.Load<AudioClip>("Audio/Sfx/Hum_2"));
        // One step is enough for a line said during a dialogue to start playing.
        Engine.Step();
        Assert.Equal("Hum_2", player.VoiceAudioSrc.clip.name);
        Assert.True(player.VoiceAudioSrc.isPlaying);
    }

    [Fact]
    public void SpaceSkipsASkippableDialogueToItsNextLineButNotANonSkippableOne()
    {
        HearTheStorytellersFirstLine();
        var fired = GameHost.Listen("Gui.DialogueSkipped");
        GameHost.Press(0.05f, KeyCode.Space);
        // The skip event carries the time jumped to, 1.1 s, which is LINE_2's start time; 0.05 s
        // later the speech time lies between 1.1 and 1.2.
        Assert.Equal(1.1f, (float)fired.Single().args[0]);
        Assert.InRange(Speech.time, 1.1f, 1.2f);
        Assert.Equal(LINE_2, Subtitles.text);

        // Turning to the Apprentice starts its tutorial, which is not skippable: the press fires
        // no skip event and the speech keeps its own time of 0.2 to 0.4 s.
        Facing(-90f);
        fired = GameHost.Listen("Gui.DialogueSkipped");
        GameHost.Press(0f, KeyCode.Space);
        GameHost.RunUntil(() => Subtitles.text == "Press Space to talk.", 2f, "the tutorial's first line");
        GameHost.Press(0.05f, KeyCode.Space);
        Assert.Empty(fired);
        Assert.InRange(Speech.time, 0.2f, 0.4f);
        Assert.Equal("Press Space to talk.", Subtitles.text);
    }

    [Fact]
    public void TheStorytellersTaleIsACutsceneOfThreePanelsAndNarrationAfterWhichTheDemoEnds()
    {
        PlayerEntity player = Facing(90f);
        var fired = GameHost.Listen("Logic.CutsceneStarted", "Logic.CutsceneEnded");
        GameHost.Press(0f, KeyCode.Space);
        // Waiting here covers the Storyteller's dialogue as well as the start of the cutscene; by
        // then the Exploration root is gone and the player is still frozen.
        GameHost.RunUntil(() => DRADERO.KQCinematics.IsPlaying, 6f, "the cutscene");
        Assert.Null(GameObject.Find("Exploration"));
        Assert.True(player.IsFrozen);

        GameHost.RunUntil(() => fired.Any(), 2f, "the cutscene's start");
        Assert.True(GameHost.Framework("Cinematics").activeInHierarchy);
        Assert.Equal("Tale", DRADERO.Audio.GetLocalizedSource("CinematicsSource").Source.clip.name);
        GameHost.RunUntil(() => Subtitles.text == "Long ago, the swamp was a lake.", 1f, "the narration's first line");
        Image[] panels = new[] { "FirstVignette", "SecondVignette", "ThirdVignette" }
            .Select(name => GameHost.Framework("Cinematics/Frame/" + name).GetComponent<Image>()).ToArray();
        Assert.Equal(new[] { "Tale_1", "Tale_2", "Tale_3" }, panels.Select(p => p.sprite.name));
        for (int i = 0; i < 3; i++)
        {
            // The panels fade in one after another. Each RunUntil finishes inside its own
            // iteration, so the captured i is current, and the i == 2 guard keeps i + 1 within the
            // three panels.
            GameHost.RunUntil(() => panels[i].color.a > 0.9f, 3f, "panel " + (i + 1));
            Assert.True(i == 2 || panels[i + 1].color.a == 0f);
        }

        // A count of two means Started and Ended were both recorded, so fired[1] is
        // Logic.CutsceneEnded with the clip name as its only argument.
        GameHost.RunUntil(() => fired.Count == 2, 5f, "the cutscene's end");
        Assert.Equal(new object[] { "Tale" }, fired[1].args);
        GameHost.RunUntil(() => !player.IsFrozen, 1f, "the player's controls");
        Assert.Equal("EndDemo", SceneManager.GetActiveScene().name);
        Assert.Equal(0f, Volume("MasterVolume"));
    }

    [Fact]
    public void ADialogueThatTheTaleCutsShortStillEndsSoThePlayerIsFreeAndTheVolumesBackAfterTheTale()
    {
        PlayerEntity player = Facing(90f);
        var fired = GameHost.Listen("Gui.DialogueDismissed", "Logic.CutsceneEnded");
        GameHost.Press(0f, KeyCode.Space);
        // The first talk ends and frees the player within 5 s; the second talk then starts a
        // dialogue that the Tale cuts short.
        GameHost.RunUntil(() => fired.Any() && !player.IsFrozen, 5f, "the end of the dialogue");
        GameHost.Press(0f, KeyCode.Space);
        GameHost.RunUntil(() => fired.Count == 3, 15f, "the end of the Tale");
        // The cut-short dialogue still raises Gui.DialogueDismissed, and it does so before
        // Logic.CutsceneEnded.
        Assert.Equal(new[] { "Gui.DialogueDismissed", "Gui.DialogueDismissed", "Logic.CutsceneEnded" }, fired.Select(f => f.name));

        GameHost.RunUntil(() => !player.IsFrozen, 1f, "the player's controls");
        Assert.Equal(EntityState.Idle, player.CurrentState);
        Engine.Run(1f);
        foreach (string volume in new[] { "3DVolume", "2DMusicVolume", "2DSfxVolume" }) Assert.Equal(0f, Volume(volume));
    }

    [Fact]
    public void TheApprenticeHumsItsClipsInTurnAndSaysOneOfItsLocalisedLines()
    {
        PlayerEntity player = Facing(-90f);
        // Read before the talk, since the source belongs to the Apprentice entity and not to the
        // dialogue.
        AudioSource voice = GameHost.Find<NPCEntity>("Exploration/Apprentice").VoiceAudioSrc;
        GameHost.Press(0.1f, KeyCode.Space);
        Assert.Equal("Hum_1", voice.clip.name);
        Assert.True(voice.isPlaying);
        Engine.Run(0.6f);
        // Either localised line is accepted, because which one is played is not fixed.
        Assert.Contains(voice.clip.name, new[] { "Apprentice_1", "Apprentice_2" });

        GameHost.RunUntil(() => player.IsIdle && !player.IsFrozen, 6f, "the end of the tutorial");
        GameHost.Press(0.1f, KeyCode.Space);
        // The second talk hums Hum_2, so the hums take turns rather than always starting from
        // Hum_1.
        Assert.Equal("Hum_2", voice.clip.name);
    }

    [Fact]
    public void TheTutorialPlaysItsPcDialogueEachTimeItIsGiven()
    {
        PlayerEntity player = Facing(-90f);
        var fired = GameHost.Listen("Logic.DialogStarted");
        GameHost.Press(0f, KeyCode.Space);
        GameHost.RunUntil(() => player.IsIdle && !player.IsFrozen, 6f, "the end of the tutorial");
        GameHost.Press(0f, KeyCode.Space);
        GameHost.RunUntil(() => fired.Count == 2, 2f, "the second tutorial");
        // Both starts carry Tutorial_PC, so giving the tutorial again does not change or drop its
        // dialogue.
        Assert.All(fired, f => Assert.Equal("Tutorial_PC", f.args[0]));
    }

    [Fact]
    public void OnMobileTheTutorialPlaysItsMobileDialogue()
    {
        // Booting for Android replaces the key presses with a direct Interact call on two of the
        // player's NearTiles, after two steps to let the scene start.
        GameHost.Boot(RuntimePlatform.Android);
        SceneManager.LoadScene("StoryRoom");
        Engine.Step();
        Engine.Step();
        var fired = GameHost.Listen("Logic.DialogStarted");
        PlayerEntity player = DRADERO.KQGame.Player;
        player.Interact(player.NearTiles[1, 1], player.NearTiles[0, 1]);
        GameHost.RunUntil(() => fired.Any(), 2f, "the tutorial");
        Assert.Equal("Tutorial_Mobile", fired.Single().args[0]);
        GameHost.RunUntil(() => Subtitles.text == "Tap to talk.", 1f, "its first line");
    }

    [Fact]
    public void PausingADialogueHoldsItsSpeechAndLineUntilThePauseEnds()
    {
        HearTheStorytellersFirstLine();
        var fired = GameHost.Listen("Gui.DialogueDismissed");
        // Escape is held for 3 s, well past LINE_2's end at 1.8 s, so the unchanged line and the
        // lack of a dismissal show that the pause held the dialogue.
        GameHost.Press(3f, KeyCode.Escape);
        Assert.False(Speech.isPlaying);
        Assert.Equal(LINE_1, Subtitles.text);
        Assert.Empty(fired);

        GameHost.Press(0f, KeyCode.Escape);
        GameHost.RunUntil(() => Subtitles.text == LINE_2, 1.5f, "the second line");
        GameHost.RunUntil(() => fired.Any(), 1f, "the end of the speech");
    }

    [Fact]
    public void SubtitleFilesAreReadIntoTimedLinesAndAMalformedLineIsReportedWithItsNumber()
    {
        GameHost.Boot();
        Subtitle line = DRADERO.Localization.GetSubtitles("Storyteller")[1];
        Assert.Equal((2, 1.1f, 1.8f, "Storyteller", LINE_2), (line.Index, line.StartTime, line.EndTime, line.Title, line.Text));

        string file = Path.Combine(Resources.Root, "Text/LocalizedSubs/English/Malformed.srt");
        // Entry 2's timing uses "to" instead of "-->", and it is the seventh line of the file,
        // counting the blank line between entries.
        File.WriteAllText(file, "1\n00:00:00,000 --> 00:00:01,000\nA\nFine.\n\n2\n00:00:01,000 to 00:00:02,000\nA\nBroken.\n");
        var log = new System.Collections.Generic.List<string>();
        // Sink captures the log; the finally block restores console output and deletes the file
        // even when the assertion fails.
        Debug.Sink = log.Add;
        try
        {
            Assert.Null(DRADERO.Localization.GetSubtitles("Malformed"));
        }
        finally
        {
            Debug.Sink = System.Console.WriteLine;
            File.Delete(file);
        }
        Assert.StartsWith("Error: Subtitles parsing error at line: 7\n", log.Single());
    }
}
