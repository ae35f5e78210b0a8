/*
 * Drives the level scene with simulated keys and touches and checks the player's position, facing,
 * inventory, state and the clips on its audio sources and on objects in the room. Each test starts
 * from Ready, which boots a fresh engine into the level and waits out the controllers' start-up
 * delay. Step, Hold and Touches push input through Engine one frame at a time, and Heard steps
 * frames while collecting what the player's voice plays. The positions, angles and clip names in
 * the asserts encode the room's layout, so moving anything in the scene means changing these
 * numbers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class ExplorationTests
{
    /// <summary>The level, once the controllers' start-up delay (0.7 s) is over.</summary>
    private static PlayerEntity Ready(RuntimePlatform platform = RuntimePlatform.LinuxPlayer)
    {
        PlayerEntity player = GameHost.Level(Scenes.LEVEL, platform);
        // 0.8 s is 0.1 s past the delay, so the first key a test sends lands after it.
        Engine.Run(0.8f);
        return player;
    }

    /// <summary>
    /// One frame of the keys, then 0.5 s so a move, turn or sound has finished before the test
    /// asserts on it.
    /// </summary>
    private static void Step(params KeyCode[] keys) { GameHost.Press(0.5f, keys); }

    private static void Hold(KeyCode key, float seconds)
    {
        // The key is pressed again on every frame, about 18 frames for 0.3 s at the 1/60 s step,
        // so it counts as held rather than tapped.
        for (float t = 0f; t < seconds; t += Engine.FrameStep) { Engine.Press(key); Engine.Step(); }
    }

    /// <summary>Runs the seconds and returns the lines the player said, in order.</summary>
    internal static List<string> Heard(PlayerEntity player, float seconds)
    {
        // Also steps the engine, so a key given to Engine.Press just before this call is applied
        // on its first frame.
        var heard = new List<string>();
        for (float t = 0f; t < seconds; t += Engine.FrameStep)
        {
            Engine.Step();
            AudioSource voice = player.VoiceAudioSrc;
            // Compares only with the last entry: a clip playing over many frames is listed once,
            // and the same clip comes back only after another one played in between. The clip
            // check skips frames with no clip assigned.
            if (voice.isPlaying && voice.clip && (heard.Count == 0 || heard[heard.Count - 1] != voice.clip.name)) heard.Add(voice.clip.name);
        }
        return heard;
    }

    private static Touch Finger(int id, TouchPhase phase, float x, float y, float dx = 0f, float dy = 0f)
    {
        // Unlike the touch helper in FrameworkTests, deltaTime is left at its default here.
        return new Touch { fingerId = id, phase = phase, position = new Vector2(x, y), deltaPosition = new Vector2(dx, dy) };
    }

    /// <summary>One frame per group of touches.</summary>
    private static void Touches(params Touch[][] frames)
    {
        // Each inner array is one frame's set of fingers; an empty array gives a frame with no
        // finger down, which ends a gesture.
        foreach (Touch[] frame in frames) { Engine.Touch(frame); Engine.Step(); }
    }

    /// <summary>
    /// Goes through GameHost.Framework, so the source is found even while its object is inactive.
    /// </summary>
    private static AudioSource Compass() { return GameHost.Framework("Localized2D/CompassSource").GetComponent<AudioSource>(); }

    [Fact]
    public void WalkTurnAndStrafeWithFootstepsAndHits()
    {
        PlayerEntity player = Ready();
        Step(KeyCode.D);
        // D turns right by 90°; the next W then walks one tile along x, from the start (1,0,1) to
        // (2,0,1).
        Assert.Equal(90f, player.transform.eulerAngles.y, 1f);
        Step(KeyCode.W);
        Assert.Equal(new Vector3(2, 0, 1), player.transform.position);
        Assert.Equal("RugStep", player.FeetAudioSrc.clip.name);
        Step(KeyCode.W);
        Assert.Equal(new Vector3(3, 0, 1), player.transform.position);
        Assert.Equal("Footstep", player.FeetAudioSrc.clip.name);
        Step(KeyCode.A);
        // No wait after the press, so the wall-hit sound is checked while it still plays; the 0.5
        // s run then shows the player did not move.
        GameHost.Press(0f, KeyCode.W);
        Assert.Equal("WallHit", player.FrontHandsAudioSrc.clip.name);
        Assert.True(player.FrontHandsAudioSrc.isPlaying);
        Engine.Run(0.5f);
        Assert.Equal(new Vector3(3, 0, 1), player.transform.position);
        // After A the player faces +z again, so Q strafes along -x: two strafes go from x = 3 to x
        // = 1, and a third bumps into the chest.
        Step(KeyCode.Q);
        Step(KeyCode.Q);
        Assert.Equal(new Vector3(1, 0, 1), player.transform.position);
        Step(KeyCode.Q);
        Assert.Equal(new Vector3(1, 0, 1), player.transform.position);
        Assert.Equal("ChestHit", player.FrontHandsAudioSrc.clip.name);
        Step(KeyCode.S);
        Assert.Equal(new Vector3(1, 0, 0), player.transform.position);
    }

    [Fact]
    public void TouchesMoveTurnStrafeInteractConcentrateUseTheCompassAndPause()
    {
        // The iPhone platform makes the level read touches instead of keys.
        PlayerEntity player = Ready(RuntimePlatform.IPhonePlayer);
        // Listen records every Logic.Concentrate firing with its arguments; the check further down
        // expects true on start and false on end.
        var concentrate = GameHost.Listen("Logic.Concentrate");
        // A tap interacts once the double-tap time is over: the coin ahead is picked up.
        Touches(new[] { Finger(0, TouchPhase.Began, 500, 500) }, new[] { Finger(0, TouchPhase.Ended, 500, 500) });
        Engine.Run(0.5f);
        Assert.True(player.Inventory["Coin"]);
        // A two-finger drag strafes.
        Touches(new[] { Finger(0, TouchPhase.Began, 500, 500), Finger(1, TouchPhase.Began, 700, 500) },
            new[] { Finger(0, TouchPhase.Moved, 560, 500, 60, 0), Finger(1, TouchPhase.Moved, 760, 500, 60, 0) },
            new[] { Finger(0, TouchPhase.Ended, 560, 500), Finger(1, TouchPhase.Ended, 760, 500) });
        Engine.Run(0.5f);
        // The 60-pixel drag of both fingers to the right moves the player one tile along x, from
        // (1,0,1) to (2,0,1), without turning.
        Assert.Equal(new Vector3(2, 0, 1), player.transform.position);
        // Drag right turns, drag up walks.
        Touches(new[] { Finger(0, TouchPhase.Began, 500, 500) }, new[] { Finger(0, TouchPhase.Moved, 560, 500, 60, 0) }, new[] { Finger(0, TouchPhase.Ended, 560, 500) });
        Engine.Run(0.5f);
        Assert.Equal(90f, player.transform.eulerAngles.y, 1f);
        Touches(new[] { Finger(0, TouchPhase.Began, 500, 500) }, new[] { Finger(0, TouchPhase.Moved, 500, 560, 0, 60) }, new[] { Finger(0, TouchPhase.Ended, 500, 560) });
        Engine.Run(0.5f);
        // Facing 90° now, the upward drag walks one tile forward along x, from x = 2 to x = 3.
        Assert.Equal(new Vector3(3, 0, 1), player.transform.position);
        // A two-finger hold concentrates until a finger lifts.
        Touches(new[] { Finger(0, TouchPhase.Began, 500, 500), Finger(1, TouchPhase.Began, 700, 500) });
        // 40 frames of both fingers held still, about 0.67 s after the Began frame, is long enough
        // to count as a hold.
        for (int i = 0; i < 40; i++) Touches(new[] { Finger(0, TouchPhase.Stationary, 500, 500), Finger(1, TouchPhase.Stationary, 700, 500) });
        Assert.True(player.IsConcentrating);
        // The trailing empty frame has no fingers at all, which lets the player go back to Idle.
        Touches(new[] { Finger(0, TouchPhase.Ended, 500, 500), Finger(1, TouchPhase.Ended, 700, 500) }, new Touch[0]);
        Assert.Equal(EntityState.Idle, player.CurrentState);
        Assert.Equal(new object[] { true, false }, concentrate.Select(f => f.args[0]));
        // A two-finger tap tells the way the player faces.
        Touches(new[] { Finger(0, TouchPhase.Began, 500, 500), Finger(1, TouchPhase.Began, 700, 500) },
            new[] { Finger(0, TouchPhase.Ended, 500, 500), Finger(1, TouchPhase.Ended, 700, 500) });
        // One more frame before the compass is read; facing 90°, the clip is the east one.
        Engine.Step();
        Assert.Equal("Compass_East", Compass().clip.name);
        // One second lets the compass clip finish before the taps below begin.
        Engine.Run(1f);
        // A double tap pauses.
        Touches(new[] { Finger(0, TouchPhase.Began, 500, 500) }, new[] { Finger(0, TouchPhase.Ended, 500, 500) }, new Touch[0],
            new[] { Finger(0, TouchPhase.Began, 500, 500) }, new[] { Finger(0, TouchPhase.Ended, 500, 500) }, new Touch[0]);
        // The two taps are only a few frames apart, each closed by an empty frame, so they count
        // as a double tap and not as two interactions.
        Assert.True(DRADERO.KQGame.IsPaused);
    }

    [Fact]
    public void SpacePicksUpTheCoinRaisesTheChestsEventAndHasTheVillagerSpeak()
    {
        PlayerEntity player = Ready();
        // Looked up before the pick-up, since GameObject.Find finds nothing once the coin is gone.
        GameObject coin = GameObject.Find("Exploration/Coin");
        // No wait after the press, so the pick-up sound is checked while it plays.
        GameHost.Press(0f, KeyCode.Space);
        Assert.True(player.Inventory["Coin"]);
        Assert.Equal("PickUp", player.FrontHandsAudioSrc.clip.name);
        Assert.True(player.FrontHandsAudioSrc.isPlaying);
        Assert.Equal(new[] { "Coin_PickedUp" }, Heard(player, 0.6f));
        // Unity's bool conversion is false for a destroyed object, so this shows the coin left the
        // scene.
        Assert.False(coin);

        // The chest's check succeeds now that the coin is gone.
        Step(KeyCode.A);
        GameHost.Press(0f, KeyCode.Space);
        Assert.Equal(new[] { "Chest_Opens" }, Heard(player, 0.6f));
        // Right, one step forward, right again: the player now faces the villager, whose answer
        // plays on the villager's own source rather than the player's voice.
        Step(KeyCode.D);
        Step(KeyCode.W);
        Step(KeyCode.D);
        GameHost.Press(0f, KeyCode.Space);
        AudioSource villager = GameObject.Find("Exploration/Villager").GetComponent<AudioSource>();
        Assert.Equal("Sense_Villager", villager.clip.name);
        Assert.True(villager.isPlaying);
    }

    [Fact]
    public void AStoneThatCannotBeCollectedIsSensedNotTaken()
    {
        PlayerEntity player = Ready();
        // The first Space picks up the coin ahead; the player then walks one tile and turns left
        // to face the stone.
        Step(KeyCode.Space);
        Step(KeyCode.W);
        Step(KeyCode.A);
        // No frame is stepped here; Heard applies the press on its first frame.
        Engine.Press(KeyCode.Space);
        Assert.Equal(new[] { "Sense_Stone" }, Heard(player, 0.6f));
        // The stone is sensed but not collected: it never enters the inventory and stays in the
        // scene.
        Assert.False(player.Inventory.ContainsKey("Stone"));
        Assert.True(GameObject.Find("Exploration/Stone"));
    }

    [Fact]
    public void ShiftConcentratesSoTheRoomsHotspotsAreHeardAndCtrlTellsTheWay()
    {
        PlayerEntity player = Ready();
        var fired = GameHost.Listen("Logic.Concentrate");
        // The chest's hotspot source, which loops while the player concentrates.
        AudioSource hum = GameObject.Find("Exploration/Chest/HotSpot").GetComponent<AudioSource>();
        // About 0.3 s of Shift, enough to start concentrating.
        Hold(KeyCode.LeftShift, 0.3f);
        Assert.True(player.IsConcentrating);
        Assert.Equal("Inspiration", player.VoiceAudioSrc.clip.name);
        Assert.True(hum.isPlaying && hum.loop);
        Step(KeyCode.W);
        // The W step leaves the player on the start tile, and one frame later the concentration
        // has ended.
        Assert.Equal(new Vector3(1, 0, 1), player.transform.position);
        Engine.Step();
        Assert.Equal(EntityState.Idle, player.CurrentState);
        Assert.Equal("Expiration", player.VoiceAudioSrc.clip.name);
        // On release the hum is no longer looping, so it stops at the end of its clip.
        Assert.False(hum.loop);
        Assert.Equal(new object[] { true, false }, fired.Select(f => f.args[0]));

        // Left Control asks the compass; facing 0° gives north.
        GameHost.Press(0f, KeyCode.LeftControl);
        Assert.Equal("Compass_North", Compass().clip.name);
        Assert.True(Compass().isPlaying);
        Step(KeyCode.D);
        // The turn to 90° and one second for the first clip to end; the right Control key then
        // gives east.
        Engine.Run(1f);
        GameHost.Press(0f, KeyCode.RightControl);
        Assert.Equal("Compass_East", Compass().clip.name);
    }

    [Fact]
    public void WalkingStartsTheEventsOfTilesAndObjectsThroughTheirGates()
    {
        PlayerEntity player = Ready();
        Step(KeyCode.D);
        // Heard applies this press on its first frame.
        Engine.Press(KeyCode.W);
        // Leaving the start tile, entering the rug (player only overrides its list; the other
        // event lists only the villager), the corner one tile away along x.
        Assert.Equal(new[] { "Start_Left", "Rug_Enters", "Corner_Seen" }, Heard(player, 2f));
        Engine.Press(KeyCode.W);
        // The second step gives 0.9 s of silence, and its leaving event is heard in the 1.2 s
        // after that.
        Assert.Empty(Heard(player, 0.9f));
        Assert.Equal(new[] { "Rug_Leaves" }, Heard(player, 1.2f));
        // Back on the rug within its cool-down (5 s), then after it.
        Engine.Press(KeyCode.S);
        // The S comes about 4.1 s after the W, so the rug, entered within that time, is still
        // inside its 5 s cool-down.
        Assert.Empty(Heard(player, 0.6f));
        Step(KeyCode.W);
        Engine.Run(2f);
        Engine.Press(KeyCode.S);
        // This S comes 7.2 s after the first W, and the first Rug_Enters was heard within 2 s of
        // it, so at least 5.2 s have passed and the rug speaks again.
        Assert.Equal(new[] { "Rug_Enters" }, Heard(player, 1f));
    }

    [Fact]
    public void TheChestsFailedCheckChainsToLockedAndTheWallWaitsForTheCoin()
    {
        PlayerEntity player = Ready();
        Step(KeyCode.A);
        // The coin is still there, so the chest's check fails and its next event says it is
        // locked.
        Engine.Press(KeyCode.Space);
        Assert.Equal(new[] { "Chest_Locked" }, Heard(player, 0.6f));
        Step(KeyCode.D);
        Engine.Press(KeyCode.E);
        // While the coin has not been picked up, the wall's event stays silent for the whole 2.5
        // s.
        Assert.DoesNotContain("Wall_Near", Heard(player, 2.5f));
        Step(KeyCode.Q);
        Engine.Run(1.5f);
        Engine.Press(KeyCode.W);
        // Once this step picks up the coin, the wall's event follows it.
        Assert.Equal(new[] { "Coin_PickedUp", "Wall_Near" }, Heard(player, 1.5f));
    }
}
