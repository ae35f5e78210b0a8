/*
 * A scene object that covers a rectangle of grid tiles and claims each of those tiles at Start. It
 * plays feet, hand, scratch and spoken sounds for entities that walk on, turn on, bump into or
 * scratch against it, and it passes enter, leave and interact notices on to event subscribers.
 * Awake caches the AudioSource and the HotSpotBehaviour child, and it swaps null sound arrays for
 * shared empty ones so the random-pick code can read Length without null checks. Saving and
 * loading round-trip the transform, the first child's rotation, walkability and the active flag
 * through a private serializable struct.
 */
using System;
using static DRADERO;
using UnityEngine;

public class LargeObject : StatefulMonoBehaviour
{
    [SerializeField] private MaterialType materialType = default;
    [SerializeField] private string[] senseSoundIds = default;
    [SerializeField] private bool isWalkable = default;
    [SerializeField] private AudioClip hitSound = default;
    /// <summary>
    /// RandomizeRotoWalkSound uses only the first entry whose walkType equals the entity's
    /// WalkType, so a later entry with the same walkType is never played.
    /// </summary>
    [SerializeField] private WalkSound[] rotoWalkSounds = default;
    [SerializeField] private AudioClip[] scratchSounds = default;

    public bool HasBeenInteracted { get; set; }
    public AudioSource AudioSrc { get; private set; }
    public HotSpotBehaviour HotSpot { get; private set; }

    /// <summary>
    /// Each event starts with an empty delegate, so the Invoke calls in the OnEntity methods need
    /// no null check when nothing has subscribed.
    /// </summary>
    public event Action<LargeObject, Entity> onEntityEnters = delegate { };
    public event Action<LargeObject, Entity> onEntityLeaves = delegate { };
    public event Action<LargeObject, Entity> onEntityInteracts = delegate { };

    public AudioClip[] ScratchSounds { get { return scratchSounds; } set { scratchSounds = value; } }
    public WalkSound[] RotoWalkSounds { get { return rotoWalkSounds; } set { rotoWalkSounds = value; } }
    public AudioClip HitSound { get { return hitSound; } set { hitSound = value; } }
    public string[] SenseSoundIds { get { return senseSoundIds; } set { senseSoundIds = value; } }

    public bool IsWalkable { get { return isWalkable; } set { isWalkable = value; } }
    public MaterialType MaterialType { get { return materialType; } set { materialType = value; } }

    /// <summary>
    /// True when at least one KQEvent on this same GameObject is active and enabled, is reusable or
    /// not yet ended, and has nonzero CallbackModes. With no KQEvent components the result is
    /// false. Each read calls GetComponents and gets a new array.
    /// </summary>
    public bool IsInteractable
    {
        get
        {
            KQEvent[] interactables = GetComponents<KQEvent>();
            KQEvent interactable;

            bool result = false;
            for (int i = 0; i < interactables.Length; i++)
            {
                interactable = interactables[i];
                // The |= keeps the result true once any component qualifies, and the loop still
                // checks every remaining component.
                result |= interactable.isActiveAndEnabled && (interactable.IsReusable || !interactable.IsEnded) && interactable.CallbackModes != 0;
            }

            return result;
        }
    }

    /// <summary>
    /// Reads or toggles the active state of the HotSpot child found in Awake. With no such child,
    /// the getter returns false and the setter does nothing.
    /// </summary>
    public bool IsHotSpot
    {
        get
        {
            return HotSpot && HotSpot.gameObject.activeInHierarchy;
        }
        set
        {
            if (HotSpot)
                HotSpot.gameObject.SetActive(value);
        }
    }

    private static readonly WalkSound[] EMPTY_WALK_SOUND = new WalkSound[0];
    private static readonly AudioClip[] EMPTY_SCRATCH_SOUNDS = new AudioClip[0];
    private static readonly string[] EMPTY_SENSE_IDS = new string[0];

    private void Awake()
    {
        AudioSrc = GetComponent<AudioSource>();
        // Passing true includes inactive children, so a hot spot that starts disabled is still
        // found and the IsHotSpot setter can turn it on later.
        HotSpot = GetComponentInChildren<HotSpotBehaviour>(true);

        // After this point the three sound arrays are never null, unless a property setter assigns
        // null to them later.
        rotoWalkSounds = rotoWalkSounds ?? EMPTY_WALK_SOUND;
        scratchSounds = scratchSounds ?? EMPTY_SCRATCH_SOUNDS;
        senseSoundIds = senseSoundIds ?? EMPTY_SENSE_IDS;
    }

    private void Start()
    {
        RefreshOwnerships();
    }

    /// <summary>
    /// Plays a step or rotation sound according to the type of entity that calls the command.
    /// </summary>
    /// <param name="e">The entity that calls this method.</param>
    public void PlayMoveSound(Entity e)
    {
        // Null when no WalkSound matches the entity's WalkType or the matching entry has no clips.
        // In that case nothing is played.
        AudioClip stepSound = RandomizeRotoWalkSound(e);

        if (stepSound != null)
        {
            e.FeetAudioSrc.clip = stepSound;
            // Pitch is the clip length times WalkSpeed, with a floor of 0.9. For a 0.5 s clip,
            // WalkSpeed 3 gives pitch 1.5, and WalkSpeed 1 gives 0.5, which is raised to 0.9.
            e.FeetAudioSrc.pitch = Mathf.Max(.9f, stepSound.length * (e.WalkSpeed));
            e.FeetAudioSrc.Play();
        }
    }

    /// <summary>
    /// Plays a step or rotation sound according to the type of entity that calls the command.
    /// </summary>
    /// <param name="e">The entity that calls this method.</param>
    public void PlayRotateSound(Entity e)
    {
        //PLAY ROTATION SOUND
        AudioClip rotateSound = RandomizeRotoWalkSound(e);
        if (rotateSound != null)
        {
            // RotationSpeed is scaled by 0.01112 first. With RotationSpeed 180 and a 0.5 s clip,
            // 180 × 0.01112 = 2.0016 and × 0.5 = 1.0008, so the pitch is about 1.0. Pitch is never
            // below 0.9.
            var pitch = Mathf.Max(.9f, rotateSound.length * (e.RotationSpeed * 0.01112f));
            e.FeetAudioSrc.clip = rotateSound;
            e.FeetAudioSrc.pitch = pitch;
            e.FeetAudioSrc.Play();
            // Passes the clip's real play time at this pitch, length / pitch. For the example
            // above that is 0.5 / 1.0008 ≈ 0.4996 s.
            e.DelayAudioClip(e.FeetAudioSrc, rotateSound, rotateSound.length / pitch);
        }
    }

    /// <summary>
    /// Plays a scratch sound according to the object type for the player character.
    /// </summary>
    /// <param name="src">The player scratch source.</param>
    /// <param name="pe">The player.</param>
    public void PlayPlayerScratchSound(AudioSource src, PlayerEntity pe)
    {
        int len = ScratchSounds.Length;
        // Random.Range with int arguments leaves out the upper bound, so the index stays in
        // 0..len-1. An empty array gives null and nothing plays.
        AudioClip scratchSound = len > 0 ? ScratchSounds[UnityEngine.Random.Range(0, len)] : null;

        if (scratchSound != null)
        {
            src.Stop();
            src.clip = scratchSound;
            // Unlike the walk and rotate sounds, this pitch has no floor, so a short clip at a low
            // WalkSpeed plays at a very low pitch.
            src.pitch = scratchSound.length * pe.WalkSpeed;
            src.Play();
        }
    }

    /// <summary>
    /// Plays a hit sound when an entity collides the object.
    /// </summary>
    /// <param name="e">The entity that collides the object.</param>
    public void PlayHitSound(Entity e)
    {
        // The hit sound plays only if one is assigned and its length is above zero. Otherwise a
        // player falls back to a sense sound and other entities get no sound.
        if (HitSound != null && HitSound.length > 0)
        {
            e.FrontHandsAudioSrc.Stop();
            e.FrontHandsAudioSrc.clip = HitSound;
            e.FrontHandsAudioSrc.Play();
        }
        else if (e.IsPlayer)
        {
            PlayPlayerSenseSound((PlayerEntity)e);
        }
    }

    /// <summary>
    /// The object is marked as interacted even when there are no sense ids. With ids present, one
    /// is picked at random and passed to Say.
    /// </summary>
    public void PlayPlayerSenseSound(PlayerEntity pe)
    {
        string senseSoundId = senseSoundIds.Length > 0 ? senseSoundIds[UnityEngine.Random.Range(0, senseSoundIds.Length)] : null;
        HasBeenInteracted = true;
        if (senseSoundId != null)
        {
            pe.Say(senseSoundId, true);
        }
    }

    /// <summary>
    /// Claims every tile whose integer coordinates fall inside the footprint. The footprint is the
    /// BoxCollider's world bounds when there is one. Otherwise it is a flat box centred on the
    /// position, sized by localScale, with x and z swapped when the yaw, rounded mod 180, is 45 or
    /// more. For example, yaw 90 gives 90 ≥ 45, so the size is (scale.z, 0, scale.x).
    /// </summary>
    public void RefreshOwnerships()
    {
        Transform trs = transform;
        var boxCollider = GetComponent<BoxCollider>();
        var bounds = (boxCollider) ? boxCollider.bounds : new Bounds(trs.position, Mathf.RoundToInt(trs.rotation.eulerAngles.y) % 180 < 45 ? new Vector3(trs.localScale.x, 0, trs.localScale.z) : new Vector3(trs.localScale.z, 0, trs.localScale.x));

        // Min is rounded up and max is rounded down, so only coordinates fully inside the box
        // count. For a centre of (2, 0, 3) and size (3, 0, 1), x runs 1..3 and z is only 3. For a
        // footprint from 1.2 to 1.8, the ceiling is 2 and the floor is 1, so no tile is claimed.
        int xMin = Mathf.CeilToInt(bounds.min.x);
        int xMax = Mathf.FloorToInt(bounds.max.x);

        for (int x = xMin; x <= xMax; x++)
        {
            int zMin = Mathf.CeilToInt(bounds.min.z);
            int zMax = Mathf.FloorToInt(bounds.max.z);

            for (int z = zMin; z <= zMax; z++)
            {
                // Overwrites whatever LargeObject the tile held before.
                KQGame.GetTile(x, z).LargeObject = this;
            }
        }
    }

    public void OnEntityEnters(Entity entity)
    {
        onEntityEnters.Invoke(this, entity);
    }

    public void OnEntityLeaves(Entity entity)
    {
        onEntityLeaves.Invoke(this, entity);
    }

    public void OnEntityInteracts(Entity entity)
    {
        // The |= means only a player sets the flag, and a non-player interaction never clears it.
        HasBeenInteracted |= entity.IsPlayer;
        onEntityInteracts.Invoke(this, entity);
    }

    private AudioClip RandomizeRotoWalkSound(Entity e)
    {
        foreach (WalkSound ws in rotoWalkSounds)
        {
            if (ws.walkType == e.WalkType)
            {
                var clips = ws.clips;
                return clips.Length > 0 ? clips[UnityEngine.Random.Range(0, clips.Length)] : null;
            }
        }

        return null;
    }

    #region Save & Load
    /// <summary>
    /// A snapshot built by OnSaveState and read back by OnLoadState. The rotations and position are
    /// world-space values.
    /// </summary>
    [Serializable]
    private struct LargeObjectState
    {
        public readonly Quaternion rotation;
        public readonly Quaternion childRotation;
        public readonly Vector3 position;
        public readonly bool isWalkable;
        public readonly bool isObjectActiveSelf;

        public LargeObjectState(Quaternion rotation, Quaternion childRotation, Vector3 position, bool isWalkable, bool isObjectActiveSelf)
        {
            this.rotation = rotation;
            this.childRotation = childRotation;
            this.position = position;
            this.isWalkable = isWalkable;
            this.isObjectActiveSelf = isObjectActiveSelf;
        }
    }

    public override object OnSaveState()
    {
        var trs = transform;
        // Needs at least one child, because GetChild(0) throws when the transform has none.
        return new LargeObjectState(trs.rotation, trs.GetChild(0).rotation, trs.position, IsWalkable, gameObject.activeSelf);
    }

    public override void OnLoadState(object oldState)
    {
        var trs = transform;
        // oldState must be the LargeObjectState returned by OnSaveState. Any other type throws
        // InvalidCastException here.
        LargeObjectState state = (LargeObjectState)oldState;
        gameObject.SetActive(state.isObjectActiveSelf);
        trs.position = state.position;
        trs.rotation = state.rotation;
        IsWalkable = state.isWalkable;
        trs.GetChild(0).rotation = state.childRotation;
    }
    #endregion
}
