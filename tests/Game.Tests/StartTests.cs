/*
 * Checks of start-up and basic play: the splash scene leading to the main menu, a scene named on
 * the command line run through Program.Main, the level's tile grid and player lookup, pausing,
 * game over and the graphics toggle. Each test boots through GameHost, steps Engine frames or
 * presses keys with waits, and checks scene names, GUI objects under CBF_ForegroundGui and the
 * flags on KQGame.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheSplashShowsTheStartupMessageThenLoadsTheMainMenu()
    {
        GameHost.Boot();
        Assert.Equal("Splash", SceneManager.GetActiveScene().name);
        var fired = GameHost.Listen("Logic.GameSceneLoaded");
        // RunUntil gives up after 10 s and names what it was waiting for.
        GameHost.RunUntil(() => GameObject.Find("Splash/Message/HeadphonesText"), 10f, "the startup message");
        Assert.Equal("This game is played by sound: wear headphones. Press any key to start.",
            GameObject.Find("Splash/Message/HeadphonesText").GetComponent<Text>().text);

        // The message lasts the clip's length (0.5 s) plus 4 s, then fades out.
        Engine.Run(4f);
        // At 4 s of the 4.5 s the splash is still up; the main menu must follow within 3 more
        // seconds, which leaves time for the fade.
        Assert.Equal("Splash", SceneManager.GetActiveScene().name);
        GameHost.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 3f, "the main menu scene");
        // One step lets the menu scene's objects start before they are checked.
        Engine.Step();

        Assert.Contains(fired, f => (string)f.args[0] == "MainMenu");
        Assert.True(GameHost.Framework("CBF_ForegroundGui/MainMenu").activeSelf);
        // With no level loaded there is no player and KQOK is false.
        Assert.Null(DRADERO.KQGame.Player);
        Assert.False(DRADERO.KQGame.KQOK);
    }

    [Fact]
    public void ASceneNamedOnTheCommandLineRunsUnderTheFrameworkRoot()
    {
        GameHost.Boot();
        TextReader stdin = Console.In;
        // The scripted input 'wait 1' stands in for standard input during Main, and the real
        // reader is put back in finally.
        Console.SetIn(new StringReader("wait 1\n"));
        try
        {
            // Main must return 0 and leave Level01 active with the player found and KQOK true.
            Assert.Equal(0, Program.Main(new[] { "Level01" }));
        }
        finally
        {
            Console.SetIn(stdin);
            // Engine.Report is cleared as well so a value from Main's run does not carry into
            // later tests.
            Engine.Report = null;
        }
        Assert.Equal("Level01", SceneManager.GetActiveScene().name);
        Assert.Equal("Player", DRADERO.KQGame.Player.name);
        Assert.True(DRADERO.KQGame.KQOK);
    }

    [Fact]
    public void LoadingTheLevelBuildsTheGridAndFindsThePlayer()
    {
        GameHost.Boot();
        var fired = GameHost.Listen("Logic.GameSceneLoaded");
        SceneManager.LoadScene(Scenes.LEVEL);
        Engine.Step();

        KQGameManager game = DRADERO.KQGame;
        // The grid's bounds are MaxX 4 and MaxZ 3; (5, 1) and (-2, 0) lie outside and give null
        // rather than throwing.
        Assert.Equal(4, game.MaxX);
        Assert.Equal(3, game.MaxZ);
        Assert.Equal("Tile_2_1", game.GetTile(2, 1).name);
        Assert.Null(game.GetTile(5, 1));
        Assert.Null(game.GetTile(-2, 0));
        Assert.Equal("Player", game.Player.name);
        // The player's tile below, a tile's neighbour and a tile's wall must be the same objects
        // the grid holds.
        Assert.Same(game.Player.TileBelow, game.GetTile(1, 1));
        Assert.Same(game.GetTile(2, 1), game.GetTile(1, 1).NearTiles[2, 1]);
        Assert.Same(game.GetTile(3, 2).Wall, GameObject.Find("Exploration/Wall").GetComponent<Wall>());
        // Loading the level fires Logic.GameSceneLoaded once, with the level name as its only
        // argument.
        Assert.Equal(new object[] { Scenes.LEVEL }, fired.Single().args);
        Assert.True(game.KQOK);
    }

    [Fact]
    public void EscapePausesAndUnpausesTheLevel()
    {
        GameHost.Level();
        var fired = GameHost.Listen("Logic.GamePause");
        GameHost.Press(0.1f, KeyCode.Escape);
        Assert.True(DRADERO.KQGame.IsPaused);
        // Pausing fires Logic.GamePause once with true and shows the pause menu; a second Escape
        // undoes both.
        Assert.Equal(true, fired.Single().args[0]);
        Assert.True(GameHost.Framework("CBF_ForegroundGui/PauseMenu").activeSelf);

        GameHost.Press(0.5f, KeyCode.Escape);
        Assert.False(DRADERO.KQGame.IsPaused);
        Assert.False(GameHost.Framework("CBF_ForegroundGui/PauseMenu").activeSelf);
    }

    [Fact]
    public void ThePlayersDeathEndsInGameOverAndStopsTheControls()
    {
        PlayerEntity player = GameHost.Level();
        player.Die(false);
        GameHost.RunUntil(() => DRADERO.KQGame.IsGameOver, 4f, "game over");
        // One more step lets the GameOver panel show.
        Engine.Step();
        Assert.True(GameHost.Framework("CBF_ForegroundGui/GameOver").activeSelf);

        Vector3 before = player.transform.position;
        // W pressed and a second of frames leave the position unchanged, so the controls are off
        // after game over.
        Engine.Press(KeyCode.W);
        Engine.Run(1f);
        Assert.Equal(before, player.transform.position);
    }

    [Fact]
    public void TheGraphicsToggleFlipsTheFlagAndTheOverlay()
    {
        GameHost.Level();
        GameObject overlay = GameHost.Framework("CBF_ForegroundGui/DisabledGraphic");
        Assert.False(overlay.activeSelf);

        // Gui.DisableGraphic is a toggle: each fire flips IsGraphicDisabled, and the
        // DisabledGraphic overlay follows it after one step.
        DRADERO.Events.Fire("Gui.DisableGraphic", DRADEROEventPriority.Normal);
        Engine.Step();
        Assert.True(DRADERO.KQGame.IsGraphicDisabled);
        Assert.True(overlay.activeSelf);

        DRADERO.Events.Fire("Gui.DisableGraphic", DRADEROEventPriority.Normal);
        Engine.Step();
        Assert.False(DRADERO.KQGame.IsGraphicDisabled);
        Assert.False(overlay.activeSelf);
    }
}
