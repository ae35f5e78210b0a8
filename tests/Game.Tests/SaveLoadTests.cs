/*
 * End-to-end checks of saving and loading, driven through GameHost key presses with set waits and
 * Engine frame steps, then checked against slot files, scene names, the player's tile and pose,
 * and the level's objects. Each slot is a pair of files, SlotN.cmf and SlotN.csf, under
 * Application.persistentDataPath. The helpers at the end carry the shared path: NewGame boots and
 * opens the main menu, StartIn fires Gui.NewGame and waits out the controls' delay,
 * WalkToSavePoint steps onto the save tile at (2, 1), and Until steps frames with real sleeps so
 * the save worker thread can finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class SaveLoadTests
{
    [Fact]
    public void TheSavePointWritesTheSlotAndSaysSoButNotFromThePauseMenu()
    {
        NewGame(0);
        // D and a W held only 0.3 s before Escape leave the pause menu up; while it is open KQOK
        // reads false and no state file has been written.
        GameHost.Press(0.5f, KeyCode.D);
        GameHost.Press(0.3f, KeyCode.W);
        GameHost.Press(1f, KeyCode.Escape);
        Assert.False(DRADERO.KQGame.KQOK);
        Assert.False(File.Exists(SlotFile(0, ".csf")));

        // Escape closes the menu, and S followed by W without a fresh turn then reaches the save
        // tile, which writes both slot files and voices GameSaved on the 2DGeneric source.
        GameHost.Press(1f, KeyCode.Escape);
        GameHost.Press(0.5f, KeyCode.S);
        WalkToSavePoint(false);
        Assert.True(File.Exists(SlotFile(0, ".cmf")));
        Assert.True(File.Exists(SlotFile(0, ".csf")));
        Assert.Equal("GameSaved", DRADERO.Audio.GetLocalizedSource("2DGeneric").AudioClipId);
    }

    [Fact]
    public void LoadGameBringsTheLevelBackAsSaved()
    {
        NewGame(0);
        // The volume is changed before the save so the load can be checked to bring back -12.
        DRADERO.Audio.Mixer.SetFloat("MasterVolume", -12f);
        // The coin ahead is picked up, then leaving the start tile says Start_Left.
        GameHost.Press(0.5f, KeyCode.Space);
        GameHost.Press(0.5f, KeyCode.S);
        GameHost.Press(0.5f, KeyCode.W);
        WalkToSavePoint(true);

        // Pause menu: Load game, then Slot 1.
        GameHost.Press(1f, KeyCode.Escape);
        GameHost.Press(1f, KeyCode.S);
        GameHost.Press(1f, KeyCode.Return);
        // Log output is captured only around the load, and the sink goes back to Console.WriteLine
        // in finally so a failing assertion cannot leave later output going into this list.
        var log = new List<string>();
        UnityEngine.Debug.Sink = log.Add;
        try
        {
            // With a 0 s wait the load is already running right after Return, so IsLoading and a
            // false KQOK are checked before Until waits the load out.
            GameHost.Press(0f, KeyCode.Return);
            Assert.True(DRADERO.KQGame.IsLoading);
            Assert.False(DRADERO.KQGame.KQOK);
            Until(() => !DRADERO.KQGame.IsLoading);
            Engine.Run(0.5f);
        }
        finally
        {
            UnityEngine.Debug.Sink = Console.WriteLine;
        }
        // A 'Prefab not found' line would mean the load could not rebuild one of the saved
        // objects.
        Assert.DoesNotContain(log, line => line.Contains("Prefab not found"));
        Assert.False(GameHost.Framework("CBF_ForegroundGui/PauseMenu").activeSelf);

        PlayerEntity player = DRADERO.KQGame.Player;
        // The checks trace what the save held: player at (2, 0, 1) facing 90 degrees (equal to one
        // decimal place), on tile (2, 1) and off (1, 1), the key carried and gone from the level,
        // the crate hidden and unwalkable with an OpenCrate clone at (3, 0, 0), both tile triggers
        // ended and the coin gone.
        Assert.Equal(new Vector3(2, 0, 1), player.transform.position);
        Assert.Equal(90f, player.transform.eulerAngles.y, 1);
        Assert.Same(player, DRADERO.KQGame.GetTile(2, 1).Entity);
        Assert.Null(DRADERO.KQGame.GetTile(1, 1).Entity);
        Assert.True(player.Inventory["Key"]);
        Transform exploration = GameObject.Find("Exploration").transform;
        Assert.Null(exploration.Find("Key"));
        LargeObject crate = exploration.Find("Crate").GetComponent<LargeObject>();
        Assert.False(crate.gameObject.activeSelf);
        Assert.False(crate.IsWalkable);
        Assert.Equal(new Vector3(3, 0, 0), GameObject.Find("OpenCrate(Clone)").transform.position);
        Assert.True(exploration.Find("Tiles/Tile_2_1").GetComponent<ChangeObject>().IsEnded);
        Assert.True(exploration.Find("Tiles/Tile_1_1").GetComponent<LocalizedSpeak>().IsEnded);
        Assert.Null(exploration.Find("Coin"));
        // The music clip that was playing at save time plays again, and the master volume comes
        // back as -12.
        Assert.Equal("Cutscene", DRADERO.Audio.GetAudioSource("BackgroundMusic").clip.name);
        Assert.True(DRADERO.Audio.GetAudioSource("BackgroundMusic").isPlaying);
        DRADERO.Audio.Mixer.GetFloat("MasterVolume", out float volume);
        Assert.Equal(-12f, volume);

        // Once the controls' wait is over, back on (1, 1), turned to the chest on (0, 1): with the coin gone, it opens.
        Engine.Run(0.5f);
        GameHost.Press(0.5f, KeyCode.S);
        GameHost.Press(0.5f, KeyCode.A);
        GameHost.Press(0.5f, KeyCode.A);
        Engine.Press(KeyCode.Space);
        // Over 3 s the player must hear Rug_Leaves and then Chest_Opens, in that order.
        Assert.Equal(new[] { "Rug_Leaves", "Chest_Opens" }, ExplorationTests.Heard(player, 3f));
    }

    [Fact]
    public void AfterARestartTheMainMenuOffersContinueAndItLoadsTheLastSlot()
    {
        // Slot 2 is saved first and slot 1 after it, so slot 1 holds the latest save even though 2
        // is the higher number.
        NewGame(2);
        WalkToSavePoint(true);
        StartIn(1);
        WalkToSavePoint(true);

        // Booting again on the same data path keeps the saves on disk, as a restart of the game
        // would.
        GameHost.Boot(dataPath: Application.persistentDataPath);
        var fired = GameHost.Listen("Gui.LoadGame");
        SceneManager.LoadScene("MainMenu");
        // One step lets the menu scene build its items before the continue entry is checked.
        Engine.Step();
        Assert.True(GameHost.Framework("CBF_ForegroundGui/MainMenu/MainList/Items/continue").activeSelf);
        Engine.Run(0.5f);
        GameHost.Press(0.5f, KeyCode.Return);
        Until(() => SceneManager.GetActiveScene().name == Scenes.LEVEL && !DRADERO.KQGame.IsLoading);
        // The single Gui.LoadGame event must carry slot 1, the latest save, as its first argument.
        Assert.Equal(1, fired.Single().args[0]);
        Assert.Equal(new Vector3(2, 0, 1), DRADERO.KQGame.Player.transform.position);
    }

    [Fact]
    public void NewGameStartsAnEmptySlotAndAsksBeforeOverwritingAUsedOne()
    {
        NewGame(0);
        Assert.Equal(Scenes.LEVEL, SceneManager.GetActiveScene().name);
        WalkToSavePoint(true);
        SceneManager.LoadScene("MainMenu");
        Engine.Step();

        // Slot 0 now holds a save, so a new game in it stays on the main menu and shows the
        // overwrite dialog instead of loading the level.
        DRADERO.Events.Fire("Gui.NewGame", DRADEROEventPriority.Normal, 0, false);
        Engine.Run(0.5f);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.True(GameHost.Framework("CBF_ForegroundGui/Popups/overwriteDialog").activeSelf);

        // Return confirms the overwrite; the level starts fresh at (1, 0, 1) with slot 0 as the
        // current save slot.
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.Equal(Scenes.LEVEL, SceneManager.GetActiveScene().name);
        Assert.Equal(new Vector3(1, 0, 1), DRADERO.KQGame.Player.transform.position);
        Assert.Equal(0, DRADERO.KQGame.CurrentSaveStateIndex);
    }

    [Fact]
    public void QuittingANewGameBeforeAnySaveOffersNewGameNotContinue()
    {
        NewGame(0);
        // Pause menu: Quit to main menu (the last item), then confirm.
        GameHost.Press(1f, KeyCode.Escape);
        GameHost.Press(1f, KeyCode.W);
        GameHost.Press(1f, KeyCode.Return);
        // Listening starts before the confirm so the item the main menu voices after the quit is
        // caught.
        var voiced = GameHost.Listen("Gui.VoiceMenu");
        // The 6 s wait gives the quit time to reach the main menu scene.
        GameHost.Press(6f, KeyCode.Return);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.False(GameHost.Framework("CBF_ForegroundGui/MainMenu/MainList/Items/continue").activeSelf);
        // With no save, Continue is hidden, so the last voiced item is NewGame, and Return opens
        // its slot list.
        Assert.Equal("NewGame", voiced.Last().args[0]);
        GameHost.Press(1f, KeyCode.Return);
        Assert.True(GameHost.Framework("CBF_ForegroundGui/MainMenu/NewGameList").activeSelf);
    }

    [Fact]
    public void AConfirmedOverwriteEmptiesTheSlotSoADeathBeforeSavingRestartsTheLevel()
    {
        NewGame(0);
        WalkToSavePoint(true);
        SceneManager.LoadScene("MainMenu");
        Engine.Step();
        DRADERO.Events.Fire("Gui.NewGame", DRADEROEventPriority.Normal, 0, false);
        Engine.Run(0.5f);
        GameHost.Press(1f, KeyCode.Return);

        // Dying before any new save must restart at (1, 0, 1) with the crate still walkable; the
        // old save at (2, 1) with the crate closed off would show the overwrite left the slot
        // filled.
        DRADERO.KQGame.Player.Die(false);
        GameHost.RunUntil(() => DRADERO.KQGame.IsGameOver, 4f, "game over");
        GameHost.Press(0f, KeyCode.Space);
        Until(() => !DRADERO.KQGame.IsGameOver && !DRADERO.KQGame.IsLoading);
        Assert.Equal(new Vector3(1, 0, 1), DRADERO.KQGame.Player.transform.position);
        Assert.True(GameObject.Find("Exploration/Crate").GetComponent<LargeObject>().IsWalkable);
    }

    [Fact]
    public void ALevelStartedByNameWithNoSaveSavesToTheFirstSlot()
    {
        // GameHost.Level starts the level directly, so no slot was ever chosen from the menu.
        GameHost.Level();
        Engine.Run(1f);
        WalkToSavePoint(true);

        GameHost.Boot(dataPath: Application.persistentDataPath);
        SceneManager.LoadScene("MainMenu");
        Engine.Step();
        // After a restart, loading slot 0 finds the player at (2, 1), which shows the save went to
        // the first slot.
        DRADERO.Events.Fire("Gui.LoadGame", DRADEROEventPriority.Normal, 0);
        Until(() => SceneManager.GetActiveScene().name == Scenes.LEVEL && !DRADERO.KQGame.IsLoading);
        Assert.Equal(new Vector3(2, 0, 1), DRADERO.KQGame.Player.transform.position);
    }

    [Fact]
    public void LoadingAnEmptySlotShowsTheEmptySlotDialog()
    {
        // A fresh boot has no save in slot 1.
        GameHost.Boot();
        SceneManager.LoadScene("MainMenu");
        Engine.Step();
        DRADERO.Events.Fire("Gui.LoadGame", DRADEROEventPriority.Normal, 1);
        Engine.Run(0.5f);
        Assert.True(GameHost.Framework("CBF_ForegroundGui/Popups/emptySlotDialog").activeSelf);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        // No load began, so the scene is still the main menu.
        Assert.False(DRADERO.KQGame.IsLoading);
    }

    [Fact]
    public void AnyKeyAfterDeathReloadsTheLastSave()
    {
        PlayerEntity player = NewGame(0);
        WalkToSavePoint(true);
        // S moves the player off the save tile, so coming back at (2, 0, 1) can only come from the
        // save.
        GameHost.Press(0.5f, KeyCode.S);
        player.Die(false);
        GameHost.RunUntil(() => DRADERO.KQGame.IsGameOver, 4f, "game over");

        // Space stands for any key; by the time game over ends the load has also finished and the
        // GameOver panel is hidden.
        GameHost.Press(0f, KeyCode.Space);
        Until(() => !DRADERO.KQGame.IsGameOver);
        Assert.False(DRADERO.KQGame.IsLoading);
        Assert.False(GameHost.Framework("CBF_ForegroundGui/GameOver").activeSelf);
        Assert.Equal(new Vector3(2, 0, 1), DRADERO.KQGame.Player.transform.position);
    }

    [Fact]
    public void OneObjectsStateRoundTripsAndLoadStateMetasListsEverySave()
    {
        GameHost.Level();
        GameStateManager state = DRADERO.GameState;
        LargeObject crate = GameObject.Find("Exploration/Crate").GetComponent<LargeObject>();
        // SaveObjectState and LoadObjectState keep one object's state under a key: the crate saved
        // walkable comes back walkable after being set false.
        Assert.True(state.SaveObjectState(crate, "Crate"));
        crate.IsWalkable = false;
        Assert.True(state.LoadObjectState(crate, "Crate"));
        Assert.True(crate.IsWalkable);

        // Each SaveState is awaited through IsSavingState before the next one starts.
        state.SaveState("First", "A");
        Until(() => !state.IsSavingState);
        // Extra key-value pairs, here timePlayed, are passed along with the save.
        state.SaveState("Second", "B", new KeyValuePair<string, object>("timePlayed", 3f));
        Until(() => !state.IsSavingState);
        // Sorting by file name keeps the check independent of the order LoadStateMetas returns.
        GameStateMeta[] metas = state.LoadStateMetas().OrderBy(m => m.FileName).ToArray();
        Assert.Equal(new[] { "A", "B" }, metas.Select(m => m.FileName));
        Assert.Equal("Second", metas[1].StateName);
        // Each meta records the build index of the scene it was saved from.
        Assert.Equal(SceneManager.GetActiveScene().buildIndex, metas[1].SceneIndex);
    }

    [Fact]
    public void SavingIsAllowedOnlyWhileExploring()
    {
        GameHost.Level();
        KQGameManager game = DRADERO.KQGame;
        // Of the three modes tried, only exploration leaves KQOK true; cinematics and combat both
        // turn it false.
        game.SetCinematicsActive();
        Assert.False(game.KQOK);
        game.SetCombatActive();
        Assert.False(game.KQOK);
        game.SetExplorationActive();
        Assert.True(game.KQOK);
    }

    [Fact]
    public void AnUnreadableSaveCountsAsEmptyAndAFailedWriteIsReported()
    {
        // A new folder under the temp path keeps these broken files apart from every other test's
        // saves.
        string folder = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Slot 1 holds plain text in both files.
        File.WriteAllText(Path.Combine(folder, "Slot1.cmf"), "not a save");
        File.WriteAllText(Path.Combine(folder, "Slot1.csf"), "not a save");
        // A file of the same format that holds something else: nothing of it is built.
        using (FileStream file = File.Create(Path.Combine(folder, "Slot2.cmf")))
            GameStateManager.BINARY_FORMATTER.Serialize(file, new Stranger());
        File.WriteAllText(Path.Combine(folder, "Slot2.csf"), "not a save");
        // The flag is static, so it is cleared before boot to drop any value left by an earlier
        // run.
        Stranger.built = false;
        GameHost.Boot(dataPath: folder);
        // With both slots unreadable, the current slot index stays at 0.
        Assert.Equal(0, DRADERO.KQGame.CurrentSaveStateIndex);
        // The dialog is checked with no frame stepped after the Immediate event.
        DRADERO.Events.Fire("Gui.LoadGame", DRADEROEventPriority.Immediate, 1);
        Assert.True(GameHost.Framework("CBF_ForegroundGui/Popups/emptySlotDialog").activeSelf);
        DRADERO.Events.Fire("Gui.LoadGame", DRADEROEventPriority.Immediate, 2);
        // OnBuilt never ran, so no Stranger was built from slot 2's meta file.
        Assert.False(Stranger.built);

        // SaveToFile returns false when the target folder does not exist.
        Assert.False(new GameStateMeta("x", "x", 2, null).SaveToFile(Path.Combine(folder, "missing", "x.cmf")));
    }

    /// <summary>Serialisable, but no part of a save; notes when a formatter builds one.</summary>
    [Serializable]
    private class Stranger
    {
        /// <summary>
        /// Static, so the test can read it without holding the built instance; OnBuilt sets it each
        /// time a formatter builds one.
        /// </summary>
        public static bool built;

        [System.Runtime.Serialization.OnDeserialized]
        private void OnBuilt(System.Runtime.Serialization.StreamingContext context) { built = true; }
    }

    [Fact]
    public void AStateFileLeftEmptyByAFailedWriteFailsItsLoadAndTheNextLoadRuns()
    {
        PlayerEntity player = NewGame(0);
        WalkToSavePoint(true);
        // The state file's bytes are kept, then the file is emptied as a failed write would leave
        // it.
        byte[] state = File.ReadAllBytes(SlotFile(0, ".csf"));
        File.WriteAllText(SlotFile(0, ".csf"), "");
        DRADERO.Events.Fire("Gui.LoadGame", DRADEROEventPriority.Immediate, 0);
        Until(() => !DRADERO.KQGame.IsLoading);
        // The load of the empty file fails and the same player object stays in place.
        Assert.Same(player, DRADERO.KQGame.Player);

        // With the bytes put back, the next load must still run, which a new player object shows.
        File.WriteAllBytes(SlotFile(0, ".csf"), state);
        DRADERO.Events.Fire("Gui.LoadGame", DRADEROEventPriority.Immediate, 0);
        Until(() => !DRADERO.KQGame.IsLoading);
        Assert.NotSame(player, DRADERO.KQGame.Player);
    }

    [Fact]
    public void ALoadAskedForAgainWhileOneRunsLoadsOnce()
    {
        PlayerEntity player = NewGame(0);
        WalkToSavePoint(true);
        // Two loads are fired back to back; the end state must be one finished load with a new
        // player at the saved position.
        DRADERO.Events.Fire("Gui.LoadGame", DRADEROEventPriority.Immediate, 0);
        DRADERO.Events.Fire("Gui.LoadGame", DRADEROEventPriority.Immediate, 0);
        Until(() => !DRADERO.KQGame.IsLoading);
        Assert.NotSame(player, DRADERO.KQGame.Player);
        Assert.Equal(new Vector3(2, 0, 1), DRADERO.KQGame.Player.transform.position);
    }

    [Fact]
    public void DyingBeforeAnySaveRestartsTheFirstLevel()
    {
        PlayerEntity player = NewGame(0);
        GameHost.Press(0.5f, KeyCode.S);
        player.Die(false);
        GameHost.RunUntil(() => DRADERO.KQGame.IsGameOver, 4f, "game over");
        // With no save yet, game over leads back to the level's start: (1, 0, 1) with an empty
        // inventory.
        GameHost.Press(0.5f, KeyCode.Space);
        Assert.False(DRADERO.KQGame.IsGameOver);
        Assert.Equal(new Vector3(1, 0, 1), DRADERO.KQGame.Player.transform.position);
        Assert.Empty(DRADERO.KQGame.Player.Inventory);
    }

    /// <summary>Boots (on a new save folder), opens the main menu and starts a new game in the slot.</summary>
    internal static PlayerEntity NewGame(int slot)
    {
        GameHost.Boot();
        SceneManager.LoadScene("MainMenu");
        Engine.Step();
        return StartIn(slot);
    }

    /// <summary>Fires the menu's new game for an empty slot; the player gets a walking pace.</summary>
    private static PlayerEntity StartIn(int slot)
    {
        DRADERO.Events.Fire("Gui.NewGame", DRADEROEventPriority.Normal, slot, false);
        // The controls wait 0.7 s after the level loads.
        Engine.Run(1f);
        return DRADERO.KQGame.Player;
    }

    /// <summary>From (1, 1), turns right and steps onto the save point (2, 1); waits for the saver's thread.</summary>
    internal static void WalkToSavePoint(bool turn)
    {
        // Callers already facing right pass false to skip the turn.
        if (turn) GameHost.Press(0.5f, KeyCode.D);
        GameHost.Press(1f, KeyCode.W);
        // Returning only after the save thread is done lets callers check the slot files at once.
        Until(() => !DRADERO.GameState.IsSavingState);
    }

    private static string SlotFile(int slot, string extension)
    {
        // Slot 0 with .cmf gives Slot0.cmf in the persistent data folder.
        return Path.Combine(Application.persistentDataPath, "Slot" + slot + extension);
    }

    /// <summary>Steps frames until the condition holds, giving the save system's worker thread real time.</summary>
    internal static void Until(Func<bool> condition)
    {
        // The wait is bounded by 5 s of wall time, not by a frame count.
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < 5000)
        {
            Engine.Step();
            // The 1 ms sleep gives the save worker thread real time between frames.
            Thread.Sleep(1);
        }
        // Rechecking the condition makes a timeout fail here instead of falling through.
        Assert.True(condition());
    }
}
