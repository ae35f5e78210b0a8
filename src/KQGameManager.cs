using System.Collections;
using System.Collections.Generic;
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

    [SerializeField]
    [Tooltip("The persistent GUI root, holding the credits' AudioListener.")]
    private GameObject guiContainer;

    private readonly Dictionary<(int x, int z), Tile> tiles = new Dictionary<(int x, int z), Tile>();
    private GameObject explorationContainer;
    private bool isExploring;
    private bool isPaused;

    private void Awake()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
        DRADERO.Events.Register("Logic.GamePause", OnGamePause);
        DRADERO.Events.Register("Logic.GameOver", OnGameOver);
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
        DRADERO.Events.Fire("Logic.GameSceneLoaded", DRADEROEventPriority.Normal, scene.name);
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

    private void OnGamePause(object[] parameters)
    {
        isPaused = (bool)parameters[0];
    }

    private void OnGameOver(object[] parameters)
    {
        IsGameOver = true;
    }

    private void OnDisableGraphic(object[] parameters)
    {
        IsGraphicDisabled = !IsGraphicDisabled;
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
    /// True while a level is being explored: the only time the game may be saved.
    /// </summary>
    public bool KQOK { get { return isExploring && Player && !IsLoading; } }
}
