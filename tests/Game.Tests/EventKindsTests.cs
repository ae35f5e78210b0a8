/*
 * Checks each kind of level event by loading a small room, walking the player onto the tiles that
 * hold the events and then checking the objects, sounds and states they change. Room boots, loads
 * a scene, waits out the start delay and returns the player. In reaches objects under the
 * Exploration root whether they are active or not, so tests can assert that objects were switched
 * off. Tests that must see the first frames, such as those for MultiClipReproducer and
 * SimpleAnimator, boot and load the scene themselves and step instead of waiting. A test that
 * plays a room twice calls Room again, which reloads the scene from its start.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class EventKindsTests
{
    /// <summary>Boots into the room and waits out the controller's start delay.</summary>
    private static PlayerEntity Room(string scene)
    {
        GameHost.Boot();
        SceneManager.LoadScene(scene);
        Engine.Run(1f);
        return DRADERO.KQGame.Player;
    }

    /// <summary>The object at the path under the room, active or not.</summary>
    private static GameObject In(string path)
    {
        // GameObject.Find only finds active objects, so the Exploration root must be active, while
        // transform.Find below it also reaches inactive children.
        return GameObject.Find("Exploration").transform.Find(path).gameObject;
    }

    /// <summary>Holds Shift for a third of a second.</summary>
    private static void Concentrate()
    {
        // Each zero-time press still takes a frame, and twenty of them make up the held time.
        for (int i = 0; i < 20; i++) GameHost.Press(0f, KeyCode.LeftShift);
    }

    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        // Positions after moves and lerps are floats, so a distance under 0.01 counts as equal.
        Assert.True((expected - actual).magnitude < 0.01f, "Expected " + expected + " but was " + actual);
    }

    // ---- DemoLevel: the tile ahead, the tile behind, left and right ----

    [Fact]
    public void CompanionsJoinAndLeaveThePanelWhichHidesOnPauseAndGameOver()
    {
        Room("DemoLevel");
        GameObject panel = GameHost.Framework("CBF_ForegroundGui/CompanionsManager");
        // Paused while the new portraits shrink into their places, which they take once it ends.
        GameHost.Press(0.4f, KeyCode.W);
        GameHost.Press(0.2f, KeyCode.Escape);
        // The panel is hidden while paused; once the pause ends it returns with each portrait at
        // full scale.
        Assert.False(panel.activeSelf);
        GameHost.Press(1.5f, KeyCode.Escape);
        Assert.True(panel.activeSelf);
        var portraits = panel.GetComponentsInChildren<Companion>();
        Assert.Equal(new[] { "Wolf", "Owl" }, portraits.Select(c => c.companionSpriteName));
        Assert.Equal("Owl", portraits[1].GetComponentInChildren<Image>().sprite.name);
        Assert.Equal(Vector3.one, portraits[1].transform.localScale);

        // Stepping back onto the starting tile removes Wolf, and Owl moves into the first slot at
        // the panel's origin.
        GameHost.Press(1.5f, KeyCode.S);
        Assert.Equal(new[] { "Owl" }, panel.GetComponentsInChildren<Companion>().Select(c => c.companionSpriteName));
        Assert.Equal(Vector3.zero, panel.GetComponentInChildren<Companion>().transform.localPosition);
        // Killing the player leads to game over within 2.5 s, which hides the panel as well.
        DRADERO.KQGame.Player.Die(true);
        Engine.Run(2.5f);
        Assert.False(panel.activeSelf);
    }

    [Fact]
    public void TheCompanionsPanelHoldsNineAndSendsAwayTheNewestOfANameFirst()
    {
        Room("DemoLevel");
        string[] names = { "Wolf", "Owl", "Wolf", "Owl", "Wolf", "Owl", "Wolf", "Owl", "Horse", "Wolf" };
        // Ten names go in, but the panel keeps only the first nine, so the last Wolf is dropped.
        DRADERO.Events.Fire("Logic.AddCompanion", names);
        Engine.Run(1.5f);
        Companion[] portraits = GameHost.Framework("CBF_ForegroundGui/CompanionsManager").GetComponentsInChildren<Companion>();
        Assert.Equal(names.Take(9), portraits.Select(c => c.companionSpriteName));
        // Slots are 128 units apart, three to a row: index 8 falls in column 8 % 3 = 2 and row 8 /
        // 3 = 2, which gives (256, -256).
        Assert.Equal(new Vector3(256, -256, 0), portraits[8].transform.localPosition);

        // Lynx is not on the panel and nothing is removed for it. Of the four Wolves, the newest
        // is at index 6, and that one is sent away.
        DRADERO.Events.Fire("Logic.RemoveCompanion", new[] { "Wolf", "Lynx" });
        Engine.Run(1.5f);
        // A destroyed Unity object converts to false, so this asserts that the portrait at index 6
        // was destroyed.
        Assert.False(portraits[6]);
        // The portrait that was ninth moves up into the eighth slot, at column 1 and row 2.
        Assert.Equal(new Vector3(128, -256, 0), portraits[8].transform.localPosition);
        Assert.Equal(8, GameHost.Framework("CBF_ForegroundGui/CompanionsManager").GetComponentsInChildren<Companion>().Length);
    }

    [Fact]
    public void ChangeBackgroundMusicFadesTheLevelMusicIntoTheNewClip()
    {
        Room("DemoLevel");
        AudioSource music = DRADERO.Audio.GetAudioSource("BackgroundMusic");
        Assert.Equal("Level", music.clip.name);
        GameHost.Press(0.4f, KeyCode.W);
        // Right after the step, the old clip is still playing, only quieter; the new clip at full
        // volume appears 0.5 s later.
        Assert.Equal("Level", music.clip.name);
        Assert.True(music.volume < 1f);
        Engine.Run(0.5f);
        Assert.Equal("Cutscene", music.clip.name);
        Assert.True(music.isPlaying);
        Assert.Equal(1f, music.volume);
    }

    [Fact]
    public void ObjectsAndBehavioursAreSwitchedAndTheRockFadesAway()
    {
        PlayerEntity player = Room("DemoLevel");
        GameHost.Press(0.4f, KeyCode.W);
        Assert.False(In("Lamp").activeSelf);
        Assert.True(In("Lantern").activeSelf);
        Assert.False(In("Fountain").GetComponent<AudioSource>().enabled);
        Assert.True(In("Rock").activeSelf);
        // Alpha between 0.1 and 0.9 shows the rock midway through its fade; 0.5 s later it is
        // switched off.
        Assert.InRange(In("Rock").GetComponent<SpriteRenderer>().color.a, 0.1f, 0.9f);
        Assert.Equal("Bubble", player.FrontHandsAudioSrc.clip.name);
        Engine.Run(0.5f);
        Assert.False(In("Rock").activeSelf);
    }

    [Fact]
    public void ChangeSpriteSwapsTheSpriteWhileDarkened()
    {
        Room("DemoLevel");
        var banner = In("Banner").GetComponent<SpriteRenderer>();
        GameHost.Press(0.5f, KeyCode.W);
        Assert.Equal("Wolf", banner.sprite.name);
        // While darkened, the red channel is below 0.7 and the old sprite is still shown; the swap
        // and the return to white follow later.
        Assert.True(banner.color.r < 0.7f);
        Engine.Run(1f);
        Assert.Equal("Owl", banner.sprite.name);
        Assert.Equal(Color.white, banner.color);
    }

    [Fact]
    public void HumanoidStealthMakesTheWalkStealthyUntilTheTileIsLeft()
    {
        PlayerEntity player = Room("DemoLevel");
        GameHost.Press(0.5f, KeyCode.W);
        Assert.Equal(EntityWalkType.Stealth, player.WalkType);
        GameHost.Press(0.5f, KeyCode.S);
        // Stepping back off the tile returns the walk type to Normal.
        Assert.Equal(EntityWalkType.Normal, player.WalkType);
    }

    [Fact]
    public void SetAvailableEntityInteractionsLeavesThePlayerOnlyTurningRight()
    {
        PlayerEntity player = Room("DemoLevel");
        GameHost.Press(0.5f, KeyCode.S);
        // The player starts one tile ahead of this spot, since S lands it on (1, 0, 0).
        AssertNear(new Vector3(1, 0, 0), player.transform.position);
        GameHost.Press(0.5f, KeyCode.W);
        GameHost.Press(0.5f, KeyCode.A);
        // On this tile, W neither moves the player nor does A turn it; only D turns it, to 90.
        AssertNear(new Vector3(1, 0, 0), player.transform.position);
        Assert.Equal(0f, player.transform.eulerAngles.y, 1);
        GameHost.Press(0.5f, KeyCode.D);
        Assert.Equal(90f, player.transform.eulerAngles.y, 1);
        Assert.False(player.CanConcentrate || player.CanUseCompass || player.CanInteract);
    }

    [Fact]
    public void FreezeUnfreezeHoldsThePlayerForItsDelay()
    {
        PlayerEntity player = Room("DemoLevel");
        GameHost.Press(0.4f, KeyCode.Q);
        // The Q press ends on the freeze tile, and the E press during the hold leaves the player
        // at (0, 0, 1).
        Assert.True(player.IsFrozen);
        GameHost.Press(0.4f, KeyCode.E);
        AssertNear(new Vector3(0, 0, 1), player.transform.position);
        Engine.Run(0.5f);
        Assert.False(player.IsFrozen);
        GameHost.Press(0.4f, KeyCode.E);
        // Once the hold is over, the same E press moves the player one tile, to (1, 0, 1).
        AssertNear(new Vector3(1, 0, 1), player.transform.position);
    }

    [Fact]
    public void TeleportMovesThePlayerInTheDarkAndTurnsItToTheOrientation()
    {
        PlayerEntity player = Room("DemoLevel");
        GameHost.Press(0.4f, KeyCode.E);
        Assert.True(player.IsFrozen);
        Assert.Equal("Teleport", DRADERO.Audio.GetAudioSource("teleportSfx").clip.name);
        Engine.Run(1f);
        AssertNear(new Vector3(0, 0, 2), player.transform.position);
        Assert.Equal(90f, player.transform.eulerAngles.y, 1);
        // The tile at the destination records the player as its entity, and the light cone returns
        // to its stationary size.
        Assert.Same(player, DRADERO.KQGame.GetTile(0, 2).Entity);
        Assert.False(player.IsFrozen);
        Assert.Equal(player.LightOnMove.StationarySize, player.LightOnMove.SpotLight.ConeSize, 2);
    }

    // ---- DoorsRoom: the gate ahead, the door to the left, the wall to the right ----

    [Fact]
    public void CrossAreaOpensTheGateWalksThePlayerThroughAndClosesIt()
    {
        PlayerEntity player = Room("DoorsRoom");
        var gate = In("Gate").GetComponent<LargeObject>();
        GameHost.Press(0.3f, KeyCode.Space);
        Assert.True(player.IsFrozen);
        Assert.Equal("Door", In("Gate").GetComponent<AudioSource>().clip.name);
        // Checked 0.3 s into the opening, with the leaf between 30 and 80 degrees.
        Assert.InRange(In("Gate/Leaf").transform.localEulerAngles.z, 30f, 80f);
        Engine.Run(0.3f);
        Assert.True(gate.IsWalkable);
        Assert.False(player.IsFrozen);
        // A destroyed AudioSource converts to false, so the wait ends when the gate's sound
        // component is removed after closing.
        GameHost.RunUntil(() => !In("Gate").GetComponent<AudioSource>(), 3f, "the gate to close");
        AssertNear(new Vector3(1, 0, 2), player.transform.position);
        Assert.False(gate.IsWalkable || player.IsFrozen);
        Assert.InRange(In("Gate/Leaf").transform.localEulerAngles.z, -1f, 1f);
    }

    [Fact]
    public void OpenCloseDoorAndChangeWalkabilityLetThePlayerThroughTheDoorAndTheWall()
    {
        PlayerEntity player = Room("DoorsRoom");
        GameObject door = In("Door");
        GameHost.Press(0.4f, KeyCode.A);
        GameHost.Press(0f, KeyCode.Space);
        // The door becomes walkable at once, before its swing ends at about 90 degrees.
        Assert.True(door.GetComponent<LargeObject>().IsWalkable);
        Assert.True(door.GetComponent<AudioSource>().isPlaying);
        Engine.Run(0.6f);
        Assert.InRange(door.transform.eulerAngles.y, 90f, 94f);
        GameHost.Press(0.4f, KeyCode.W);
        AssertNear(new Vector3(0, 0, 0), player.transform.position);

        GameHost.Press(0.4f, KeyCode.S);
        GameHost.Press(0.4f, KeyCode.D);
        GameHost.Press(0.4f, KeyCode.D);
        GameHost.Press(0.4f, KeyCode.W);
        // The player faces the wall and W does not move it; the Space press then makes the wall
        // walkable and W reaches (2, 0, 0).
        AssertNear(new Vector3(1, 0, 0), player.transform.position);
        GameHost.Press(0.1f, KeyCode.Space);
        GameHost.Press(0.4f, KeyCode.W);
        AssertNear(new Vector3(2, 0, 0), player.transform.position);
    }

    // ---- ChecksRoom: the tile ahead, the chest to the left, the key behind, the exit to the right ----

    [Fact]
    public void CheckObjectStateSucceedsOnlyWhenTheObjectIsAsRequired()
    {
        Room("ChecksRoom");
        GameHost.Press(0.5f, KeyCode.W);
        var checks = In("Tiles/Tile_1_2").GetComponents<CheckObjectState>();
        // Both CheckObjectState components on the tile end when it is stepped on, but only the
        // first finds its object as required.
        Assert.True(checks.All(c => c.IsEnded));
        Assert.True(checks[0].IsSuccessful);
        Assert.False(checks[1].IsSuccessful);
    }

    [Fact]
    public void CheckRotationWaitsUntilThePlayerFacesTheExpectedWay()
    {
        Room("ChecksRoom");
        GameHost.Press(0.5f, KeyCode.W);
        var check = In("Tiles/Tile_1_2").GetComponent<CheckRotation>();
        Engine.Run(1f);
        // The check is still running 1 s later because the player faces the wrong way; turning
        // with D ends it successfully.
        Assert.True(check.IsExecuting);
        GameHost.Press(0.5f, KeyCode.D);
        Assert.True(check.IsEnded && check.IsSuccessful);

        // Behind the start, west is given as -90 and the yaw reads 270.
        Room("ChecksRoom");
        GameHost.Press(0.5f, KeyCode.S);
        check = In("Tiles/Tile_1_0").GetComponent<CheckRotation>();
        GameHost.Press(0.5f, KeyCode.A);
        Assert.True(check.IsEnded && check.IsSuccessful);
    }

    [Fact]
    public void ChangeObjectOpensTheChestOnlyWithTheKey()
    {
        PlayerEntity player = Room("ChecksRoom");
        var change = In("Stand/Chest").GetComponent<ChangeObject>();
        GameHost.Press(0.4f, KeyCode.A);
        GameHost.Press(0.2f, KeyCode.Space);
        Assert.True(change.IsEnded);
        // Without the key the change ends unsuccessfully and the chest stays.
        Assert.False(change.IsSuccessful);
        Assert.True(In("Stand/Chest").activeSelf);

        GameHost.Press(0.4f, KeyCode.D);
        GameHost.Press(0.4f, KeyCode.S);
        // The tile behind the start gives the key.
        Assert.True(player.Inventory["Key"]);
        GameHost.Press(0.4f, KeyCode.W);
        GameHost.Press(0.4f, KeyCode.A);
        GameHost.Press(0.2f, KeyCode.Space);
        Assert.True(change.IsSuccessful);
        Assert.False(In("Stand/Chest").activeSelf);
        // The open chest is instantiated as a clone under Stand, at (0, 0, 1) and turned 90, and
        // the key is taken from the inventory.
        Transform open = In("Stand/OpenChest(Clone)").transform;
        Assert.True(open.gameObject.activeSelf);
        AssertNear(new Vector3(0, 0, 1), open.position);
        Assert.Equal(90f, open.eulerAngles.y, 1);
        Assert.False(player.Inventory.ContainsKey("Key"));
    }

    [Fact]
    public void ChangeSceneDimsTheLightThenLoadsTheScene()
    {
        PlayerEntity player = Room("ChecksRoom");
        GameHost.Press(0.4f, KeyCode.E);
        Assert.True(player.IsFrozen);
        // The scene has not changed yet while the light dims; the level is expected to load within
        // 2 s.
        Assert.Equal("ChecksRoom", SceneManager.GetActiveScene().name);
        GameHost.RunUntil(() => SceneManager.GetActiveScene().name == Scenes.LEVEL, 2f, "the level to load");
    }

    // ---- NpcsRoom ----

    [Fact]
    public void PathWalkerWalksItsWaypointsAndStops()
    {
        Room("NpcsRoom");
        var walker = In("Walker").GetComponent<NPCEntity>();
        // One second in, the walker is partway along its path.
        Assert.InRange(walker.transform.position.z, 0.5f, 3f);
        GameHost.RunUntil(() => !walker.GetComponent<PathWalker>().enabled, 3f, "the end of the path");
        AssertNear(new Vector3(2, 0, 3), walker.transform.position);
        // The walker ends facing 270 on tile (2, 3), which records it; 1 s later it has not moved.
        Assert.Equal(270f, walker.transform.eulerAngles.y, 1);
        Assert.Same(walker, DRADERO.KQGame.GetTile(2, 3).Entity);
        Engine.Run(1f);
        AssertNear(new Vector3(2, 0, 3), walker.transform.position);
    }

    [Fact]
    public void MultiClipReproducerPlaysItsClipsInOrderWithGapsWhileItsEntityIsIdle()
    {
        GameHost.Boot();
        SceneManager.LoadScene("NpcsRoom");
        Engine.Step();
        AudioSource idler = In("Idler/Voice").GetComponent<AudioSource>(), walker = In("Walker/Voice").GetComponent<AudioSource>();
        // The clip plays from the first step, since this test steps once instead of waiting for
        // Room's start delay.
        Assert.Equal("Murmur", idler.clip.name);
        Assert.True(idler.isPlaying);
        Engine.Run(0.35f);
        // At 0.35 s Murmur has ended and the gap has begun; by 0.65 s Hum is playing.
        Assert.False(idler.isPlaying);
        Engine.Run(0.3f);
        Assert.Equal("Hum", idler.clip.name);
        Assert.True(idler.isPlaying);
        Engine.Run(1f);
        // After its last clip the reproducer disables itself. The walker's reproducer never played
        // because its entity is walking, not idle.
        Assert.False(idler.isPlaying || idler.GetComponent<MultiClipReproducer>().enabled);
        Assert.Null(walker.clip);
        Assert.False(walker.GetComponent<MultiClipReproducer>().enabled);
    }

    [Fact]
    public void MultiClipReproducerResumesAPausedClipAndPlaysTheClipItIsAskedFor()
    {
        GameHost.Boot();
        SceneManager.LoadScene("NpcsRoom");
        Engine.Step();
        AudioSource idler = In("Idler/Voice").GetComponent<AudioSource>();
        var reproducer = idler.GetComponent<MultiClipReproducer>();
        Engine.Run(0.1f);
        reproducer.Pause();
        Engine.Run(0.5f);
        Assert.False(idler.isPlaying);
        // Play resumes the paused Murmur instead of moving on to the next clip.
        reproducer.Play();
        Engine.Step();
        Assert.True(idler.isPlaying);
        Assert.Equal("Murmur", idler.clip.name);

        Engine.Run(2f);
        Assert.False(reproducer.enabled);
        // PlayAtIndex plays Hum, the second clip, even after the reproducer has disabled itself.
        reproducer.PlayAtIndex(1);
        Engine.Step();
        Assert.Equal("Hum", idler.clip.name);
        Assert.True(idler.isPlaying);
    }

    [Fact]
    public void PathFollowerWalksTheFollowerWhenThePlayerStepsOnTheTile()
    {
        Room("NpcsRoom");
        var follower = In("Follower").GetComponent<NPCEntity>();
        GameHost.Press(0.3f, KeyCode.W);
        // The follower must both reach tile (2, 2) and be idle; the extra 0.3 s confirms it stays
        // there.
        GameHost.RunUntil(() => follower.TileBelow == DRADERO.KQGame.GetTile(2, 2) && follower.IsIdle, 2f, "the follower to arrive");
        Engine.Run(0.3f);
        AssertNear(new Vector3(2, 0, 2), follower.transform.position);
        Assert.True(In("Tiles/Tile_1_1").GetComponent<PathFollower>().IsEnded);
    }

    [Fact]
    public void MountRidesTheHorseAndDismounts()
    {
        PlayerEntity player = Room("NpcsRoom");
        GameHost.Press(0.4f, KeyCode.Q);
        // The mount is shown as a sprite under the player's Arrow child.
        Transform mount = player.transform.Find("Arrow/Mount");
        Assert.Equal("Horse", mount.GetComponent<SpriteRenderer>().sprite.name);
        Assert.Equal(EntityWalkType.Horse, player.WalkType);
        Assert.Equal("HorseMount", player.FrontHandsAudioSrc.clip.name);
        Assert.True(player.FrontHandsAudioSrc.isPlaying);

        GameHost.Press(0.4f, KeyCode.E);
        GameHost.Press(0.4f, KeyCode.E);
        Assert.Null(player.transform.Find("Arrow/Mount"));
        // Dismounting sets Humanoid, not Normal, the value that leaving the stealth tile sets.
        Assert.Equal(EntityWalkType.Humanoid, player.WalkType);
    }

    // ---- HazardsRoom ----

    /// <summary>The blast plays on the event's tile and kills the player; game over follows.</summary>
    private static void AssertBlast(PlayerEntity player, string tile, string clip)
    {
        AudioSource source = In("Tiles/" + tile).GetComponent<AudioSource>();
        Assert.Equal(clip, source.clip.name);
        Assert.True(source.isPlaying);
        Assert.Equal(EntityState.Dead, player.CurrentState);
        // Checks the dying player only, not the explosion's state, which each test checks itself.
        GameHost.RunUntil(() => DRADERO.KQGame.IsGameOver, 3f, "game over");
    }

    [Fact]
    public void TimedExplosionKillsWhoStaysAndSparesWhoRunsAway()
    {
        PlayerEntity player = Room("HazardsRoom");
        GameHost.Press(0.3f, KeyCode.W);
        var explosion = In("Tiles/Tile_1_1").GetComponent<TimedExplosion>();
        Assert.Equal("Fuse", explosion.GetComponent<AudioSource>().clip.name);
        Assert.True(explosion.GetComponent<AudioSource>().loop);
        // Staying 1 s on the fuse tile lets it run out: the crater appears, the barrel goes, and
        // the explosion ends unsuccessfully.
        Engine.Run(1f);
        Assert.True(In("Crater").activeSelf);
        Assert.False(In("Barrel").activeSelf);
        AssertBlast(player, "Tile_1_1", "Explosion");
        Assert.True(explosion.IsEnded);
        Assert.False(explosion.IsSuccessful);

        player = Room("HazardsRoom");
        GameHost.Press(0.3f, KeyCode.W);
        GameHost.Press(0.3f, KeyCode.W);
        // Walking on takes the player off the tile before the fuse runs out. The explosion then
        // counts as successful, its fuse stops and the crater still appears.
        GameHost.Press(0.4f, KeyCode.W);
        explosion = In("Tiles/Tile_1_1").GetComponent<TimedExplosion>();
        Assert.True(explosion.IsEnded && explosion.IsSuccessful);
        Assert.False(explosion.GetComponent<AudioSource>().isPlaying);
        Assert.True(In("Crater").activeSelf);
        Assert.Equal(EntityState.Idle, player.CurrentState);
    }

    [Fact]
    public void BubbleExplosionBurstsAndKillsThePlayer()
    {
        PlayerEntity player = Room("HazardsRoom");
        GameHost.Press(0.3f, KeyCode.Q);
        AssertBlast(player, "Tile_0_0", "Bubble");
    }

    [Fact]
    public void FluteMinigameFailsOnTheWrongOrderAndSucceedsOnTheRightOne()
    {
        PlayerEntity player = Room("HazardsRoom");
        GameHost.Press(0.4f, KeyCode.E);
        var flute = In("Tiles/Tile_2_0").GetComponent<FluteMinigame>();
        Assert.True(flute.IsExecuting);
        GameHost.Press(0.1f, KeyCode.Space);
        GameHost.Press(0.4f, KeyCode.D);
        GameHost.Press(0.1f, KeyCode.Space);
        Assert.True(flute.IsEnded);
        // Space, D, Space is the wrong order, so the minigame ends unsuccessfully.
        Assert.False(flute.IsSuccessful);
        // The hint chained first is switched off; the miss after it still follows.
        Engine.Run(0.6f);
        Assert.Equal("Miss", player.VoiceAudioSrc.clip.name);

        GameHost.Press(0.1f, KeyCode.Space);
        GameHost.Press(0.4f, KeyCode.A);
        GameHost.Press(0.1f, KeyCode.Space);
        // A second attempt with A between the presses succeeds on the same component.
        Assert.True(flute.IsSuccessful);
    }

    // ---- AmbienceRoom ----

    [Fact]
    public void HotSpotLoopsWhileTheListenerIsInsideOrConcentratingInRange()
    {
        Room("AmbienceRoom");
        AudioSource brazier = In("Brazier/HotSpot/Sound").GetComponent<AudioSource>(), well = In("Well/HotSpot/Sound").GetComponent<AudioSource>();
        Assert.False(brazier.isPlaying);
        GameHost.Press(0.4f, KeyCode.W);
        Assert.True(brazier.isPlaying && brazier.loop);
        Assert.True(In("Brazier/HotSpot").GetComponent<ParticleSystem>().isPlaying);
        GameHost.Press(0.4f, KeyCode.S);
        // Leaving stops the loop and the particles, but the sound already playing is allowed to
        // finish within the next second.
        Assert.False(brazier.loop);
        Assert.False(In("Brazier/HotSpot").GetComponent<ParticleSystem>().isPlaying);

        Engine.Run(1f);
        Assert.False(brazier.isPlaying);
        Concentrate();
        Assert.True(DRADERO.KQGame.Player.IsConcentrating);
        Assert.True(brazier.isPlaying && brazier.loop);
        // Concentrating plays only the hot spot in range, through the Concentration mixer group;
        // the well stays silent.
        Assert.False(well.isPlaying);
        Assert.Same(DRADERO.Audio.Concentration, brazier.outputAudioMixerGroup);
        // A press with no keys releases Shift, which ends the concentration and the loop.
        GameHost.Press(0.1f);
        Assert.False(brazier.loop);
    }

    [Fact]
    public void CrossingAWaypointPlaysItsClipMovesTheSegmentAndSetsTheBarrierOnceTheRoomIsDone()
    {
        PlayerEntity player = Room("AmbienceRoom");
        var passage = In("Passage/HotSpot").GetComponent<WaypointBehaviour>();
        GameHost.Press(0.4f, KeyCode.W);
        GameHost.Press(0.4f, KeyCode.W);
        // Walking deactivates the brazier's hot spot, while the passage barrier is still off.
        Assert.False(In("Brazier/HotSpot").activeSelf);
        Assert.False(In("Passage/HotSpot/Barrier").activeSelf);
        GameHost.Press(0.4f, KeyCode.W);
        Assert.Same(passage, WaypointBehaviour.lastWaypointCrossed);
        Assert.Equal("Crossed", DRADERO.Audio.GetAudioSource("WaypointCrossedSource").clip.name);
        // After the crossing, the room being visited holds only the well's hot spot, and the
        // completed passage raises its barrier.
        Assert.Equal(new HotSpotBehaviour[] { In("Well/HotSpot").GetComponent<HotSpotBehaviour>() }, passage.RoomBeingVisited);
        Assert.True(passage.IsCompleted);
        Assert.True(In("Passage/HotSpot/Barrier").activeSelf);

        GameHost.Press(0.4f, KeyCode.S);
        AssertNear(new Vector3(1, 0, 3), player.transform.position);
        // Back at (1, 0, 3), concentrating plays the well.
        Concentrate();
        Assert.True(In("Well/HotSpot/Sound").GetComponent<AudioSource>().isPlaying);
    }

    [Fact]
    public void SimpleAnimatorPlaysPausesStopsAndRestarts()
    {
        GameHost.Boot();
        SceneManager.LoadScene("AmbienceRoom");
        var windmill = In("Windmill").GetComponent<SimpleAnimator>();
        Engine.Run(0.5f);
        // The y position rises about 2 units per second of play: 1 at 0.5 s and 1.6 at 0.8 s, with
        // the 0.3 s of pause not counted.
        Assert.Equal(1f, windmill.transform.position.y, 1);
        Assert.Equal(45f, windmill.transform.eulerAngles.y, 0);
        Assert.Equal(3f, windmill.transform.localScale.x);
        windmill.Pause();
        Engine.Run(0.3f);
        Assert.Equal(1f, windmill.transform.position.y, 1);
        windmill.Play();
        Engine.Run(0.3f);
        Assert.Equal(1.6f, windmill.transform.position.y, 1);
        Engine.Run(0.4f);
        // After 1.2 s of play, y is back between 0 and 0.5, so the movement starts over.
        Assert.InRange(windmill.transform.position.y, 0f, 0.5f);

        windmill.Stop();
        float y = windmill.transform.position.y;
        Engine.Run(0.3f);
        Assert.Equal(y, windmill.transform.position.y);
        windmill.Play(true);
        // Stop freezes the windmill where it is, while Play(true) puts it back at its start at
        // once, near 0, and 0.5 s later it is at 1 again.
        Assert.InRange(windmill.transform.position.y, 0f, 0.05f);
        Engine.Run(0.5f);
        Assert.Equal(1f, windmill.transform.position.y, 1);
    }

    [Fact]
    public void SwampBubbleGrowsAndPopsOnlyNearThePlayer()
    {
        Room("AmbienceRoom");
        AudioSource near = In("Bubble").GetComponent<AudioSource>();
        GameHost.RunUntil(() => near.isPlaying, 3f, "the bubble to pop");
        Engine.Step();
        Assert.Equal("Owl", In("Bubble/Sprite").GetComponent<SpriteRenderer>().sprite.name);
        Assert.True(near.enabled);
        // The far bubble never grows or pops: it has no sprite, its scale is still one and its
        // sound is disabled.
        Assert.Null(In("FarBubble/Sprite").GetComponent<SpriteRenderer>().sprite);
        Assert.Equal(Vector3.one, In("FarBubble/Sprite").transform.localScale);
        Assert.False(In("FarBubble").GetComponent<AudioSource>().enabled);
    }

    [Fact]
    public void TheCameraStaysTopDownAndRemoveOnAwakeTakesItsObjectOut()
    {
        PlayerEntity player = Room("AmbienceRoom");
        GameHost.Press(0.5f, KeyCode.D);
        Assert.Equal(90f, player.transform.eulerAngles.y, 1);
        // The camera keeps its top-down (90, 0, 0) angles after the player turns to 90.
        AssertNear(new Vector3(90, 0, 0), player.Camera.transform.eulerAngles);
        Assert.False(In("Marker").activeSelf);
    }
}
