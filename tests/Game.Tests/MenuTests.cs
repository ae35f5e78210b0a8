/*
 * Drives the main menu, pause menu, credits, game over, fast loading, localized text and
 * end-of-demo scenes with keys and checks which GUI objects under the framework's foreground
 * canvas are active. What was spoken is read from the clip on the UI's localized source, so the
 * asserts come after each press's wait, when the item just selected has been voiced. MainMenu
 * boots a fresh engine and save folder and loads the menu scene; several tests then run 3 s so the
 * menu's fade-in and first voice are over before keys are sent. Shows checks that exactly one of
 * the three lists is open, or none. Because the menu lists are circular, moving up from the first
 * item reaches the last one.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// Reads the clip assigned to the source, whether or not it is still playing.
    /// </summary>
    private static string Voice() { return DRADERO.Audio.GetLocalizedSource("UISource").Source.clip.name; }

    /// <summary>
    /// Paths are relative to the foreground canvas and found even under inactive objects.
    /// </summary>
    private static GameObject Gui(string path) { return GameHost.Framework("CBF_ForegroundGui/" + path); }

    /// <summary>Asserts that of the main menu's three lists only this one is shown.</summary>
    private static void Shows(string list)
    {
        // Shows(null) checks that all three lists are hidden, since no list name equals null.
        foreach (string l in new[] { "MainList", "NewGameList", "LoadGameList" }) Assert.Equal(l == list, Gui("MainMenu/" + l).activeSelf);
    }

    private static void MainMenu()
    {
        GameHost.Boot();
        SceneManager.LoadScene("MainMenu");
        Engine.Step();
    }

    [Fact]
    public void TheMainMenuFadesInVoicesItsItemsOpensItsListsAndPopupsAndQuits()
    {
        MainMenu();
        var group = Gui("MainMenu").GetComponent<CanvasGroup>();
        // The menu starts fully transparent, is voiced by 0.1 s, and is fully visible by 0.6 s.
        Assert.Equal(0f, group.alpha);
        Engine.Run(0.1f);
        Assert.Equal("EFLSMainMenu", Voice());
        Engine.Run(0.5f);
        Assert.Equal(1f, group.alpha);
        // With a fresh save folder, the Continue item is hidden.
        Assert.False(Gui("MainMenu/MainList/Items/continue").activeSelf);
        // Slid in, the list fades its items by their angle from the front again.
        Assert.Equal(0f, Gui("MainMenu/MainList/Items/keyBindings").GetComponent<CanvasGroup>().alpha);
        Engine.Run(1.5f);
        Assert.Equal("NewGame", Voice());

        // Each move waits 0.5 s so the list has turned and voiced the new item; opening a list
        // waits 1.5 s for it to slide in.
        GameHost.Press(0.5f, KeyCode.S);
        Assert.Equal("LoadGame", Voice());
        GameHost.Press(0.5f, KeyCode.W);
        Assert.Equal("NewGame", Voice());
        GameHost.Press(1.5f, KeyCode.Return);
        Assert.Equal("Slot1", Voice());
        Shows("NewGameList");
        GameHost.Press(0.5f, KeyCode.Backspace);
        Assert.Equal("NewGame", Voice());
        Shows("MainList");

        GameHost.Press(0.5f, KeyCode.S);
        GameHost.Press(1.5f, KeyCode.Return);
        Shows("LoadGameList");
        // From the new list's first slot, up wraps to its last item, Back.
        GameHost.Press(0.5f, KeyCode.UpArrow);
        Assert.Equal("Back", Voice());
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.Equal("LoadGame", Voice());
        Shows("MainList");

        // From LoadGame, down reaches Keybindings, whose popup hides all three lists.
        GameHost.Press(0.5f, KeyCode.DownArrow);
        Assert.Equal("Keybindings", Voice());
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.True(Gui("Popups/keyBindingsPopup").activeSelf);
        Shows(null);
        GameHost.Press(0.5f, KeyCode.Backspace);
        Assert.False(Gui("Popups/keyBindingsPopup").activeSelf);
        GameHost.Press(0.5f, KeyCode.S);
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.True(Gui("Popups/howToPlayPopup").activeSelf);
        GameHost.Press(0.5f, KeyCode.Backspace);
        Assert.False(Gui("Popups/howToPlayPopup").activeSelf);
        Shows("MainList");

        GameHost.Press(0.5f, KeyCode.S);
        // From How to play, three steps down reach Quit.
        GameHost.Press(0.5f, KeyCode.S);
        GameHost.Press(0.5f, KeyCode.S);
        Assert.Equal("Quit", Voice());
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.True(Gui("Popups/quitDialog").activeSelf);
        GameHost.Press(0.5f, KeyCode.Backspace);
        Assert.False(Gui("Popups/quitDialog").activeSelf);
        Shows("MainList");
        // With Quit still selected, the first Return opens the dialog again, and the second
        // confirms and asks the engine to quit.
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.False(Engine.QuitRequested);
        GameHost.Press(0f, KeyCode.Return);
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void ThePauseMenuResumesTogglesTheGraphicsAndQuitsToTheMainMenu()
    {
        MainMenu();
        Engine.Run(3f);
        // Return on New game opens the slot list; the level is then loaded directly.
        GameHost.Press(1.5f, KeyCode.Return);
        Assert.False(Gui("MainMenu/MainList").activeSelf);
        SceneManager.LoadScene(Scenes.LEVEL);
        Engine.Step();
        GameHost.Press(0.5f, KeyCode.Escape);
        Assert.True(Gui("PauseMenu").activeSelf);
        Assert.Equal("Resume", Voice());
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.False(DRADERO.KQGame.IsPaused);
        Assert.False(Gui("PauseMenu").activeSelf);

        GameHost.Press(0.5f, KeyCode.Escape);
        GameHost.Press(0.5f, KeyCode.W);
        // From Resume, two steps up wrap round to DisableGraphic.
        GameHost.Press(0.5f, KeyCode.W);
        Assert.Equal("DisableGraphic", Voice());
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.True(Gui("DisabledGraphic").activeSelf);
        Assert.True(DRADERO.KQGame.IsGraphicDisabled);

        // From DisableGraphic, one step down reaches QuitToMainMenu.
        GameHost.Press(0.5f, KeyCode.S);
        Assert.Equal("QuitToMainMenu", Voice());
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.True(Gui("Popups/quitToMainMenuDialog").activeSelf);
        GameHost.Press(0.5f, KeyCode.Backspace);
        Assert.False(Gui("Popups/quitToMainMenuDialog").activeSelf);
        // The first Return only reopens the dialog, so the scene is still the level; the second
        // confirms.
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.Equal(Scenes.LEVEL, SceneManager.GetActiveScene().name);
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.False(Gui("Popups/quitToMainMenuDialog").activeSelf);
        Engine.Run(0.5f);
        // Half a second after returning, the main list is open again.
        Assert.True(Gui("MainMenu/MainList").activeSelf);
    }

    [Fact]
    public void QuittingToTheMainMenuEndsThePause()
    {
        MainMenu();
        Engine.Run(3f);
        // New game, then Slot 1, starts the level; from Resume, W reaches QuitToMainMenu, and two
        // Returns confirm it.
        GameHost.Press(1.5f, KeyCode.Return);
        GameHost.Press(1f, KeyCode.Return);
        GameHost.Press(0.5f, KeyCode.Escape);
        GameHost.Press(0.5f, KeyCode.W);
        GameHost.Press(0.5f, KeyCode.Return);
        GameHost.Press(0.5f, KeyCode.Return);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Engine.Run(2f);

        // Load game (counted back from the list's end, with or without Continue), then the empty Slot 1. A Back soon
        // after the popup, while the list still moves, is no one's; the next one and every key after are the main menu's.
        for (int i = 0; i < 6; i++) GameHost.Press(0.5f, KeyCode.UpArrow);
        Assert.Equal("LoadGame", Voice());
        GameHost.Press(1.5f, KeyCode.Return);
        // Slot 1 is empty, so it opens the empty-slot dialog.
        GameHost.Press(0.1f, KeyCode.Return);
        Assert.True(Gui("Popups/emptySlotDialog").activeSelf);
        GameHost.Press(1f, KeyCode.Backspace);
        Assert.True(Gui("Popups/emptySlotDialog").activeSelf);
        GameHost.Press(0.5f, KeyCode.Backspace);
        Shows("LoadGameList");
        GameHost.Press(0.5f, KeyCode.UpArrow);
        Assert.Equal("Back", Voice());
        GameHost.Press(0.5f, KeyCode.Return);
        Shows("MainList");
        GameHost.Press(0.5f, KeyCode.DownArrow);
        Assert.Equal("Keybindings", Voice());
        GameHost.Press(0.5f, KeyCode.UpArrow);
        GameHost.Press(0.5f, KeyCode.UpArrow);
        // Two steps up from Keybindings reach New game; Return and Slot 1 start a new level.
        GameHost.Press(1.5f, KeyCode.Return);
        GameHost.Press(1f, KeyCode.Return);
        Assert.Equal(Scenes.LEVEL, SceneManager.GetActiveScene().name);

        // Concentrating in the next game brings the 3D sounds back on release.
        for (int i = 0; i < 20; i++) GameHost.Press(0f, KeyCode.LeftShift);
        Engine.Run(0.5f);
        DRADERO.Audio.Mixer.GetFloat("3DVolume", out float volume);
        // The 3D group's volume is back at 0.
        Assert.Equal(0f, volume);
    }

    [Fact]
    public void CreditsRollFromTheMenuAndFromTheLevelThenReturnToTheMenu()
    {
        MainMenu();
        Engine.Run(3f);
        // Five steps down from New game reach Credits.
        for (int i = 0; i < 5; i++) GameHost.Press(0.5f, KeyCode.S);
        Assert.Equal("Credits", Voice());
        // Listening begins before the credits open, so both events are caught.
        var fired = GameHost.Listen("Gui.CreditsOver", "Gui.CreditsDismissed");
        GameHost.Press(0.5f, KeyCode.Return);
        GameObject credits = Gui("Credits");
        Assert.True(credits.activeSelf);
        Shows(null);
        Assert.Equal("CreditsScreen", Voice());
        // Half a second in, the credits are about halfway through their fade-in.
        Assert.Equal(0.5f, credits.GetComponent<CanvasGroup>().alpha, 1);
        Assert.Equal("Credits", DRADERO.Audio.GetAudioSource("BackgroundMusic").clip.name);
        GameHost.RunUntil(() => !credits.activeSelf, 8f, "the credits' end");
        Assert.Equal(new[] { "Gui.CreditsOver", "Gui.CreditsDismissed" }, fired.Select(f => f.name));
        Engine.Step();
        Shows("MainList");
        // Back in the main menu, the list is still on the Credits item.
        Assert.Equal("Credits", Voice());

        PlayerEntity player = GameHost.Level();
        Engine.Run(0.8f);
        GameHost.Press(0.5f, KeyCode.S);
        // In the level, a step back and a strafe left start the credits, which hide the player's
        // parent object.
        GameHost.Press(0.5f, KeyCode.Q);
        credits = Gui("Credits");
        Assert.True(credits.activeSelf);
        Assert.True(DRADERO.KQGame.IsCredits);
        Assert.False(player.transform.parent.gameObject.activeInHierarchy);
        GameHost.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 10f, "the main menu");
        Assert.False(credits.activeSelf);
    }

    [Fact]
    public void SkippedCreditsFadeOutOnceAndStayHidden()
    {
        MainMenu();
        Engine.Run(3f);
        for (int i = 0; i < 5; i++) GameHost.Press(0.5f, KeyCode.S);
        var fired = GameHost.Listen("Gui.CreditsOver", "Gui.CreditsDismissed");
        GameHost.Press(1.5f, KeyCode.Return);
        GameObject credits = Gui("Credits");
        // Half a second after the fade-in, the skip comes as its event.
        DRADERO.Events.Fire("Logic.CreditsSkipped", DRADEROEventPriority.Normal);
        Engine.Run(1f);
        // One second after the skip, the credits are fully faded out.
        Assert.Equal(0f, credits.GetComponent<CanvasGroup>().alpha);
        GameHost.RunUntil(() => !credits.activeSelf, 2f, "the skipped credits' end");
        Engine.Run(3f);
        // Three more seconds pass and each event has still come exactly once.
        Assert.Equal(new[] { "Gui.CreditsOver", "Gui.CreditsDismissed" }, fired.Select(f => f.name));
        Shows("MainList");
    }

    [Fact]
    public void GameOverShowsTheBackgroundThenTheImageUntilItEnds()
    {
        GameHost.Level();
        DRADERO.Events.Fire("Logic.GameOver", DRADEROEventPriority.Normal);
        Engine.Run(0.3f);
        Image background = Gui("GameOver/Background").GetComponent<Image>(), image = Gui("GameOver/GameOverImage").GetComponent<Image>();
        Assert.True(Gui("GameOver").activeSelf);
        // 0.3 s in, the background is partly faded in and the image not at all; 0.9 s in, the
        // background is full and the image partly shown; 1.6 s in, the image is full.
        Assert.InRange(background.color.a, 0.1f, 0.9f);
        Assert.Equal(0f, image.color.a);
        Engine.Run(0.6f);
        Assert.Equal(1f, background.color.a, 1);
        Assert.InRange(image.color.a, 0.1f, 0.9f);
        Engine.Run(0.7f);
        Assert.Equal(1f, image.color.a, 1);

        // A key after the image is shown hides the game-over screen.
        GameHost.Press(0.1f, KeyCode.Space);
        Assert.False(Gui("GameOver").activeSelf);
    }

    [Fact]
    public void FastLoadingVoicesAndShowsTheNoticeUntilTheSceneLoads()
    {
        SaveLoadTests.NewGame(0);
        SaveLoadTests.WalkToSavePoint(true);
        GameHost.Press(1f, KeyCode.Escape);
        // In the pause menu, S then Return moves to the item that reloads the save.
        GameHost.Press(1f, KeyCode.S);
        GameHost.Press(1f, KeyCode.Return);
        // Seen as the notice comes up: the state may load and hide it again within the same frame.
        string seen = null;
        // The handler reads the voice and the notice at the moment the event runs, before the load
        // can hide the notice again.
        DRADERO.Events.Register("Logic.FastLoading", args => seen = Voice() + " " + Gui("FastLoading").activeSelf);
        GameHost.Press(0f, KeyCode.Return);
        Assert.Equal("Loading True", seen);
        // Until is a SaveLoadTests helper; here it waits until the game is no longer loading.
        SaveLoadTests.Until(() => !DRADERO.KQGame.IsLoading);
        Assert.False(Gui("FastLoading").activeSelf);
    }

    [Fact]
    public void TextsFillTheirParametersAndFollowTheLanguage()
    {
        MainMenu();
        Engine.Step();
        var text = Gui("MainMenu/MainList/Items/quit").GetComponent<LocalizedText>();
        // Set to UpperRight first, so the check below shows SetTextById resetting the alignment to
        // UpperLeft.
        text.TextComponent.alignment = TextAnchor.UpperRight;
        // The parameter 2 is placed into the loadingSlot text.
        text.SetTextById("loadingSlot", 2);
        Assert.Equal("Loading slot 2...", text.TextComponent.text);
        Assert.Equal(TextAnchor.UpperLeft, text.TextComponent.alignment);
        // Hidden and shown again, as behind a popup, the text keeps its value; so does a fresh copy given one before its Start.
        Gui("MainMenu/MainList").SetActive(false);
        Gui("MainMenu/MainList").SetActive(true);
        Assert.Equal("Loading slot 2...", text.TextComponent.text);
        var copy = UnityEngine.Object.Instantiate(text.gameObject).GetComponent<LocalizedText>();
        // The copy is given its text before its first frame has run.
        copy.SetTextById("loadingSlot", 3);
        Engine.Step();
        Assert.Equal("Loading slot 3...", copy.TextComponent.text);
        Text newGame = Gui("MainMenu/MainList/Items/newGame").GetComponent<Text>();
        Assert.Equal("New game", newGame.text);

        DRADERO.Localization.TextLanguage = SystemLanguage.Italian;
        // Switching the text language rewrites texts already shown, including the one filled with
        // a parameter.
        Assert.Equal("Caricamento dello slot 2...", text.TextComponent.text);
        Assert.Equal("Nuova partita", newGame.text);
        Gui("Popups").GetComponent<PopupBehaviour>().ShowQuitDialog(true);
        Engine.Step();
        Assert.StartsWith("Uscire dal gioco?", Gui("Popups/quitDialog").GetComponent<Text>().text);
        // The speech language is set apart from the text language and picks the Italian clip.
        DRADERO.Localization.SpeechLanguage = SystemLanguage.Italian;
        Assert.Same(Resources.Load<AudioClip>("Audio/Speech/Localized/Italian/EFLSMainMenu"), DRADERO.Audio.GetLocalizedSource("UISource").Source.clip);

        DRADERO.Localization.TextLanguage = SystemLanguage.German;
        // German is refused: the text language stays English and the texts go back to English.
        Assert.Equal(SystemLanguage.English, DRADERO.Localization.TextLanguage);
        Assert.Equal("New game", newGame.text);
    }

    [Fact]
    public void AMachineLanguageWithNoSpeechSpeaksTheMenuInEnglish()
    {
        GameHost.Boot(language: SystemLanguage.French);
        SceneManager.LoadScene("MainMenu");
        Engine.Step();
        Engine.Run(0.6f);
        // With French as the machine's language, the menu still speaks the English clip and fades
        // in as usual.
        Assert.Same(Resources.Load<AudioClip>("Audio/Speech/Localized/English/EFLSMainMenu"), DRADERO.Audio.GetLocalizedSource("UISource").Source.clip);
        Assert.Equal(1f, Gui("MainMenu").GetComponent<CanvasGroup>().alpha);
    }

    [Fact]
    public void TheEndOfTheDemoFadesToWhiteAndAnyKeyQuits()
    {
        GameHost.Boot();
        SceneManager.LoadScene("EndDemo");
        Engine.Step();
        Engine.Step();
        Image screen = GameObject.Find("EndDemo/Screen").GetComponent<Image>();
        // The screen starts near black, is about halfway at 0.5 s, and is fully white at 1.1 s.
        Assert.True(screen.color.r < 0.1f);
        Engine.Run(0.5f);
        Assert.InRange(screen.color.r, 0.3f, 0.7f);
        Engine.Run(0.6f);
        Assert.Equal(Color.white, screen.color);
        Assert.False(Engine.QuitRequested);
        // K is just any key; no quit is asked before it.
        GameHost.Press(0f, KeyCode.K);
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void KeysWaitForTheMovingListAndSilenceThePendingFirstItemButEndTheFadeIn()
    {
        MainMenu();
        Engine.Run(0.2f);
        // The first S comes 0.2 s in, during the fade-in; the second comes two frames later.
        GameHost.Press(0f, KeyCode.S);
        Engine.Step();
        GameHost.Press(3f, KeyCode.S);
        // Only one of the two presses moved the list, so it ends on slot 1, and the fade-in is
        // complete.
        Assert.Equal(1, Gui("MainMenu/MainList").GetComponent<CircularList>().SelectedSlot);
        Assert.Equal("LoadGame", Voice());
        Assert.Equal(1f, Gui("MainMenu").GetComponent<CanvasGroup>().alpha);
    }

    [Fact]
    public void TheListsShowTheirSelectedItemInFront()
    {
        MainMenu();
        Engine.Run(3f);
        // The list is moved off its first item before the scene is loaded again.
        GameHost.Press(0.5f, KeyCode.S);
        // Back in the main menu, as after a game, the list is on its first item again.
        SceneManager.LoadScene("MainMenu");
        Engine.Step();
        Engine.Run(3f);
        Assert.Equal(0, Gui("MainMenu/MainList").GetComponent<CircularList>().SelectedSlot);
        // A scale of 1 marks the item shown in front.
        Assert.Equal(1f, Gui("MainMenu/MainList/Items/newGame").transform.localScale.x, 3);
        // The new game list, on Slot 2 in its scene, opens on Slot 1.
        GameHost.Press(1.5f, KeyCode.Return);
        Assert.Equal(0, Gui("MainMenu/NewGameList").GetComponent<CircularList>().SelectedSlot);
        Assert.Equal(1f, Gui("MainMenu/NewGameList/Items/slot1").transform.localScale.x, 3);
    }
}
