/*
 * A pickable object that claims the single grid tile nearest its position at Start. It lets a
 * player hear a random sense line and raises pick-up and interact events for subscribers.
 * HasBeenInteracted turns true through player interaction, player pick-up or a sense sound. Its
 * saved state is only whether the GameObject is active.
 */
using System;
using static DRADERO;
using UnityEngine;

public class SmallObject : StatefulMonoBehaviour
{
    [SerializeField] private MaterialType materialType = default;
    [SerializeField] private string[] senseSoundIds = default;

    [SerializeField] private CollectMode collectMode = default;
    [SerializeField] private bool removeOnPickup = default;
    [SerializeField] private AudioClip pickUpSound = default;

    public bool HasBeenInteracted { get; set; }
    public AudioSource AudioSrc { get; private set; }
    public HotSpotBehaviour HotSpot { get; private set; }
    public AudioClip PickUpSound { get { return pickUpSound; } set { pickUpSound = value; } }

    public bool RemoveOnPickup { get { return removeOnPickup; } set { removeOnPickup = value; } }
    public CollectMode CollectMode { get { return collectMode; } set { collectMode = value; } }

    public MaterialType MaterialType { get { return materialType; } set { materialType = value; } }
    public string[] SenseSoundIds { get { return senseSoundIds; } set { senseSoundIds = value; } }


    public event Action<SmallObject, Entity> onEntityPicksUp = delegate { };
    public event Action<SmallObject, Entity> onEntityInteracts = delegate { };

    /// <summary>
    /// True when any KQEvent on this GameObject is active and enabled, reusable or not yet ended,
    /// and has nonzero CallbackModes. With none present it is false.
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
                result |= interactable.isActiveAndEnabled && (interactable.IsReusable || !interactable.IsEnded) && interactable.CallbackModes != 0;
            }

            return result;
        }
    }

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

    private void Awake()
    {
        AudioSrc = GetComponent<AudioSource>();
        HotSpot = GetComponentInChildren<HotSpotBehaviour>(true);
        // Replacing a null array lets PlayPlayerSenseSound read Length without a null check.
        senseSoundIds = senseSoundIds ?? new string[0];
    }

    private void Start()
    {
        RefreshOwnerships();
    }

    public void PlayPlayerSenseSound(PlayerEntity pe)
    {
        HasBeenInteracted = true;
        // Random.Range excludes the upper bound, so the index stays valid. An empty array gives
        // null and no line is spoken.
        var senseSoundId = senseSoundIds.Length > 0 ? senseSoundIds[UnityEngine.Random.Range(0, senseSoundIds.Length)] : null;
        if (senseSoundId != null)
        {
            pe.Say(senseSoundId, true);
        }
    }

    /// <summary>
    /// Rounds the position to the nearest tile. For example, position (2.6, 0, 3.4) claims tile (3,
    /// 3). Any SmallObject already on that tile is replaced.
    /// </summary>
    public void RefreshOwnerships()
    {
        Vector3 pos = transform.position;
        int xPos = Mathf.RoundToInt(pos.x);
        int zPos = Mathf.RoundToInt(pos.z);

        Tile tile = KQGame.GetTile(xPos, zPos);

        tile.SmallObject = this;
    }

    public void OnEntityInteracts(Entity entity)
    {
        HasBeenInteracted |= entity.IsPlayer;
        onEntityInteracts.Invoke(this, entity);
    }

    public void OnEntityPicksUp(Entity entity)
    {
        // Only a player pick-up sets HasBeenInteracted. Subscribers are notified whoever picks the
        // object up.
        HasBeenInteracted |= entity.IsPlayer;
        onEntityPicksUp.Invoke(this, entity);
    }

    #region Save & Load
    public override object OnSaveState()
    {
        // The state is a boxed bool, and OnLoadState casts it straight back.
        return gameObject.activeSelf;
    }

    public override void OnLoadState(object oldState)
    {
        gameObject.SetActive((bool)oldState);
    }
    #endregion
}
