using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The game's state on the framework root: the level's tile grid and containers, the active mode
/// (exploration, combat, cinematics, credits), and the pause, game-over and graphics flags.
/// A level holds its exploration objects under the root "Exploration" (spells cast there go to its
/// child "Misc") and its combat area under the root "Combat".
/// </summary>
public sealed class KQGameManager : MonoBehaviour
{
    public const string EXPLORATION_CONTAINER = "Exploration";
    public const string COMBAT_CONTAINER = "Combat";
    public const string EXPLORATION_MISC_CONTAINER = "Misc";
    private const int SAVE_SLOTS = 3;

    [SerializeField]
    [Tooltip("The persistent GUI root, holding the credits' AudioListener.")]
    private GameObject guiContainer;

    [SerializeField]
    [Tooltip("The scene a new game starts with.")]
    private string firstLevel;

    [SerializeField]
    [Tooltip("The persistent GUI's popups, holding the overwrite and empty-slot dialogs.")]
    private PopupBehaviour popupBehaviour;

    private readonly Dictionary<(int x, int z), Tile> tiles = new Dictionary<(int x, int z), Tile>();
    private GameObject explorationContainer;
    private bool isExploring;
    private bool isPaused;

    private void Awake()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
        DRADERO.Events.Register("Logic.GamePause", OnGamePause);
        DRADERO.Events.Register("Logic.GameOver", OnGameOver);
        DRADERO.Events.Register("Gui.NewGame", OnNewGame);
        DRADERO.Events.Register("Gui.LoadGame", OnLoadGame);
        DRADERO.Events.Register("Logic.SaveGame", OnSaveGame);
        DRADERO.Events.Register("Logic.EndGameOver", OnEndGameOver);
        CurrentSaveStateIndex = Mathf.Max(LastSavedSlot(), 0);
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    private void Start()
    {
        // Registered after the GUI's own handler, which reads the value before it flips.
        DRADERO.Events.Register("Gui.DisableGraphic", OnDisableGraphic);
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode)
    {
        explorationContainer = null;
        CombatContainer = null;
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            if (root.name == EXPLORATION_CONTAINER) explorationContainer = root;
            else if (root.name == COMBAT_CONTAINER) CombatContainer = root;
        }

        tiles.Clear();
        MaxX = MaxZ = -1;
        Player = null;
        ExpMiscContainer = null;
        if (explorationContainer)
        {
            foreach (Tile tile in explorationContainer.GetComponentsInChildren<Tile>(true))
            {
                Vector3 p = tile.transform.position;
                var key = (x: Mathf.RoundToInt(p.x), z: Mathf.RoundToInt(p.z));
                tiles[key] = tile;
                MaxX = Mathf.Max(MaxX, key.x);
                MaxZ = Mathf.Max(MaxZ, key.z);
            }
            Player = explorationContainer.GetComponentInChildren<PlayerEntity>(true);
            Transform misc = explorationContainer.transform.Find(EXPLORATION_MISC_CONTAINER);
            ExpMiscContainer = misc ? misc.gameObject : null;
        }

        isPaused = false;
        IsCredits = false;
        isExploring = explorationContainer;
        // Delivered at once: the audio's reset for the new scene must come before a loaded state's
        // OnLoadState, which runs at the next fixed update and restarts the saved music.
        DRADERO.Events.Fire("Logic.GameSceneLoaded", DRADEROEventPriority.IMMEDIATE, scene.name);
    }

    public Coroutine StartKQEvent(IEnumerator handler)
    {
        return StartCoroutine(handler);
    }

    public Tile GetTile(int x, int z)
    {
        Tile tile;
        return tiles.TryGetValue((x, z), out tile) ? tile : null;
    }

    public void SetExplorationActive()
    {
        SetMode(true, false, false);
    }

    public void SetCombatActive()
    {
        SetMode(false, true, false);
    }

    public void SetCinematicsActive()
    {
        SetMode(false, false, false);
    }

    public void SetCreditsActive()
    {
        SetMode(false, false, true);
    }

    private void SetMode(bool exploration, bool combat, bool credits)
    {
        if (explorationContainer) explorationContainer.SetActive(exploration);
        if (CombatContainer) CombatContainer.SetActive(combat);
        isExploring = exploration;
        IsCredits = credits;
    }

    /// <summary>
    /// The pause stops the world's scaled time; each end of a pause (Resume, a load from the pause
    /// menu, Quit to main menu) fires this with false and sets it going again.
    /// </summary>
    private void OnGamePause(object[] parameters)
    {
        isPaused = (bool)parameters[0];
        Time.timeScale = isPaused ? 0f : 1f;
    }

    private void OnGameOver(object[] parameters)
    {
        IsGameOver = true;
    }

    private void OnDisableGraphic(object[] parameters)
    {
        IsGraphicDisabled = !IsGraphicDisabled;
    }

    /// <summary>
    /// parameters: the slot, and true when the player has confirmed overwriting a used slot.
    /// </summary>
    private void OnNewGame(object[] parameters)
    {
        int slot = (int)parameters[0];
        if (!(bool)parameters[1] && DRADERO.GameState.IsGameStateExisting(SlotFile(slot)))
        {
            popupBehaviour.ShowOverwriteDialog(true);
            return;
        }
        // A confirmed overwrite empties the slot at once, so that neither Continue nor a death
        // before the first save brings the old game back.
        if ((bool)parameters[1])
        {
            File.Delete(SlotPath(slot) + CBFConsts.GAME_STATE_META_EXT);
            File.Delete(SlotPath(slot) + CBFConsts.GAME_STATE_DATA_EXT);
        }
        CurrentSaveStateIndex = slot;
        SceneManager.LoadScene(firstLevel);
    }

    private void OnLoadGame(object[] parameters)
    {
        int slot = (int)parameters[0];
        GameStateMeta gsm = SlotMeta(slot);
        if (gsm == null)
        {
            popupBehaviour.ShowEmptySlotDialog(true);
            return;
        }
        CurrentSaveStateIndex = slot;
        LoadState(gsm);
    }

    private void OnSaveGame(object[] parameters)
    {
        string fileName = SlotFile(CurrentSaveStateIndex);
        DRADERO.GameState.SaveState(fileName, fileName, (KeyValuePair<string, object>[])parameters[0]);
    }

    /// <summary>
    /// Reloads the slot's last save; a player who died before saving starts the first level again.
    /// </summary>
    private void OnEndGameOver(object[] parameters)
    {
        GameStateMeta gsm = SlotMeta(CurrentSaveStateIndex);
        if (gsm != null)
        {
            LoadState(gsm);
            return;
        }
        IsGameOver = false;
        SceneManager.LoadScene(firstLevel);
    }

    private void LoadState(GameStateMeta gsm)
    {
        IsLoading = true;
        // Delivered at once: events still queued are dropped when the saved scene loads in this
        // same frame.
        DRADERO.Events.Fire("Logic.FastLoading", DRADEROEventPriority.IMMEDIATE);
        // LoadState stops every behaviour's coroutines, so the wait and the pause menu's fade-out
        // start after it.
        DRADERO.GameState.LoadState(gsm);
        if (isPaused) DRADERO.Events.Fire("Logic.GamePause", DRADEROEventPriority.IMMEDIATE, false);
        StartCoroutine(WaitForLoadedState());
    }

    private IEnumerator WaitForLoadedState()
    {
        while (DRADERO.GameState.IsLoadingState)
            yield return null;
        IsLoading = false;
        IsGameOver = false;
    }

    private static string SlotFile(int slot)
    {
        return "Slot" + slot;
    }

    private static string SlotPath(int slot)
    {
        return Path.Combine(Application.persistentDataPath, SlotFile(slot));
    }

    /// <summary>
    /// Null for an empty slot, or for one saved with an older layout.
    /// </summary>
    private static GameStateMeta SlotMeta(int slot)
    {
        return DRADERO.GameState.IsGameStateExisting(SlotFile(slot)) ? DRADERO.GameState.LoadStateMeta(SlotFile(slot)) : null;
    }

    /// <summary>
    /// The slot whose save was written last, -1 when no slot holds a save that can be loaded.
    /// </summary>
    private static int LastSavedSlot()
    {
        int last = -1;
        DateTime lastTime = DateTime.MinValue;
        for (int slot = 0; slot < SAVE_SLOTS; slot++)
        {
            if (SlotMeta(slot) == null) continue;
            DateTime time = File.GetLastWriteTimeUtc(SlotPath(slot) + CBFConsts.GAME_STATE_DATA_EXT);
            if (time > lastTime)
            {
                last = slot;
                lastTime = time;
            }
        }
        return last;
    }

    public int MaxX { get; private set; }
    public int MaxZ { get; private set; }
    public PlayerEntity Player { get; private set; }
    public GameObject CombatContainer { get; private set; }
    public GameObject ExpMiscContainer { get; private set; }
    public GameObject GUIContainer { get { return guiContainer; } }

    /// <summary>
    /// Game over counts as a pause: the controllers then only wait for a key to reload.
    /// </summary>
    public bool IsPaused { get { return isPaused || IsGameOver; } }
    public bool IsGameOver { get; private set; }
    public bool IsCredits { get; private set; }
    public bool IsGraphicDisabled { get; private set; }
    public bool IsLoading { get; private set; }
    public int CurrentSaveStateIndex { get; private set; } = -1;

    /// <summary>
    /// True when the current slot holds a save, the one Continue loads; false too after a new game
    /// that has not saved yet.
    /// </summary>
    public bool IsCurrentSaveExisting { get { return SlotMeta(CurrentSaveStateIndex) != null; } }

    /// <summary>
    /// True while a level is being explored, out of the pause menu: the only time the game may be saved.
    /// </summary>
    public bool KQOK { get { return isExploring && Player && !IsLoading && !IsPaused; } }
}
