using System;
using Gartelin.BullRoarer.Runtime;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static SceneKit;

/// <summary>
/// The scenes the game loads, as their scene files would hold them: "Splash" (build index 0, with the
/// framework root and its persistent GUI), "MainMenu" and the small level "Level00".
/// </summary>
public static class Scenes
{
    public const string LEVEL = "Level00";

    public static readonly string[] MIXER_GROUPS =
    {
        "Master/2D/Music", "Master/2D/Sfx", "Master/2D/Speech", "Master/3D/Music", "Master/3D/Sfx/Concentration",
        "Master/3D/Speech", "Master/3D/Environment", "Master/Bypass"
    };

    public static readonly string[] MIXER_VOLUMES =
    {
        "MasterVolume", "2DVolume", "3DVolume", "2DSpeechVolume", "3DSpeechVolume", "2DSfxVolume", "3DSfxVolume",
        "2DMusicVolume", "3DMusicVolume", "ConcentrationVolume", "EnvironmentVolume", "BypassVolume"
    };

    public static void Register()
    {
        Engine.RegisterScene("Splash", BuildSplash);
        Engine.RegisterScene("MainMenu", BuildMainMenu);
        Engine.RegisterScene(LEVEL, BuildLevel);
        Engine.RegisterScene("EndDemo", BuildEndDemo);
    }

    // ---- Splash: the framework root, its persistent GUI and the intro ----

    private static void BuildSplash()
    {
        BuildFramework();

        GameObject canvas = Ui("Splash", null, typeof(Canvas), typeof(CanvasScaler));
        // The message's texts come first, so they are set up before the intro's Start uses them.
        GameObject message = Ui("Message", canvas.transform, typeof(CanvasGroup));
        Image headphones = Ui("Headphones", message.transform, typeof(Image)).GetComponent<Image>();
        LocalizedText headphonesText = Ui("HeadphonesText", message.transform, typeof(LocalizedText)).GetComponent<LocalizedText>();
        LocalizedText adviceText = Ui("DisableGraphicsAdvice", message.transform, typeof(LocalizedText)).GetComponent<LocalizedText>()
            .Set("textId", "disableGraphicsAdvice");
        GameObject intro = Ui("Intro", canvas.transform, typeof(AudioSource));
        var animator = intro.AddComponent<IntroAnimator>();
        animator.fadeInDelay = 0.2f;
        animator.fadeInTime = 0.5f;
        animator.leafRotationDelay = 0.1f;
        animator.leafRotationTime = 0.5f;
        animator.leafPauseTime = 0.1f;
        animator.cloverAnimationTime = 0.5f;
        animator.cloverFlashDelay = 0.1f;
        animator.cloverToWhiteTime = 0.2f;
        animator.cloverToGreenTime = 0.2f;
        animator.bitBlinkDelay = 0.1f;
        animator.bitBlinkFactor = 2f;
        animator.fadeOutDelay = 0.2f;
        animator.fadeOutTime = 0.5f;
        animator.cloverGreen = new Color(0.2f, 0.7f, 0.3f, 1f);
        animator.cloverGray = new Color(0.5f, 0.5f, 0.5f, 1f);
        animator.leaf1 = Ui("Leaf1", intro.transform, typeof(Image)).GetComponent<Image>();
        animator.leaf2 = Ui("Leaf2", intro.transform, typeof(Image)).GetComponent<Image>();
        animator.leaf3 = Ui("Leaf3", intro.transform, typeof(Image)).GetComponent<Image>();
        animator.clover = Ui("Clover", intro.transform, typeof(Image)).GetComponent<Image>();
        animator.bit = Ui("Bit", intro.transform, typeof(Image)).GetComponent<Image>();
        animator.canvasGroup = message.GetComponent<CanvasGroup>();
        animator.headphones = headphones;
        animator.headphonesText = headphonesText;
        animator.disableGraphicsAdviceText = adviceText;
        animator.demoCanvasGroup = Ui("Demo", canvas.transform, typeof(CanvasGroup)).GetComponent<CanvasGroup>();
    }

    private static void BuildFramework()
    {
        GameObject root = Obj("GartelinFramework", null, typeof(DRADERO), typeof(EventsManager), typeof(ResourcesManager),
            typeof(UtilityManager), typeof(InputManager), typeof(PhysicsManager), typeof(LocalizationManager));

        var mixer = new AudioMixer("Mixer", MIXER_GROUPS);
        foreach (string volume in MIXER_VOLUMES) mixer.SetFloat(volume, 0f);
        root.AddComponent<AudioManager>().Set("mixer", mixer);
        root.AddComponent<GameStateManager>();
        root.AddComponent<GuiManager>().Set("mainUiRootName", "CBF_ForegroundGui");

        GameObject gui = BuildPersistentGui(root.transform);
        root.AddComponent<KQGameManager>().Set("guiContainer", gui);
        root.AddComponent<KQTestManager>();

        var audio = root.AddComponent<KQAudioManager>();
        var music = new AudioClip[19];
        for (int i = 0; i < music.Length; i++) music[i] = Clip("Audio/Music/Level");
        music[18] = Clip("Audio/Music/MainMenu");
        audio.Set("backgroundMusic", music)
            .Set("combatMusic", Clip("Audio/Music/Combat"))
            .Set("cutsceneMusic", Clip("Audio/Music/Cutscene"))
            .Set("pauseMusic", Clip("Audio/Music/Pause"))
            .Set("gameOverMusic", Clip("Audio/Music/GameOver"))
            .Set("creditsMusic", Clip("Audio/Music/Credits"));
        foreach (string sfx in new[] { "startDialogueClip", "pauseMenuClip", "menuSelectClip", "menuUnSelectClip", "menuMovedClip", "combatStartedClip" })
        {
            audio.Set(sfx, Clip("Audio/Sfx/" + char.ToUpperInvariant(sfx[0]) + sfx.Substring(1)));
        }

        root.AddComponent<KQCinematicsManager>();
        root.AddComponent<KQCombatManager>()
            .Set("playerSpawnTileName", "PlayerSpawn")
            .Set("enemySpawnTileNames", new[] { "EnemySpawn0", "EnemySpawn1", "EnemySpawn2" });

        BuildCinematicsGui(root.transform);
        Obj("EventSystem", root.transform, typeof(EventSystem), typeof(StandaloneInputModule));
    }

    private static GameObject BuildPersistentGui(Transform root)
    {
        GameObject gui = Ui("CBF_ForegroundGui", root, typeof(Canvas), typeof(CanvasScaler), typeof(GUIBehaviour));
        gui.AddComponent<AudioListener>().enabled = false;

        Ui("CompanionsManager", gui.transform, typeof(CompanionsManagerBehaviour));
        GameObject subtitles = Ui("SubtitlesManager", gui.transform, typeof(CanvasGroup));
        Ui("Subtitles", subtitles.transform, typeof(Text));

        GameObject gameOver = Ui("GameOver", gui.transform);
        gameOver.AddComponent<GameOverBehaviour>()
            .Set("bgImg", Ui("Background", gameOver.transform, typeof(Image)).GetComponent<Image>())
            .Set("gameOverImg", Ui("GameOverImage", gameOver.transform, typeof(Image)).GetComponent<Image>());

        GameObject loading = Ui("FastLoading", gui.transform, typeof(FastLoadingBehaviour));
        Ui("LoadingText", loading.transform, typeof(LocalizedText)).GetComponent<LocalizedText>().Set("textId", "loading");
        GameObject disabledGraphic = Ui("DisabledGraphic", gui.transform, typeof(Image), typeof(DisabledGraphicBehaviour));
        disabledGraphic.GetComponent<Image>().color = Color.black;

        GameObject credits = Ui("Credits", gui.transform, typeof(CanvasGroup), typeof(CreditsBehaviour));
        credits.GetComponent<CanvasGroup>().alpha = 0f;
        Ui("CreditsRoll", credits.transform, typeof(Animator), typeof(LocalizedText)).GetComponent<LocalizedText>().Set("textId", "credits");

        PopupBehaviour popups = BuildPopups(gui.transform);
        BuildMainMenuGui(gui.transform, popups);
        BuildPauseMenuGui(gui.transform, popups);
        return gui;
    }

    private static PopupBehaviour BuildPopups(Transform gui)
    {
        var popups = Ui("Popups", gui, typeof(PopupBehaviour)).GetComponent<PopupBehaviour>();
        foreach (var (field, textId) in new[] { ("keyBindingsPopup", "keyBindingsPC"), ("howToPlayPopup", "howToPlay"), ("quitDialog", "quitDialog"),
            ("overwriteDialog", "overwriteDialog"), ("emptySlotDialog", "emptySlotDialog"), ("quitToMainMenuDialog", "quitToMainMenuDialog") })
        {
            GameObject popup = Ui(field, popups.transform, typeof(LocalizedText)).Inactive();
            popup.GetComponent<LocalizedText>().Set("textId", textId);
            popups.Set(field, popup);
        }
        return popups;
    }

    /// <summary>A CircularList whose items carry these text ids.</summary>
    private static CircularList List(string name, Transform parent, params string[] itemTextIds)
    {
        GameObject go = Ui(name, parent);
        ((RectTransform)go.transform).sizeDelta = new Vector2(600f, 400f);
        GameObject pivot = Ui("Items", go.transform);
        foreach (string textId in itemTextIds)
        {
            Ui(textId, pivot.transform, typeof(CanvasGroup), typeof(LocalizedText)).GetComponent<LocalizedText>().Set("textId", textId);
        }
        return go.AddComponent<CircularList>().Set("rotationTime", 0.25f).Set("inOutExitTime", 0.25f);
    }

    private static void BuildMainMenuGui(Transform gui, PopupBehaviour popups)
    {
        GameObject menu = Ui("MainMenu", gui, typeof(CanvasGroup));
        CircularList main = List("MainList", menu.transform, "continue", "newGame", "loadGame", "keyBindings", "howToPlayMenu", "graphics", "credits", "quit");
        CircularList newGame = List("NewGameList", menu.transform, "slot1", "slot2", "slot3", "back");
        CircularList loadGame = List("LoadGameList", menu.transform, "slot1", "slot2", "slot3", "back");
        newGame.gameObject.SetActive(false);
        loadGame.gameObject.SetActive(false);

        var behaviour = menu.AddComponent<MainMenuBehaviour>()
            .Set("mainCL", main).Set("newGameCL", newGame).Set("loadGameCL", loadGame)
            .Set("popupBehaviour", popups).Set("menuCanvasGroup", menu.GetComponent<CanvasGroup>());
        Wire<CircularList, GameObject, int>(main, "onSelect", behaviour.MainMenuSelect);
        Wire<CircularList, GameObject, int>(main, "onMoveForward", behaviour.MainMenuMove);
        Wire<CircularList, GameObject, int>(main, "onMoveBackward", behaviour.MainMenuMove);
        Wire<CircularList, GameObject, int>(newGame, "onSelect", behaviour.NewGameSelect);
        Wire<CircularList, GameObject, int>(newGame, "onMoveForward", behaviour.NewGameMove);
        Wire<CircularList, GameObject, int>(newGame, "onMoveBackward", behaviour.NewGameMove);
        Wire<CircularList, GameObject, int>(loadGame, "onSelect", behaviour.LoadGameSelect);
        Wire<CircularList, GameObject, int>(loadGame, "onMoveForward", behaviour.LoadGameMove);
        Wire<CircularList, GameObject, int>(loadGame, "onMoveBackward", behaviour.LoadGameMove);
    }

    private static void BuildPauseMenuGui(Transform gui, PopupBehaviour popups)
    {
        GameObject menu = Ui("PauseMenu", gui, typeof(CanvasGroup));
        CircularList main = List("MainList", menu.transform, "resume", "loadGame", "keyBindings", "howToPlayMenu", "graphics", "quitToMainMenu");
        CircularList loadGame = List("LoadGameList", menu.transform, "slot1", "slot2", "slot3", "back");
        loadGame.gameObject.SetActive(false);

        var behaviour = menu.AddComponent<PauseMenuBehaviour>()
            .Set("mainCL", main).Set("loadGameCL", loadGame).Set("popupBehaviour", popups);
        Wire<CircularList, GameObject, int>(main, "onSelect", behaviour.PauseMenuSelect);
        Wire<CircularList, GameObject, int>(main, "onMoveForward", behaviour.MainMenuMove);
        Wire<CircularList, GameObject, int>(main, "onMoveBackward", behaviour.MainMenuMove);
        Wire<CircularList, GameObject, int>(loadGame, "onSelect", behaviour.LoadGameSelect);
        Wire<CircularList, GameObject, int>(loadGame, "onMoveForward", behaviour.LoadGameMove);
        Wire<CircularList, GameObject, int>(loadGame, "onMoveBackward", behaviour.LoadGameMove);
    }

    private static void BuildCinematicsGui(Transform root)
    {
        GameObject cinematics = Ui("Cinematics", root, typeof(Canvas), typeof(CanvasGroup), typeof(CanvasScaler));
        cinematics.GetComponent<CanvasGroup>().alpha = 0f;
        GameObject frame = Ui("Frame", cinematics.transform, typeof(AspectRatioFitter));
        frame.GetComponent<AspectRatioFitter>().aspectRatio = 16f / 9f;
        Ui("CutscenesBackground", frame.transform, typeof(Image));
        Ui("FirstVignette", frame.transform, typeof(Image));
        Ui("SecondVignette", frame.transform, typeof(Image));
        Ui("ThirdVignette", frame.transform, typeof(Image));
        cinematics.SetActive(false);
    }

    // ---- MainMenu: the menu itself is part of the persistent GUI ----

    private static void BuildMainMenu()
    {
        Obj("MenuCamera", null, typeof(Camera), typeof(AudioListener));
    }

    // ---- Level00 ----

    /// <summary>
    /// A 4x3 room of tiles at integer positions; a wall stands on tile (3, 2); the player starts on
    /// (1, 1) facing +z.
    /// </summary>
    private static void BuildLevel()
    {
        GameObject exploration = Obj(KQGameManager.EXPLORATION_CONTAINER, null);
        Obj(KQGameManager.EXPLORATION_MISC_CONTAINER, exploration.transform);
        GameObject tiles = Obj("Tiles", exploration.transform);
        for (int x = 0; x < 4; x++)
        {
            for (int z = 0; z < 3; z++)
            {
                Obj("Tile_" + x + "_" + z, tiles.transform, typeof(Tile)).At(x, 0, z);
            }
        }
        Obj("Wall", exploration.transform, typeof(Wall)).At(3, 0, 2);
        BuildPlayer(exploration.transform).At(1, 0, 1);
        BuildCreditsTile(tiles.transform);
    }

    /// <summary>The combat glow every entity that can be hurt carries.</summary>
    public static void Glow(Transform entity)
    {
        Obj("OuterGlow", entity, typeof(SpriteRenderer), typeof(CombatEntityGlowBehaviour)).GetComponent<CombatEntityGlowBehaviour>()
            .Set("defaultColor", new Color32(255, 255, 255, 0)).Set("chargeColor", new Color32(255, 200, 0, 255))
            .Set("damagedColor", new Color32(255, 0, 0, 255)).Set("unbalancedColor", new Color32(0, 0, 255, 255))
            .Set("parryColor", new Color32(0, 255, 0, 255)).Set("enhancedParryColor", new Color32(0, 255, 255, 255))
            .Set("counterMoveColor", new Color32(255, 0, 255, 255)).Set("deathColor", new Color32(0, 0, 0, 255));
    }

    public static GameObject BuildPlayer(Transform parent)
    {
        GameObject player = Obj("Player", parent, typeof(AudioSource));
        Obj("Feet", player.transform, typeof(AudioSource));
        Obj("FrontHands", player.transform, typeof(AudioSource));
        Obj("LeftHand", player.transform, typeof(AudioSource));
        Obj("RightHand", player.transform, typeof(AudioSource));
        Obj("SpriteQuad", player.transform, typeof(SpriteRenderer));
        Glow(player.transform);
        GameObject camera = Obj("Camera", player.transform, typeof(Camera), typeof(AudioListener)).At(0, 10, 0);
        camera.tag = "MainCamera";
        var entity = player.AddComponent<PlayerEntity>();
        camera.AddComponent<UnityStandardAssets.ImageEffects.LightCone>();
        camera.AddComponent<LightOnMove>().Set("player", entity).Set("stationarySize", 0.3f).Set("movingSize", 0.5f)
            .Set("lightUpTime", 0.3f).Set("lightDownTime", 0.3f);
        player.AddComponent<PCPlayerController>();
        return player;
    }

    /// <summary>Stepping on the tile (0, 1), left of the start, ends the level with the credits.</summary>
    private static void BuildCreditsTile(Transform tiles)
    {
        tiles.Find("Tile_0_1").gameObject.AddComponent<StartCredits>()
            .Set("callbackModes", KQEvent.KQEventCallbackModes.OnEntityEnters).Set("isPlayerOnly", true);
    }

    /// <summary>"EndDemo": the end-of-demo screen, fading to white until a key quits.</summary>
    private static void BuildEndDemo()
    {
        GameObject canvas = Ui("EndDemo", null, typeof(Canvas), typeof(CanvasScaler));
        Ui("Screen", canvas.transform, typeof(Image), typeof(EndDemoLerper));
    }
}
