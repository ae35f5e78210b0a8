using System;
using UnityEngine;

/// <summary>
/// This class represents a single tile of a map.
/// 
/// A Tile is usually positioned at an integer world position, and
/// can only contain either a Wall, an Entity or a Large Object (not more).
/// </summary>
public class Tile : MonoBehaviour {
    /// <summary>
    /// Empty WalkSound value used when initializing the rotoWalkSounds
    /// variable with the Awake method.
    /// </summary>
    private static readonly WalkSound[] EMPTY_WALK_SOUND = new WalkSound[0];

    [SerializeField] private MaterialType materialType;

    [SerializeField] private WalkSound[] rotoWalkSounds;

    /// <summary>
    /// The enter handler is never empty: it marks the tile as visited whenever a player enters,
    /// even when no other listener subscribes.
    /// </summary>
    private static readonly Action<Tile, Entity> onEntityEntersNullHandler = (t,e) => {
        t.HasBeenVisited |= e.IsPlayer;
    };

    /// <summary>
    /// Each event starts with a no-op handler, so the On* raisers can invoke it without a null
    /// check even after every other listener unsubscribes.
    /// </summary>
    private static readonly Action<Tile, Entity> onEntityLeavesNullHandler = (t, e) => { };
    private static readonly Action<Tile, Tile, Entity> onEntityOnNearTilesNullHandler = (t,et,e) => { };
    private static readonly Action<Tile, int, Entity> onEntitySameAxesVisibleNullHandler = (t, td, e) => { };

    /// <summary>
    /// Event that's triggered when an entity enters, contained in
    /// a certain tile this behaviour is attached to.
    /// First parameter is this tile, second one is the entity that entered.
    /// </summary>
    public event Action<Tile, Entity> onEntityEnters = onEntityEntersNullHandler;

    /// <summary>
    /// Event that's triggered when an entity leaves, contained in
    /// a certain tile this behaviour is attached to.
    /// First parameter is this tile, second one is the entity that left.
    /// </summary>
    public event Action<Tile, Entity> onEntityLeaves = onEntityLeavesNullHandler;

    /// <summary>
    /// Event that's triggered when an entity does something while it's
    /// contained in a tile that's adjacent to a certain tile.
    /// This event is activated also while the entity is contained in
    /// the same tile this behaviour is attached to.
    /// First parameter is this tile, second one is the entity tile
    /// and the last one is the entity that did something.
    /// </summary>
    public event Action<Tile, Tile, Entity> onEntityOnNearTiles = onEntityOnNearTilesNullHandler;

    /// <summary>
    /// Event triggered (every Update) while an entity is in the same
    /// axes of this tile.
    /// First parameter is this tile, second one is the tile distance
    /// between the tile and the entity and the last one is the
    /// entity that is visible.
    /// </summary>
    public event Action<Tile, int, Entity> onEntitySameAxesVisible = onEntitySameAxesVisibleNullHandler;

    private void Awake() {
        // A missing serialized array becomes empty, so RandomizeRotoWalkSound can loop without a
        // null check.
        rotoWalkSounds = rotoWalkSounds ?? EMPTY_WALK_SOUND;
        // The 3x3 grid is indexed [x offset + 1, z offset + 1]; [1, 1] is this tile.
        NearTiles = new Tile[3, 3];
    }

    /// <summary>
    /// Neighbours are looked up in Start rather than Awake so that the other tiles have already run
    /// Awake and can be found by GetTile.
    /// </summary>
    private void Start() {
        Vector3 p = transform.position;
        // Tiles sit on integer world coordinates; rounding absorbs float drift in the position.
        int x = Mathf.RoundToInt(p.x);
        int z = Mathf.RoundToInt(p.z);

        NearTiles[0, 0] = DRADERO.KQGame.GetTile(x - 1, z - 1);
        NearTiles[0, 1] = DRADERO.KQGame.GetTile(x - 1, z);
        NearTiles[0, 2] = DRADERO.KQGame.GetTile(x - 1, z + 1);

        NearTiles[1, 0] = DRADERO.KQGame.GetTile(x,     z - 1);
        NearTiles[1, 1] = DRADERO.KQGame.GetTile(x,     z);
        NearTiles[1, 2] = DRADERO.KQGame.GetTile(x,     z + 1);

        NearTiles[2, 0] = DRADERO.KQGame.GetTile(x + 1, z - 1);
        NearTiles[2, 1] = DRADERO.KQGame.GetTile(x + 1, z);
        NearTiles[2, 2] = DRADERO.KQGame.GetTile(x + 1, z + 1);
    }

    /// <summary>
    /// Plays this tile movement sound for a given entity.
    /// </summary>
    /// <param name="e">Entity that will produce this sound.</param>
    public void PlayMoveSound(Entity e) {
        AudioClip ac = RandomizeRotoWalkSound(e);
        if (ac != null) {
            e.FeetAudioSrc.clip = ac;
            // The pitch grows with clip length times walk speed so a long clip fits the step; it
            // is clamped to at least 0.9 so short clips or slow walkers do not sound too low.
            e.FeetAudioSrc.pitch = Mathf.Max(0.9f, ac.length * e.WalkSpeed);
            e.FeetAudioSrc.Play();
        }
    }

    public void PlayRotateSound(Entity e) {
        AudioClip ac = RandomizeRotoWalkSound(e);
        if (ac != null) {
            // The rotation speed is scaled by 0.01112 before it multiplies the clip length, and
            // the result is clamped to at least 0.9 like the move sound.
            float pitch = Mathf.Max(0.9f, ac.length * (e.RotationSpeed * 0.01112f));
            e.FeetAudioSrc.clip = ac;
            e.FeetAudioSrc.pitch = pitch;
            e.FeetAudioSrc.Play();
            // The clip plays for its length divided by the pitch; for example, a 1 s clip at pitch
            // 2 lasts 0.5 s.
            e.DelayAudioClip(e.FeetAudioSrc, ac, ac.length / pitch);
        }
    }

    public void OnEntityEnters(Entity entity) {
        onEntityEnters(this, entity);
    }

    public void OnEntityLeaves(Entity entity) {
        onEntityLeaves(this, entity);
    }

    public void OnEntityOnNearTiles(Tile nearTile, Entity entity) {
        onEntityOnNearTiles(this, nearTile, entity);
    }

    public void OnEntitySameAxesVisible(int tileDistance, Entity entity) {
        onEntitySameAxesVisible(this, tileDistance, entity);
    }

    /// <summary>
    /// Only the first WalkSound whose walkType matches is used; if that entry has no clips, null is
    /// returned even when later entries match.
    /// </summary>
    private AudioClip RandomizeRotoWalkSound(Entity e) {
        foreach (WalkSound ws in rotoWalkSounds) {
            if (ws.walkType == e.WalkType) {
                AudioClip[] acs = ws.clips;
                int acsCount = acs.Length;
                return acsCount > 0 ? acs[UnityEngine.Random.Range(0, acsCount)] : null;
            }
        }
        return null;
    }

    public Wall Wall { get; set; }
    public Entity Entity { get; set; }
    public LargeObject LargeObject { get; set; }
    public SmallObject SmallObject { get; set; }

    /// <summary>
    /// Flag that indicates that at least a single player visited
    /// this tile or not.
    /// </summary>
    public bool HasBeenVisited { get; set; }

    /// <summary>
    /// Near tiles that could be null (two dimensions for x and z).
    /// Only the center tile is guaranteed to exist.
    /// </summary>
    public Tile[,] NearTiles { get; private set; }

    public WalkSound[] RotoWalkSounds { get { return rotoWalkSounds; } set { rotoWalkSounds = value; } }

    public MaterialType MaterialType { get { return materialType; } set { materialType = value; } }

    /// <summary>
    /// Only active components block movement: any enabled entity blocks, while a large object or
    /// wall blocks only when it is not walkable.
    /// </summary>
    public bool IsWalkable {
        get {
            return
                !(Entity    && Entity.isActiveAndEnabled) &&
                !(LargeObject && LargeObject.isActiveAndEnabled && !LargeObject.IsWalkable) &&
                !(Wall      && Wall.isActiveAndEnabled && !Wall.IsWalkable);
        }
    }
}
