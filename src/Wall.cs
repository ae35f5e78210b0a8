using System;
using UnityEngine;

/// <summary>
/// This class represents a single wall with custom properties.
/// 
/// Generally speaking, a wall is usually an object that occupies a full tile.
/// </summary>
public class Wall : MonoBehaviour {
    /// <summary>
    /// Empty array of scratch sounds.
    /// </summary>
    private static readonly AudioClip[] EMPTY_SCRATCH_SOUNDS = new AudioClip[0];

    /// <summary>
    /// Empty array of senses's textual ids.
    /// </summary>
    private static readonly string[] EMPTY_SENSE_IDS = new string[0];

    [SerializeField] private MaterialType materialType;
    [SerializeField] private string[] senseSoundIds;

    /// <summary>
    /// Determines whether a player can walk in this wall or not.
    /// </summary>
    [SerializeField] private bool isWalkable;

    /// <summary>
    /// Sound effect played whatsoever this wall gets hit (either via OnCollisionEnter or by a weapon Hit).
    /// </summary>
    [SerializeField] private AudioClip hitSound;

    [SerializeField] private AudioClip[] scratchSounds;

    private static readonly Action<Wall, Entity> onEntityInteractsNullHandler = (w, e) => { };
    private static readonly Action<Wall, Tile, Entity> onEntityOnNearTilesNullHandler = (w, et, e) => { };
    private static readonly Action<Wall, int, Entity> onEntitySameAxesVisibleNullHandler = (w, td, e) => { };

    /// <summary>
    /// Event that's triggered when an entity interacts with this wall.
    /// The entity could be either a player or a NPC.
    /// </summary>
    public event Action<Wall, Entity> onEntityInteracts = onEntityInteractsNullHandler;

    /// <summary>
    /// Event that's triggered when an entity does something while it's
    /// contained in a tile that's adjacent to the tile this wall
    /// is contained to.
    /// First parameter is this wall, second one is the entity tile
    /// and the last one is the entity that did something.
    /// </summary>
    public event Action<Wall, Tile, Entity> onEntityOnNearTiles = onEntityOnNearTilesNullHandler;

    /// <summary>
    /// Event triggered (every Update) while an entity is in the same
    /// axes of this wall.
    /// First parameter is this wall, second one is the tile distance
    /// between the wall and the entity and the last one is the
    /// entity that is visible.
    /// </summary>
    public event Action<Wall, int, Entity> onEntitySameAxesVisible = onEntitySameAxesVisibleNullHandler;

    private void Awake() {
        HotSpot = GetComponentInChildren<HotSpotBehaviour>(true);
        // Missing serialized arrays become empty so random picks can check Length without a null
        // check.
        scratchSounds = scratchSounds ?? EMPTY_SCRATCH_SOUNDS;
        senseSoundIds = senseSoundIds ?? EMPTY_SENSE_IDS;
    }

    /// <summary>
    /// Ownership is set in Start because the tile must already exist and be found by GetTile.
    /// </summary>
    private void Start() {
        RefreshOwnerships();
    }

    /// <summary>
    /// Plays a random scratch sound effect for a given player entity.
    /// </summary>
    /// <param name="src">Audio source of the player scratch sounds.</param>
    /// <param name="pe">Player entity that will produce the sound.</param>
    public void PlayPlayerScratchSound(AudioSource src, PlayerEntity pe) {
        int scratchSoundCount = ScratchSounds.Length;
        AudioClip ac = scratchSoundCount > 0 ? ScratchSounds[UnityEngine.Random.Range(0, scratchSoundCount)] : null;
        if (ac != null) {
            src.Stop();
            src.clip = ac;
            // This pitch is not clamped, unlike the tile footstep pitch.
            src.pitch = ac.length * pe.WalkSpeed;
            src.Play();
        }
    }

    /// <summary>
    /// Plays a hit sound effect for a given entity.
    /// </summary>
    /// <param name="e">Entity that will produce the sound.</param>
    public void PlayHitSound(Entity e) {
        // With no usable hit sound, a player falls back to a sense line instead.
        if (HitSound != null && HitSound.length > 0) {
            e.FrontHandsAudioSrc.Stop();
            e.FrontHandsAudioSrc.clip = HitSound;
            e.FrontHandsAudioSrc.Play();
        } else if (e.IsPlayer) {
            PlayPlayerSenseSound((PlayerEntity)e);
        }
    }

    /// <summary>
    /// Plays a random sense sound effect for a given entity.
    /// </summary>
    /// <param name="pe">Player entity that will go through this wall.</param>
    public void PlayPlayerSenseSound(PlayerEntity pe) {
        string soundId = senseSoundIds.Length > 0 ? senseSoundIds[UnityEngine.Random.Range(0, senseSoundIds.Length)] : null;
        // The wall counts as interacted even when there is no sense sound to play.
        HasBeenInteracted = true;
        if (soundId != null) {
            pe.Say(soundId, true);
        }
    }

    public void RefreshOwnerships() {
        Vector3 p = transform.position;
        int x = Mathf.RoundToInt(p.x);
        int z = Mathf.RoundToInt(p.z);
        Tile t = DRADERO.KQGame.GetTile(x, z);
        // A tile holds one wall; registering overwrites any wall already stored there.
        t.Wall = this;
    }

    public void OnEntityInteracts(Entity entity) {
        HasBeenInteracted |= entity.IsPlayer;
        onEntityInteracts(this, entity);
    }

    public void OnEntityOnNearTiles(Tile nearTile, Entity entity) {
        onEntityOnNearTiles(this, nearTile, entity);
    }

    public void OnEntitySameAxesVisible(int tileDistance, Entity entity) {
        onEntitySameAxesVisible(this, tileDistance, entity);
    }

    /// <summary>
    /// Near tiles that could be null (two dimensions for x and z).
    /// Only the center tile is guaranteed to be not null.
    /// </summary>
    public Tile[,] NearTiles {
        get {
            Vector3 p = transform.position;
            int x = Mathf.RoundToInt(p.x);
            int z = Mathf.RoundToInt(p.z);
            return DRADERO.KQGame.GetTile(x, z).NearTiles;
        }
    }

    /// <summary>
    /// Flag that indicates whether a player has interacted (even by rolling, or by sensing adjacent areas)
    /// with this wall or not.
    /// </summary>
    public bool HasBeenInteracted { get; set; }

    public HotSpotBehaviour HotSpot { get; private set; }

    public MaterialType MaterialType {
        get { return materialType; }
        set { materialType = value; }
    }

    public AudioClip[] ScratchSounds {
        get { return scratchSounds; }
        set { scratchSounds = value; }
    }

    public string[] SenseSoundIds {
        get { return senseSoundIds; }
        set { senseSoundIds = value; }
    }

    public bool IsWalkable {
        get { return isWalkable; }
        set { isWalkable = value; }
    }

    public AudioClip HitSound {
        get { return hitSound; }
        set { hitSound = value; }
    }

    public bool IsInteractable {
        get {
            KQEvent[] kqes = GetComponents<KQEvent>();
            bool isInteractable = false;
            // The wall is interactable if any active event component is still usable (reusable or
            // not ended) and has callback modes set.
            foreach (KQEvent kqe in kqes) {
                isInteractable |=
                    kqe.isActiveAndEnabled &&
                    (kqe.IsReusable || !kqe.IsEnded) &&
                    kqe.CallbackModes != 0;
            }
            return isInteractable;
        }
    }

    public bool IsHotSpot {
        get { return HotSpot && HotSpot.gameObject.activeInHierarchy; }
        set {
            if (HotSpot) {
                HotSpot.gameObject.SetActive(value);
            }
        }
    }
}
