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
        RegisterEventRooms();
        Engine.RegisterScene("StoryRoom", () => BuildStoryteller(Room(4, 3, 1, 1)));
        Engine.RegisterScene("Level01", () => BuildCombat(Room(3, 3, 1, 1)));
        RegisterSpells();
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
        SaveSlots(root);
        root.GetComponent<InputManager>().Set("maxTouches", 2);
        BuildCombatTutorial(root);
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
        BuildSubtitlesGui(subtitles);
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
        // The new game list starts on Slot 2 in the scene; the menu opens it on Slot 1.
        CircularList newGame = List("NewGameList", menu.transform, "slot1", "slot2", "slot3", "back").Set("startingIndex", 1);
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
    }

    // ---- MainMenu: the menu itself is part of the persistent GUI ----

    private static void BuildMainMenu()
    {
        Obj("MenuCamera", null, typeof(Camera), typeof(AudioListener));
    }

    // ---- Level00 ----

    /// <summary>
    /// A 4x3 room of tiles at integer positions, walled all round; a wall stands on tile (3, 2); the
    /// player starts on (1, 1) facing +z.
    /// </summary>
    private static void BuildLevel()
    {
        Transform exploration = Room(4, 3, 1, 1);
        Obj("Wall", exploration, typeof(Wall)).At(3, 0, 2);
        BuildSaveContent(exploration);
        BuildExplorationProps(exploration);
        BuildAcoustics(exploration);
        BuildEffectsLevel();
        BuildCreditsTile(exploration.Find("Tiles"));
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
        var entity = player.AddComponent<PlayerEntity>().Set("walkSpeed", 4f).Set("rotationSpeed", 360f).Set("maxSpeechInQueue", 3)
            .Set("inspirationSound", Clip("Audio/Sfx/Inspiration")).Set("expirationSound", Clip("Audio/Sfx/Expiration"));
        camera.AddComponent<UnityStandardAssets.ImageEffects.LightCone>();
        camera.AddComponent<LightOnMove>().Set("player", entity).Set("stationarySize", 0.3f).Set("movingSize", 0.5f)
            .Set("lightUpTime", 0.3f).Set("lightDownTime", 0.3f);
        player.AddComponent<PCPlayerController>();
        player.AddComponent<MobilePlayerController>()
            .Set("upStartAngle", -45f).Set("upEndAngle", 45f).Set("downStartAngle", 135f).Set("downEndAngle", -135f)
            .Set("leftStartAngle", -135f).Set("leftEndAngle", -45f).Set("rightStartAngle", 45f).Set("rightEndAngle", 135f)
            .Set("movementDeadZone", 0.5f).Set("attackDeadZone", 0.5f).Set("compassTapRange", 0.3f).Set("interactionTapRange", 0.3f)
            .Set("parryTapRange", 0.3f).Set("interactionTimeRange", 0.3f).Set("concentrationTimeRange", 0.5f).Set("parryTimeRange", 0.5f);
        BuildCameraEffects(camera);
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
    /// run time (with the key, on any visit until it has opened), change the music, and half a second later save (each time).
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
        var opens = SaveEvent<ChangeObject>(tile, 5).Set("requiredInventoryObject", "Key").Set("targetObject", crate.gameObject)
            .Set("newObject", Resources.Load<GameObject>(OPEN_CRATE)).Set("isReusable", true).Set("autoNotifyEnd", false);
        // The swap reports its own outcome; once the crate has opened, a chained event switches it off.
        var opened = tile.AddComponent<ChangeBehaviourState>().SetArray("objectsState", new object[] { opens, false });
        opened.StateId = new Id128(5, 0, 0, 27);
        opens.Set("successChainedEvents", new KQEvent[] { opened });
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

    /// <summary>The ids (a, 0, 0, d) the scene file holds for the object's saved components, in component order.</summary>
    private static void StateIds(GameObject go, int a, params int[] ds)
    {
        StatefulMonoBehaviour[] saved = go.GetComponents<StatefulMonoBehaviour>();
        for (int i = 0; i < saved.Length; i++) saved[i].StateId = new Id128(a, 0, 0, ds[i]);
    }

    // ---- Dialogues and cutscenes ----

    /// <summary>The subtitles of dialogues and cutscenes on the persistent GUI.</summary>
    private static void BuildSubtitlesGui(GameObject subtitles)
    {
        subtitles.AddComponent<CutscenesSubtitles>().Set("subsText", subtitles.transform.Find("Subtitles").GetComponent<Text>());
    }

    /// <summary>An NPC with the children an entity looks up.</summary>
    private static NPCEntity StoryNpc(string name, Transform parent)
    {
        GameObject npc = Obj(name, parent, typeof(AudioSource));
        Obj("Feet", npc.transform, typeof(AudioSource));
        Obj("FrontHands", npc.transform, typeof(AudioSource));
        Obj("SpriteQuad", npc.transform, typeof(SpriteRenderer));
        Glow(npc.transform);
        return npc.AddComponent<NPCEntity>().Set("senseSoundIds", new string[0]).Set("maxSpeechInQueue", 2);
    }

    /// <summary>
    /// East of the player's start, on (2, 1), the Storyteller: talking to it starts a skippable dialogue and,
    /// a second after it, the cutscene of its tale, after which the demo ends. West, on (0, 1), its Apprentice hums a
    /// clip in turn, says a line at random and gives the tutorial.
    /// </summary>
    private static void BuildStoryteller(Transform exploration)
    {
        const KQEvent.KQEventCallbackModes interacts = KQEvent.KQEventCallbackModes.OnEntityInteracts;
        NPCEntity storyteller = StoryNpc("Storyteller", exploration);
        storyteller.gameObject.At(2, 0, 1);
        var tale = storyteller.gameObject.AddComponent<StartCinematics>().Set("cutsceneName", "Tale").Set("delay", 1f)
            .Set("isReusable", true).Set("vignette1Time", 2f).Set("vignette2Time", 4f).Set("vignette3Time", 6f).Set("endCutSceneTime", 8f)
            .Set("sceneToLoadAfter", "EndDemo");
        storyteller.gameObject.AddComponent<StartDialogue>().Set("eventDialogueId", "Storyteller").Set("isSkippable", true)
            .Set("expectedPlayerDirection", StartDialogue.DialogueDirection.East).Set("callbackModes", interacts)
            .Set("isReusable", true).Set("successChainedEvents", new KQEvent[] { tale });

        NPCEntity apprentice = StoryNpc("Apprentice", exploration);
        apprentice.gameObject.At(0, 0, 1);
        apprentice.gameObject.AddComponent<Speak>().Set("speakMode", 1 /* Sequential */).Set("callbackModes", interacts).Set("isReusable", true)
            .Set("speechClips", new[] { Clip("Audio/Sfx/Hum_1"), Clip("Audio/Sfx/Hum_2") });
        apprentice.gameObject.AddComponent<LocalizedSpeak>().Set("alternateEntity", apprentice).Set("callbackModes", interacts)
            .Set("isReusable", true).Set("speechIds", new[] { "Apprentice_1", "Apprentice_2" });
        apprentice.gameObject.AddComponent<ShowTutorial>().Set("eventDialogueId", "Tutorial").Set("callbackModes", interacts)
            .Set("isReusable", true);
        StateIds(exploration.Find("Player").gameObject, 7, 1);
        StateIds(storyteller.gameObject, 7, 2, 3, 4);
        StateIds(apprentice.gameObject, 7, 5, 6, 7, 8);
    }

    // ---- Rooms showing each event kind, the NPC scripts and the level ambience ----

    private const KQEvent.KQEventCallbackModes ENTERS = KQEvent.KQEventCallbackModes.OnEntityEnters,
        LEAVES = KQEvent.KQEventCallbackModes.OnEntityLeaves, INTERACTS = KQEvent.KQEventCallbackModes.OnEntityInteracts;

    private static void RegisterEventRooms()
    {
        Engine.RegisterPrefab("Prefabs/GUI/Companions/Companion", BuildCompanion);
        Engine.RegisterScene("DemoLevel", BuildDemoLevel);
        Engine.RegisterScene("DoorsRoom", BuildDoorsRoom);
        Engine.RegisterScene("ChecksRoom", BuildChecksRoom);
        Engine.RegisterScene("NpcsRoom", BuildNpcsRoom);
        Engine.RegisterScene("HazardsRoom", BuildHazardsRoom);
        Engine.RegisterScene("AmbienceRoom", BuildAmbienceRoom);
    }

    /// <summary>The portrait the companions panel shows for each companion.</summary>
    private static GameObject BuildCompanion()
    {
        GameObject companion = Ui("Companion", null, typeof(Companion));
        companion.GetComponent<Companion>().Set("companionPortrait", Ui("Portrait", companion.transform, typeof(Image)).GetComponent<Image>());
        return companion;
    }

    /// <summary>
    /// A room of w x d tiles from (0, 0) with footsteps on every tile, walled all round by walls on tiles of their own (heard
    /// when bumped), with the player on (px, pz) facing +z; returns the exploration root.
    /// </summary>
    private static Transform Room(int w, int d, int px, int pz)
    {
        Transform room = Obj(KQGameManager.EXPLORATION_CONTAINER, null).transform;
        Obj(KQGameManager.EXPLORATION_MISC_CONTAINER, room);
        Transform tiles = Obj("Tiles", room).transform, borders = Obj("Borders", room).transform;
        for (int x = -1; x <= w; x++)
        {
            for (int z = -1; z <= d; z++)
            {
                Obj("Tile_" + x + "_" + z, tiles, typeof(Tile)).At(x, 0, z).GetComponent<Tile>().Set("rotoWalkSounds", Steps("Audio/Sfx/Footstep"));
                if (x < 0 || z < 0 || x == w || z == d)
                {
                    Obj("Wall_" + x + "_" + z, borders, typeof(Wall)).At(x, 0, z).GetComponent<Wall>().Set("hitSound", Clip("Audio/Sfx/WallHit"));
                }
            }
        }
        BuildPlayer(room).At(px, 0, pz);
        return room;
    }

    private static GameObject TileAt(Transform room, int x, int z)
    {
        return room.Find("Tiles/Tile_" + x + "_" + z).gameObject;
    }

    private static T Event<T>(GameObject on, KQEvent.KQEventCallbackModes modes) where T : KQEvent
    {
        return on.AddComponent<T>().Set("callbackModes", modes);
    }

    /// <summary>A reusable event that makes whoever triggers it play the clip.</summary>
    private static Speak Sound(GameObject on, KQEvent.KQEventCallbackModes modes, AudioClip clip)
    {
        return Event<Speak>(on, modes).Set("isReusable", true).Set("speechClips", new[] { clip });
    }

    private static LargeObject Large(string name, Transform room, int x, int z, params Type[] components)
    {
        return Obj(name, room, components).At(x, 0, z).AddComponent<LargeObject>();
    }

    private static NPCEntity Npc(string name, Transform room, int x, int z)
    {
        GameObject npc = Obj(name, room, typeof(AudioSource)).At(x, 0, z);
        Obj("Feet", npc.transform, typeof(AudioSource));
        Obj("FrontHands", npc.transform, typeof(AudioSource));
        Obj("SpriteQuad", npc.transform, typeof(SpriteRenderer));
        return npc.AddComponent<NPCEntity>().Set("walkSpeed", 4f).Set("rotationSpeed", 360f);
    }

    private static Sprite Picture(string name)
    {
        return Resources.Load<Sprite>("Images/Sprites/Entities/" + name);
    }

    /// <summary>
    /// "DemoLevel", 3x3, the player on (1, 1). Entering the tile ahead changes the music, puts out the lamp and lights
    /// the lantern, stills the fountain, removes the rock, repaints the banner, brings the wolf and the owl along and
    /// makes the player stealthy; leaving it sends the wolf away and ends the stealth. The tile behind leaves the
    /// player only turning right; the left one freezes the player for a second; the right one teleports the player to
    /// (0, 2) facing east.
    /// </summary>
    private static void BuildDemoLevel()
    {
        Transform room = Room(3, 3, 1, 1);
        GameObject lamp = Obj("Lamp", room), lantern = Obj("Lantern", room).Inactive();
        var fountain = Obj("Fountain", room, typeof(AudioSource)).GetComponent<AudioSource>();
        fountain.clip = Clip("Audio/Sfx/Level/Hum");
        fountain.loop = true;
        GameObject rock = Obj("Rock", room, typeof(SpriteRenderer));
        var banner = Obj("Banner", room, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        banner.sprite = Picture("Wolf");

        GameObject ahead = TileAt(room, 1, 2);
        Event<ChangeBackgroundMusic>(ahead, ENTERS).Set("clip", Clip("Audio/Music/Cutscene")).Set("audioClipId", "BackgroundMusic").Set("lerpTime", 0.3f);
        Event<ChangeObjectsState>(ahead, ENTERS).SetArray("objectsState", new object[] { lamp, false }, new object[] { lantern, true });
        Event<ChangeBehaviourState>(ahead, ENTERS).SetArray("objectsState", new object[] { fountain, false });
        Event<RemoveObject>(ahead, ENTERS).Set("target", rock).Set("soundEffect", Clip("Audio/Sfx/Level/Bubble")).Set("fadeOutTime", 0.5f);
        Event<ChangeSprite>(ahead, ENTERS).Set("target", banner).Set("newSprite", Picture("Owl"));
        Event<AddRemoveCompanions>(ahead, ENTERS).Set("avatarIds", new[] { "Wolf", "Owl" }).Set("add", true);
        Event<AddRemoveCompanions>(ahead, LEAVES).Set("avatarIds", new[] { "Wolf" });
        Event<HumanoidStealth>(ahead, ENTERS).Set("toggleStealth", true);
        Event<HumanoidStealth>(ahead, LEAVES);

        PlayerEntity player = room.Find("Player").GetComponent<PlayerEntity>();
        Event<SetAvailableEntityInteractions>(TileAt(room, 1, 0), ENTERS).Set("target", player).Set("canRotateRight", true);
        Event<FreezeUnfreeze>(TileAt(room, 0, 1), ENTERS).Set("isFrozen", true).Set("revertDelay", 1f);
        Event<Teleport>(TileAt(room, 2, 1), ENTERS).Set("destination", TileAt(room, 0, 2).GetComponent<Tile>())
            .Set("orientation", Enum.Parse(typeof(Teleport).GetNestedType("Orientation", System.Reflection.BindingFlags.NonPublic), "East"))
            .Set("teleportSound", Clip("Audio/Sfx/Level/Teleport"));
        StateIds(player.gameObject, 8, 1);
        StateIds(ahead, 8, 2, 3, 4, 5, 6, 7, 8, 9, 10);
        StateIds(TileAt(room, 1, 0), 8, 11);
        StateIds(TileAt(room, 0, 1), 8, 12);
        StateIds(TileAt(room, 2, 1), 8, 13);
    }

    /// <summary>
    /// "DoorsRoom", 3x3, the player on (1, 0). Ahead a gate the player crosses to (1, 2); to the left a door that
    /// swings open; to the right a wall that turns walkable, each when the player interacts with it.
    /// </summary>
    private static void BuildDoorsRoom()
    {
        Transform room = Room(3, 3, 1, 0);
        LargeObject gate = Large("Gate", room, 1, 1);
        Obj("Leaf", gate.transform, typeof(SpriteRenderer));
        Event<CrossArea>(gate.gameObject, INTERACTS).Set("doorRotationSpeed", 180f).Set("doorSx", gate)
            .Set("openDoorSound", Clip("Audio/Sfx/Level/Door")).Set("closeDoorSound", Clip("Audio/Sfx/Level/Door"));

        LargeObject door = Large("Door", room, 0, 0, typeof(AudioSource));
        door.GetComponent<AudioSource>().playOnAwake = false;
        door.GetComponent<AudioSource>().clip = Clip("Audio/Sfx/Level/Door");
        Event<OpenCloseDoor>(door.gameObject, INTERACTS).Set("obstacle", door.gameObject).Set("setWalkable", true)
            .Set("anglesPerSecond", 180f).Set("rotationPivot", new Vector3(-0.5f, 0f, 0.5f));

        GameObject wall = Obj("Wall", room, typeof(Wall)).At(2, 0, 0);
        wall.GetComponent<Wall>().Set("hitSound", Clip("Audio/Sfx/WallHit"));
        Event<ChangeWalkability>(wall, INTERACTS).Set("obstacle", wall).Set("setWalkable", true);
        StateIds(room.Find("Player").gameObject, 9, 1);
        StateIds(gate.gameObject, 9, 2, 3);
        StateIds(door.gameObject, 9, 4, 5);
        StateIds(wall, 9, 6);
    }

    /// <summary>
    /// "ChecksRoom", 3x3, the player on (1, 1). Entering the tile ahead checks that the lamp is lit (and, again, that
    /// it is out) and waits for the player to face east there. To the left, on a stand turned to the east, a chest that
    /// opens with the key lying behind the player, on a tile that waits for the player to face west (-90) there; the
    /// tile to the right leads to Level00.
    /// </summary>
    private static void BuildChecksRoom()
    {
        Transform room = Room(3, 3, 1, 1);
        GameObject lamp = Obj("Lamp", room);
        GameObject ahead = TileAt(room, 1, 2);
        Event<CheckObjectState>(ahead, ENTERS).Set("checkedObject", lamp).Set("mustBeActive", true);
        Event<CheckObjectState>(ahead, ENTERS).Set("checkedObject", lamp);
        Event<CheckRotation>(ahead, ENTERS).Set("target", room.Find("Player").GetComponent<PlayerEntity>()).Set("expectedRotation", 90f);

        GameObject stand = Obj("Stand", room).At(0, 0, 1);
        stand.transform.rotation = Quaternion.Euler(0, 90, 0);
        LargeObject chest = Large("Chest", stand.transform, 0, 0);
        GameObject openChest = Obj("OpenChest", room, typeof(LargeObject)).Inactive();
        Event<ChangeObject>(chest.gameObject, INTERACTS).Set("autoNotifyEnd", false).Set("isReusable", true)
            .Set("requiredInventoryObject", "Key").Set("removeObjectAfterUse", true).Set("targetObject", chest.gameObject).Set("newObject", openChest);
        Obj("Key", room).At(1, 0, 0).AddComponent<SmallObject>().Set("collectMode", CollectMode.CollectableByPlayer).Set("removeOnPickup", true);
        Event<CheckRotation>(TileAt(room, 1, 0), ENTERS).Set("target", room.Find("Player").GetComponent<PlayerEntity>()).Set("expectedRotation", -90f);

        Event<ChangeScene>(TileAt(room, 2, 1), ENTERS).Set("sceneToLoad", LEVEL);
        StateIds(room.Find("Player").gameObject, 10, 1);
        StateIds(ahead, 10, 2, 3, 4);
        StateIds(chest.gameObject, 10, 5, 6);
        StateIds(openChest, 10, 7);
        StateIds(room.Find("Key").gameObject, 10, 8);
        StateIds(TileAt(room, 2, 1), 10, 9);
        StateIds(TileAt(room, 1, 0), 10, 10);
    }

    /// <summary>
    /// "NpcsRoom", 4x4, the player on (1, 0). The walker goes from (3, 0) to (3, 3) and on to (2, 3); the idler on
    /// (0, 3) murmurs and hums; entering (1, 1) sends the follower from (2, 1) to (2, 2); the tile to the left mounts
    /// the player on a horse and the one on (2, 0) dismounts.
    /// </summary>
    private static void BuildNpcsRoom()
    {
        Transform room = Room(4, 4, 1, 0);
        Obj("Arrow", room.Find("Player"), typeof(SpriteRenderer));
        NPCEntity walker = Npc("Walker", room, 3, 0);
        walker.gameObject.AddComponent<PathWalker>().Set("waypointTiles", new[] { TileAt(room, 3, 3).GetComponent<Tile>(), TileAt(room, 2, 3).GetComponent<Tile>() });
        NPCEntity idler = Npc("Idler", room, 0, 3);
        foreach (NPCEntity npc in new[] { walker, idler })
        {
            Obj("Voice", npc.transform, typeof(AudioSource)).AddComponent<MultiClipReproducer>()
                .Set("clips", new[] { Clip("Audio/Sfx/Level/Murmur"), Clip("Audio/Sfx/Level/Hum") }).Set("minDelay", 0.3f).Set("maxDelay", 0.3f);
        }
        NPCEntity follower = Npc("Follower", room, 2, 1);
        Event<PathFollower>(TileAt(room, 1, 1), ENTERS).Set("follower", follower).Set("waypointTiles", new[] { TileAt(room, 2, 2).GetComponent<Tile>() });
        Event<Mount>(TileAt(room, 0, 0), ENTERS).Set("mountSprite", Picture("Horse")).Set("hasToMount", true);
        Event<Mount>(TileAt(room, 2, 0), ENTERS);
        StateIds(room.Find("Player").gameObject, 11, 1);
        StateIds(walker.gameObject, 11, 2);
        StateIds(idler.gameObject, 11, 3);
        StateIds(follower.gameObject, 11, 4);
        StateIds(TileAt(room, 1, 1), 11, 5);
        StateIds(TileAt(room, 0, 0), 11, 6);
        StateIds(TileAt(room, 2, 0), 11, 7);
    }

    /// <summary>
    /// "HazardsRoom", 4x4, the player on (1, 0). Entering the tile ahead lights a one-second fuse that blows up
    /// whoever stays within 1.5 (the barrel then gives way to a crater); the bubble on the tile to the left bursts
    /// and kills; entering (2, 0) starts the flute tune, played by touching the stone on (3, 0) then the one on (2, 1): each
    /// stone hums its note, and a chime follows the right order, a miss a wrong one.
    /// </summary>
    private static void BuildHazardsRoom()
    {
        Transform room = Room(4, 4, 1, 0);
        GameObject barrel = Obj("Barrel", room), crater = Obj("Crater", room).Inactive();
        GameObject fuse = TileAt(room, 1, 1);
        fuse.AddComponent<AudioSource>().playOnAwake = false;
        Event<TimedExplosion>(fuse, ENTERS).Set("autoNotifyEnd", false).Set("objectsToActivate", new[] { crater }).Set("objectsToDeactivate", new[] { barrel })
            .Set("explosionRadius", 1.5f).Set("fuseTime", 1f).Set("fuseSound", Clip("Audio/Sfx/Level/Fuse")).Set("explosionSound", Clip("Audio/Sfx/Level/Explosion"));
        GameObject bubble = TileAt(room, 0, 0);
        bubble.AddComponent<AudioSource>().playOnAwake = false;
        Event<BubbleExplosion>(bubble, ENTERS).Set("bubbleExplosion", Clip("Audio/Sfx/Level/Bubble"));
        LargeObject[] stones = { Large("StoneA", room, 2, 1), Large("StoneB", room, 3, 0) };
        Sound(stones[0].gameObject, INTERACTS, Clip("Audio/Sfx/Hum_1"));
        Sound(stones[1].gameObject, INTERACTS, Clip("Audio/Sfx/Hum_2"));
        // The outcome, chained only, follows the last stone's note.
        Speak right = Sound(TileAt(room, 2, 0), 0, CombatClip("SpellReady")).Set("delay", 0.5f);
        Speak wrong = Sound(TileAt(room, 2, 0), 0, CombatClip("Miss")).Set("delay", 0.5f);
        // A hint chained before the miss is switched off in the scene, so it stays silent.
        Speak hint = Sound(TileAt(room, 2, 0), 0, Clip("Audio/Sfx/Hum_2"));
        hint.enabled = false;
        Event<FluteMinigame>(TileAt(room, 2, 0), ENTERS).Set("objectsIndexCombination", new[] { 1, 0 }).Set("interactableObjects", stones)
            .Set("successChainedEvents", new KQEvent[] { right }).Set("failureChainedEvents", new KQEvent[] { hint, wrong });
        StateIds(room.Find("Player").gameObject, 12, 1);
        StateIds(fuse, 12, 2);
        StateIds(bubble, 12, 3);
        StateIds(TileAt(room, 2, 0), 12, 7, 8, 11, 4);
        StateIds(room.Find("StoneA").gameObject, 12, 5, 9);
        StateIds(room.Find("StoneB").gameObject, 12, 6, 10);
    }

    /// <summary>
    /// "AmbienceRoom", 3x6, the player on (1, 0) with a listener that triggers hotspots. The brazier's hotspot beside
    /// (1, 1) and the well's beside (1, 5) are heard within 3; the passage at z = 2.5 parts their rooms, and entering
    /// (1, 2) puts out the brazier. A bubble simmers on (2, 0) and another on (2, 5); the windmill rises, turns and swells over and over; the
    /// camera stays top-down and the marker leaves the level when it wakes.
    /// </summary>
    private static void BuildAmbienceRoom()
    {
        Transform room = Room(3, 6, 1, 0);
        GameObject camera = room.Find("Player/Camera").gameObject;
        camera.AddComponent<FollowingCamera>().Set("lockRotation", true);
        var ears = camera.AddComponent<SphereCollider>();
        ears.isTrigger = true;
        ears.radius = 0.4f;
        camera.AddComponent<BullRoarerListenerFilter>();

        HotSpotBehaviour brazier = HotSpot<HotSpotBehaviour>("Brazier", room, new Vector3(0, 0, 1), new Vector3(2, 30, 1));
        HotSpotBehaviour well = HotSpot<HotSpotBehaviour>("Well", room, new Vector3(0, 0, 5), new Vector3(2, 30, 1));
        WaypointBehaviour passage = HotSpot<WaypointBehaviour>("Passage", room, new Vector3(1, 0, 2.5f), new Vector3(3, 30, 3));
        var line = passage.gameObject.AddComponent<BoxCollider>();
        line.isTrigger = true;
        line.size = new Vector3(3, 30, 0.1f);
        passage.Set("waypointCollider", line).Set("waypointCrossedClip", Clip("Audio/Sfx/Level/Crossed"))
            .Set("hotSpotsBehindWaypoint", new System.Collections.Generic.List<HotSpotBehaviour> { brazier })
            .Set("hotSpotsInFrontOfWaypoint", new System.Collections.Generic.List<HotSpotBehaviour> { well });
        Large("Barrier", passage.transform, 0, 0).transform.localPosition = new Vector3(0, 0, -0.5f);
        Event<ChangeObjectsState>(TileAt(room, 1, 2), ENTERS).SetArray("objectsState", new object[] { brazier.gameObject, false });

        foreach (var (name, x, z) in new[] { ("Bubble", 2, 0), ("FarBubble", 2, 5) })
        {
            GameObject bubble = Obj(name, room, typeof(AudioSource)).At(x, 0, z);
            bubble.GetComponent<AudioSource>().playOnAwake = false;
            bubble.AddComponent<SwampBubble>().Set("explodedSprite", Picture("Owl")).Set("bubbleSounds", new[] { Clip("Audio/Sfx/Level/Bubble") })
                .Set("src", bubble.GetComponent<AudioSource>())
                .Set("spriteRenderer", Obj("Sprite", bubble.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>());
        }
        Obj("Windmill", room).At(3, 0, 3).AddComponent<SimpleAnimator>().Set("startOnAwake", true).Set("restartOnAnimationsOver", true)
            .Set("animations", new System.Collections.Generic.List<SimpleAnimation>
            {
                new SimpleAnimation().Set("amount", new Vector3(0, 2, 0)).Set("duration", 1f),
                new SimpleAnimation().Set("type", SimpleAnimation.AnimationType.Rotate).Set("amount", new Vector3(0, 90, 0)).Set("duration", 1f),
                new SimpleAnimation().Set("type", SimpleAnimation.AnimationType.Scale).Set("amount", new Vector3(3, 3, 3)).Set("duration", 0.5f)
            });
        Obj("Marker", room, typeof(RemoveOnAwake));
        StateIds(room.Find("Player").gameObject, 13, 1);
        StateIds(brazier.gameObject, 13, 2);
        StateIds(well.gameObject, 13, 3);
        StateIds(passage.gameObject, 13, 4);
        StateIds(passage.transform.Find("Barrier").gameObject, 13, 5);
        StateIds(TileAt(room, 1, 2), 13, 6);
    }

    /// <summary>A hotspot in its own object under the room: a trigger of the given size and a looping fire sound heard within 3.</summary>
    private static T HotSpot<T>(string name, Transform room, Vector3 at, Vector3 size) where T : HotSpotBehaviour
    {
        Transform parent = Obj(name, room).transform;
        parent.localPosition = at;
        GameObject spot = Obj("HotSpot", parent, typeof(BoxCollider));
        spot.GetComponent<BoxCollider>().isTrigger = true;
        spot.GetComponent<BoxCollider>().size = size;
        GameObject sound = Obj("Sound", spot.transform, typeof(AudioSource), typeof(SpatialAudioSource));
        var src = sound.GetComponent<AudioSource>();
        src.clip = Clip("Audio/Sfx/Level/Fire");
        src.playOnAwake = false;
        src.maxDistance = 3f;
        return spot.AddComponent<T>().Set("src", src).Set("spatialSrc", sound.GetComponent<SpatialAudioSource>()).Set("particles", spot.GetComponent<ParticleSystem>());
    }

    // ---- Level00: what the player walks on, bumps into, picks up and hears ----

    /// <summary>
    /// The player's cool-downs, the wall's hit sound, a chest (0, 1) that blocks and opens once the coin is gone,
    /// a rug (2, 1) with its own steps, a coin (1, 2) to pick up, a stone (0, 2) that can't be and a villager (2, 2).
    /// </summary>
    private static void BuildExplorationProps(Transform exploration)
    {
        Transform player = exploration.Find("Player");
        player.GetComponent<PlayerEntity>().Set("concentrationCoolDown", 1f).Set("compassCoolDown", 1f);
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
        StateIds(villager.gameObject, 5, 8);
        StateIds(coin, 5, 9, 10);
        StateIds(exploration.Find("Stone").gameObject, 5, 11);
        StateIds(chest, 5, 12, 13, 14, 15);
        StateIds(hotSpot, 5, 16);
        StateIds(rug, 5, 17, 18, 19, 20);
        StateIds(TileAt(exploration, 1, 1), 5, 21);
        StateIds(TileAt(exploration, 3, 1), 5, 22);
        StateIds(exploration.Find("Wall").gameObject, 5, 23);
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

    // ---- Combat ----

    private static void RegisterSpells()
    {
        Engine.RegisterPrefab("Prefabs/Spells/WaveOfPain", () => Spell<WaveOfPain>(3f).Set("damagePoints", 1).gameObject);
        Engine.RegisterPrefab("Prefabs/Spells/PrisalixKV2", () => Spell<PrisalixKV2>(5f).Set("damagePoints", 2).gameObject);
        Engine.RegisterPrefab("Prefabs/Spells/WhirlwindStaff", () => Spell<WhirlwindStaff>(4f).gameObject);
    }

    private static T Spell<T>(float cooldownTime) where T : Spell
    {
        return Obj(typeof(T).Name, null, typeof(AudioSource)).AddComponent<T>().Set("castTime", 0.5f)
            .Set("cooldownTime", cooldownTime).Set("spellReadyClip", CombatClip("SpellReady"));
    }

    private static void BuildCombatTutorial(GameObject root)
    {
        root.GetComponent<KQCombatManager>().Set("tutorialPredonLaugh", CombatClip("PredonLaugh"))
            .Set("tutorialPredonBreath", CombatClip("PredonBreath"));
    }

    /// <summary>
    /// The combat area the combat manager looks up, the player's fighting values and spells, and the
    /// foe "Brute" on (1, 2), ahead of the player, whose StartCombat event starts the tutorial fight when the
    /// player interacts with it.
    /// </summary>
    private static void BuildCombat(Transform exploration)
    {
        GameObject combat = Obj(KQGameManager.COMBAT_CONTAINER, null).At(20, 0, 0);
        Obj("Player", combat.transform);
        Obj("Enemies", combat.transform);
        Obj("Spells", combat.transform);
        GameObject scene = Obj("Scene", combat.transform);
        Obj("Bullroarer", scene.transform);
        Obj("Scenario", scene.transform, typeof(SpriteRenderer));
        GameObject tiles = Obj("Tiles", scene.transform);
        Obj("PlayerSpawn", tiles.transform).At(1, 0, 0);
        for (int i = 0; i < 3; i++) Obj("EnemySpawn" + i, tiles.transform).At(i, 0, 2);

        Transform player = exploration.Find("Player");
        Fighter(player.GetComponent<PlayerEntity>(), 3, 0.5f).Set("parryTime", 0.2f).Set("parryExitTime", 0.2f)
            .Set("parryStartSound", CombatClip("ParryStart")).Set("parryExitSound", CombatClip("ParryExit"))
            .Set("counterMoveSound", CombatClip("CounterMove")).Set("spellList", new System.Collections.Generic.List<Spell>
            {
                SpellPrefab("WaveOfPain"), SpellPrefab("PrisalixKV2"), SpellPrefab("WhirlwindStaff")
            });

        GameObject brute = Obj("Brute", exploration, typeof(AudioSource)).At(1, 0, 2);
        Obj("Feet", brute.transform, typeof(AudioSource));
        Obj("FrontHands", brute.transform, typeof(AudioSource));
        Obj("SpriteQuad", brute.transform, typeof(SpriteRenderer));
        Glow(brute.transform);
        NPCEntity entity = Fighter(brute.AddComponent<NPCEntity>(), 3, 1f).Set("unbalancedTime", 2f).Set("minAttackPauseTime", 1f)
            .Set("maxAttackPauseTime", 2f).Set("parryChance", 0.3f).Set("parryIncrement", 0.1f).Set("unbalanceIncrement", 0.1f)
            .Set("countermoveTime", 0.4f).Set("moveTime", 0.5f).Set("combatMoveSound", CombatClip("Move"));
        brute.AddComponent<StartCombat>().Set("enemy", entity).Set("isPlayerOnly", true).Set("isTutorialFight", true)
            .Set("callbackModes", KQEvent.KQEventCallbackModes.OnEntityInteracts);
        StateIds(player.gameObject, 6, 1);
        StateIds(brute, 6, 2, 3);
    }

    private static T Fighter<T>(T entity, int healthPoints, float attackTime) where T : Entity
    {
        entity.Set("entityName", entity.name).Set("healthPoints", healthPoints).Set("damagePoints", 1).Set("attackTime", attackTime)
            .Set("unbalancedTime", 1f).Set("maxSpeechInQueue", 2).Set("combatBreathSounds", new[] { CombatClip("Breath") });
        foreach (string sound in new[] { "death", "charge", "hit", "miss", "damaged", "parry", "unbalanced" })
        {
            entity.Set(sound + "Sound", CombatClip(char.ToUpperInvariant(sound[0]) + sound.Substring(1)));
        }
        return entity.Set("castNotReady", CombatClip("CastNotReady"));
    }

    private static Spell SpellPrefab(string name)
    {
        return Resources.Load<GameObject>("Prefabs/Spells/" + name).GetComponent<Spell>();
    }

    private static AudioClip CombatClip(string name)
    {
        return Clip("Audio/Sfx/Combat/" + name);
    }

    /// <summary>
    /// The level's acoustics: a wooden partition with a doorway at z = 0 splits the room into a west
    /// and an east room, each with its probe; the floor and the wall carry audio materials. Walls and
    /// probes rise to 12.5 m, over the camera 10 m above the player, which holds the listener filter.
    /// A fan humming in the east room has a hotspot, its trigger all the level, whose source goes through the
    /// propagation filters.
    /// </summary>
    private static void BuildAcoustics(Transform exploration)
    {
        GameObject acoustics = Obj("Acoustics", exploration);
        Solid(Obj("Floor", acoustics.transform).At(1.5f, -0.75f, 1f), new Vector3(4f, 0.5f, 3f), SolidMaterial.Stone);
        Solid(Obj("Partition", acoustics.transform).At(1.5f, 6f, 1.5f), new Vector3(0.2f, 13f, 2f), SolidMaterial.ThickWood);
        Solid(exploration.Find("Wall").gameObject, new Vector3(1f, 13f, 1f), SolidMaterial.BrickWallPainted).center = new Vector3(0f, 6f, 0f);
        Obj("WestProbe", acoustics.transform, typeof(BoxCollider), typeof(Probe)).At(0.5f, 6f, 1f).GetComponent<BoxCollider>().size = new Vector3(2f, 13f, 3f);
        Obj("EastProbe", acoustics.transform, typeof(BoxCollider), typeof(Probe)).At(2.5f, 6f, 1f).GetComponent<BoxCollider>().size = new Vector3(2f, 13f, 3f);

        GameObject camera = exploration.Find("Player/Camera").gameObject;
        camera.AddComponent<SphereCollider>().radius = 0.25f;
        camera.AddComponent<Rigidbody>();
        camera.AddComponent<BullRoarerListenerFilter>();

        // The filters in the order the source filter leaves them when added in the editor; the
        // interaural delay comes last, on both the direct sound and its reflections.
        GameObject hotSpot = Obj("HotSpot", Obj("Fan", acoustics.transform).At(3f, 0f, 1f).transform, typeof(ParticleSystem), typeof(AudioSource),
            typeof(BullRoarerSourceFilter), typeof(AudioReverbFilter), typeof(BullRoarerSourceLateFilter), typeof(SpatialAudioSource));
        var src = hotSpot.GetComponent<AudioSource>();
        src.clip = Clip("Audio/Sfx/Fan");
        src.loop = true;
        hotSpot.AddComponent<HotSpotBehaviour>().Set("src", src).Set("spatialSrc", hotSpot.GetComponent<SpatialAudioSource>())
            .Set("particles", hotSpot.GetComponent<ParticleSystem>());
        // Its trigger holds both rooms up past the camera, so the fan loops on after a concentration; the
        // Ignore Raycast layer keeps it out of the probing rays.
        var heard = hotSpot.AddComponent<BoxCollider>();
        heard.isTrigger = true;
        heard.center = new Vector3(-1.5f, 6f, 0f);
        heard.size = new Vector3(4f, 13f, 3f);
        hotSpot.layer = 2;
        StateIds(hotSpot, 5, 24);
    }

    private static BoxCollider Solid(GameObject go, Vector3 size, SolidMaterial material)
    {
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        go.AddComponent<AudioMaterial>().SolidMaterialProperties = SolidMaterialProperties.SOLID_MATERIALS[(int)material];
        return box;
    }

    /// <summary>The player camera's image effects besides the light cone: a slight sepia and the (disabled) swinging colour.</summary>
    private static void BuildCameraEffects(GameObject camera)
    {
        camera.GetComponent<UnityStandardAssets.ImageEffects.LightCone>().shader = Shader.Find("Hidden/LightCone");
        camera.AddComponent<UnityStandardAssets.ImageEffects.SepiaTone>().Set("effectAmount", 0.3f).shader = Shader.Find("Hidden/SepiaTone");
        var swinging = camera.AddComponent<SwingingColor>().Set("hue", 1f).Set("saturation", 1f);
        swinging.shader = Shader.Find("Hidden/SwingingColor");
        swinging.enabled = false;
    }

    /// <summary>The player's pace (a tile in a quarter second) and tile (2, 1), whose entering turns the view psychedelic over two seconds.</summary>
    private static void BuildEffectsLevel()
    {
        GameObject.Find(KQGameManager.EXPLORATION_CONTAINER + "/Tiles/Tile_2_1").AddComponent<SetPsychedelicCameraEffect>()
            .Set("callbackModes", KQEvent.KQEventCallbackModes.OnEntityEnters).Set("isPlayerOnly", true)
            .Set("newSwingValue", 0.5f).Set("newHue", 0.2f).Set("newSaturation", 2f).Set("lerpTime", 2f);
        GameObject.Find(KQGameManager.EXPLORATION_CONTAINER + "/Tiles/Tile_2_1").GetComponent<SetPsychedelicCameraEffect>().StateId = new Id128(5, 0, 0, 25);
    }

    /// <summary>Stepping on the corner tile (0, 0), behind the chest, ends the level with the credits.</summary>
    private static void BuildCreditsTile(Transform tiles)
    {
        tiles.Find("Tile_0_0").gameObject.AddComponent<StartCredits>()
            .Set("callbackModes", KQEvent.KQEventCallbackModes.OnEntityEnters).Set("isPlayerOnly", true);
        StateIds(tiles.Find("Tile_0_0").gameObject, 5, 26);
    }

    /// <summary>"EndDemo": the end-of-demo screen, fading to white until a key quits.</summary>
    private static void BuildEndDemo()
    {
        GameObject canvas = Ui("EndDemo", null, typeof(Canvas), typeof(CanvasScaler));
        Ui("Screen", canvas.transform, typeof(Image), typeof(EndDemoLerper));
    }
}
