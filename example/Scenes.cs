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
        SaveSlots(root);
        root.GetComponent<InputManager>().Set("maxTouches", 2);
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
        BuildSaveContent(exploration.transform);
        BuildExplorationProps(exploration.transform);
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

    // ---- Saving and loading ----

    public const string OPEN_CRATE = "Prefabs/OpenCrate";

    /// <summary>What a new game starts and where the slots' dialogs are.</summary>
    private static void SaveSlots(GameObject root)
    {
        root.GetComponent<KQGameManager>().Set("firstLevel", LEVEL)
            .Set("popupBehaviour", root.GetComponentInChildren<PopupBehaviour>(true));
    }

    /// <summary>
    /// The level's saved objects: a key on (1, 0) that the player picks up, a walkable crate on (3, 0),
    /// and on tile (2, 1) events that make the crate unwalkable, swap it for an open crate made at
    /// run time (with the key), change the music, and half a second later save (each time).
    /// </summary>
    private static void BuildSaveContent(Transform exploration)
    {
        exploration.Find("Player").GetComponent<PlayerEntity>().StateId = new Id128(5, 0, 0, 1);
        SmallObject key = Obj("Key", exploration, typeof(SmallObject)).At(1, 0, 0).GetComponent<SmallObject>()
            .Set("collectMode", CollectMode.CollectableByPlayer).Set("removeOnPickup", true);
        key.StateId = new Id128(5, 0, 0, 2);
        LargeObject crate = Crate("Crate", exploration).At(3, 0, 0).GetComponent<LargeObject>();
        crate.StateId = new Id128(5, 0, 0, 3);
        Engine.RegisterPrefab(OPEN_CRATE, () => Crate("OpenCrate", null).GetComponent<LargeObject>().Set("prefabPath", OPEN_CRATE).gameObject);

        GameObject tile = exploration.Find("Tiles/Tile_2_1").gameObject;
        SaveEvent<ChangeWalkability>(tile, 4).Set("obstacle", crate.gameObject).Set("setWalkable", false);
        SaveEvent<ChangeObject>(tile, 5).Set("requiredInventoryObject", "Key").Set("targetObject", crate.gameObject)
            .Set("newObject", Resources.Load<GameObject>(OPEN_CRATE));
        SaveEvent<ChangeBackgroundMusic>(tile, 6).Set("clip", Clip("Audio/Music/Cutscene")).Set("audioClipId", "BackgroundMusic");
        SaveEvent<SaveGameState>(tile, 7).Set("isReusable", true).Set("delay", 0.5f);
    }

    private static GameObject Crate(string name, Transform parent)
    {
        GameObject crate = Obj(name, parent, typeof(LargeObject));
        crate.GetComponent<LargeObject>().Set("isWalkable", true);
        Obj("Sprite", crate.transform, typeof(SpriteRenderer));
        return crate;
    }

    private static T SaveEvent<T>(GameObject go, int id) where T : KQEvent
    {
        T ev = go.AddComponent<T>().Set("callbackModes", KQEvent.KQEventCallbackModes.OnEntityEnters).Set("isPlayerOnly", true);
        ev.StateId = new Id128(5, 0, 0, id);
        return ev;
    }

    // ---- Level00: what the player walks on, bumps into, picks up and hears ----

    /// <summary>
    /// The player's pace and sounds (and its touch controls), footsteps on every tile, the wall's
    /// hit sound, a chest (0, 1) that blocks and opens once the coin is gone, a rug (2, 1) with its
    /// own steps, a coin (1, 2) to pick up, a stone (0, 2) that can't be and a villager (2, 2).
    /// </summary>
    private static void BuildExplorationProps(Transform exploration)
    {
        Transform player = exploration.Find("Player");
        player.GetComponent<PlayerEntity>().Set("walkSpeed", 4f).Set("rotationSpeed", 360f).Set("maxSpeechInQueue", 3)
            .Set("inspirationSound", Clip("Audio/Sfx/Inspiration")).Set("expirationSound", Clip("Audio/Sfx/Expiration"))
            .Set("concentrationCoolDown", 1f).Set("compassCoolDown", 1f);
        player.gameObject.AddComponent<MobilePlayerController>()
            .Set("upStartAngle", -45f).Set("upEndAngle", 45f).Set("downStartAngle", 135f).Set("downEndAngle", -135f)
            .Set("leftStartAngle", -135f).Set("leftEndAngle", -45f).Set("rightStartAngle", 45f).Set("rightEndAngle", 135f)
            .Set("movementDeadZone", 0.5f).Set("attackDeadZone", 0.5f).Set("compassTapRange", 0.3f).Set("interactionTapRange", 0.3f)
            .Set("parryTapRange", 0.3f).Set("concentrationTimeRange", 0.5f).Set("parryTimeRange", 0.5f);
        foreach (Tile tile in exploration.Find("Tiles").GetComponentsInChildren<Tile>())
        {
            tile.Set("rotoWalkSounds", Steps("Audio/Sfx/Footstep"));
        }
        exploration.Find("Wall").GetComponent<Wall>().Set("hitSound", Clip("Audio/Sfx/WallHit"));

        NPCEntity villager = Obj("Villager", exploration, typeof(AudioSource)).At(2, 0, 2).AddComponent<NPCEntity>()
            .Set("maxSpeechInQueue", 3).Set("senseSoundIds", new[] { "Sense_Villager" });

        GameObject coin = Obj("Coin", exploration, typeof(AudioSource)).At(1, 0, 2);
        coin.AddComponent<SmallObject>().Set("collectMode", CollectMode.CollectableByPlayer).Set("removeOnPickup", true)
            .Set("pickUpSound", Clip("Audio/Sfx/PickUp"));
        Speech(coin, "Coin_PickedUp", KQEvent.KQEventCallbackModes.OnEntityPicksUp);
        Obj("Stone", exploration).At(0, 0, 2).AddComponent<SmallObject>().Set("senseSoundIds", new[] { "Sense_Stone" });

        GameObject chest = Obj("Chest", exploration, typeof(AudioSource)).At(0, 0, 1);
        chest.AddComponent<LargeObject>().Set("hitSound", Clip("Audio/Sfx/ChestHit"));
        GameObject hotSpot = Obj("HotSpot", chest.transform, typeof(ParticleSystem), typeof(AudioSource), typeof(SpatialAudioSource));
        hotSpot.GetComponent<AudioSource>().clip = Clip("Audio/Sfx/ChestHum");
        hotSpot.AddComponent<HotSpotBehaviour>().Set("src", hotSpot.GetComponent<AudioSource>())
            .Set("spatialSrc", hotSpot.GetComponent<SpatialAudioSource>()).Set("particles", hotSpot.GetComponent<ParticleSystem>());
        var opens = Speech(chest, "Chest_Opens", 0).Set("isReusable", true);
        var locked = Speech(chest, "Chest_Locked", 0).Set("isReusable", true);
        chest.AddComponent<CheckObjectState>().Set("checkedObject", coin).Set("callbackModes", KQEvent.KQEventCallbackModes.OnEntityInteracts)
            .Set("isReusable", true).Set("successChainedEvents", new KQEvent[] { opens }).Set("failureChainedEvents", new KQEvent[] { locked });

        GameObject rug = Obj("Rug", exploration).At(2, 0, 1);
        rug.AddComponent<LargeObject>().Set("isWalkable", true).Set("rotoWalkSounds", Steps("Audio/Sfx/RugStep"));
        Obj("Sprite", rug.transform, typeof(SpriteRenderer));
        Speech(rug, "Rug_Enters", KQEvent.KQEventCallbackModes.OnEntityEnters).Set("isReusable", true).Set("coolDown", 5f)
            .Set("isPlayerOnly", true).Set("triggerEntities", new Entity[] { villager });
        Speech(rug, "Rug_Guarded", KQEvent.KQEventCallbackModes.OnEntityEnters).Set("triggerEntities", new Entity[] { villager });
        Speech(rug, "Rug_Leaves", KQEvent.KQEventCallbackModes.OnEntityLeaves).Set("delay", 1f);

        Speech(exploration.Find("Tiles/Tile_1_1").gameObject, "Start_Left", KQEvent.KQEventCallbackModes.OnEntityLeaves);
        Speech(exploration.Find("Tiles/Tile_3_1").gameObject, "Corner_Seen", KQEvent.KQEventCallbackModes.OnEntitySameAxesVisible)
            .Set("axisMaxTileDistance", 1);
        Speech(exploration.Find("Wall").gameObject, "Wall_Near", KQEvent.KQEventCallbackModes.OnEntityOnNearTiles)
            .Set("requiredPreviousEvents", new KQEvent[] { coin.GetComponent<LocalizedSpeak>() });
    }

    private static WalkSound[] Steps(string clip)
    {
        return new[] { new WalkSound(EntityWalkType.Normal, new[] { Clip(clip) }) };
    }

    /// <summary>An event that makes whoever triggers it say the line.</summary>
    private static LocalizedSpeak Speech(GameObject owner, string speechId, KQEvent.KQEventCallbackModes modes)
    {
        return owner.AddComponent<LocalizedSpeak>().Set("speechIds", new[] { speechId }).Set("callbackModes", modes);
    }
}
