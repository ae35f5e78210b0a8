/*
 * Extends the hotspot with a box collider on the line between two rooms, each given as a required
 * and an optional hotspot list. Crossing that collider records this waypoint in the shared static
 * lastWaypointCrossed. It then picks, from the side the player stands on, which room is visited
 * and which keeps playing, and raises the barrier child once the playing room has no active
 * hotspots. IsCompleted runs that test and caches it in isCompleted, which Update and saving read
 * without recomputing. Entering the wider trigger outside the box acts like a plain hotspot.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Hotspot between two rooms: tracks which room's hotspots are active, raises a barrier behind the
/// player once the room left behind is done, and saves which side the player took.
/// </summary>
[RequireComponent(typeof(ParticleSystem))]
public sealed class WaypointBehaviour : HotSpotBehaviour
{
    [Tooltip("The clip played once the player passes through the waypoint."), SerializeField] AudioClip waypointCrossedClip;
    [Tooltip("This list contains hotspots in the room behind the waypoint (compared to its forward)"), SerializeField, FormerlySerializedAs("hotSpotsInRoom1")] List<HotSpotBehaviour> hotSpotsBehindWaypoint;
    [Tooltip("This list contains hotspots in the room in front of the waypoint (compared to its forward)"), SerializeField, FormerlySerializedAs("hotSpotsInRoom2")] List<HotSpotBehaviour> hotSpotsInFrontOfWaypoint;
    [Tooltip("This list contains hotspots behind the waypoint that are not foundamental for the game, but add some dramatic elements"), SerializeField] List<HotSpotBehaviour> optionalHotSpotsBehindWaypoint;
    [Tooltip("This list contains hotspots in front of the waypoint that are not foundamental for the game, but add some dramatic elements"), SerializeField] List<HotSpotBehaviour> optionalHotSpotsInFrontOfWaypoint;
    [Tooltip("The collider used to notify when the player changes room"), SerializeField] BoxCollider waypointCollider;

    LargeObject invisibleBarrier;
    /// <summary>
    /// Captured once in Start; side tests compare against it.
    /// </summary>
    Vector3 wayPointForward;
    /// <summary>
    /// Until set, IsCompleted reports false.
    /// </summary>
    bool hasBeenCrossed;    
    List<HotSpotBehaviour> roomThatPlays;
    List<HotSpotBehaviour> roomBeingVisited;    
    List<HotSpotBehaviour> optionalRoomThatPlays;
    List<HotSpotBehaviour> optionalRoomBeingVisited;        
    bool isWaypointTriggered, isCompleted;
    Transform audioTrans;

    /// <summary>
    /// Shared by every hotspot; both OnConcentrate handlers read its visited room to decide which
    /// spots belong to the current segment.
    /// </summary>
    public static WaypointBehaviour lastWaypointCrossed;

    protected override void Start()
    {
        base.Start();
        wayPointForward = transform.forward;
        audioTrans = src.transform;
        // When IsStateLoaded is set, the lists and barrier from OnLoadState are kept; otherwise
        // the player is taken to be in the behind room, with the front room playing.
        if (!IsStateLoaded)
        {
            roomThatPlays = hotSpotsInFrontOfWaypoint;
            roomBeingVisited = hotSpotsBehindWaypoint;
            optionalRoomThatPlays = optionalHotSpotsInFrontOfWaypoint;
            optionalRoomBeingVisited = optionalHotSpotsBehindWaypoint;
            if (invisibleBarrier = GetComponentInChildren<LargeObject>(true))
            {
                // Found among inactive children too, and starts hidden.
                invisibleBarrier.gameObject.SetActive(false);
            }
        }
    }

    protected override void Update()
    {
        time += Time.deltaTime;

        if (time > 1f)
        {
            // A completed waypoint is silenced at each check and skips the base distance logic;
            // base.Update adds deltaTime again and resets the timer itself.
            if (isCompleted)
            {
                SetStatus(false);
                time = 0f;
            }
            else
            {
                base.Update();
            }
        }

        if (isHotSpotTriggered)
        {
            // The sound moves a quarter of the remaining way each frame toward the point on the
            // collider nearest the player; for example, 4 units away becomes 3.
            audioTrans.position = Vector3.Lerp(audioTrans.position, waypointCollider.ClosestPointOnBounds(playerTrs.position), 0.25f);
        }
        else
        {
            // Otherwise it eases back to the local origin by one eighth of the remaining way each
            // frame.
            audioTrans.localPosition = Vector3.Lerp(audioTrans.localPosition, Vector3.zero, 0.125f);
        }
    }

    protected override void OnTriggerEnter(Collider trigger)
    {
        var listenerFilter = trigger.GetComponentInParent<Gartelin.BullRoarer.Runtime.BullRoarerListenerFilter>();
        // While the barrier is up, entries are ignored entirely.
        if (invisibleBarrier && invisibleBarrier.gameObject.activeInHierarchy)
        {
            return;
        }

        if (listenerFilter)
        {
            // Overlap with the box collider marks a crossing; other entries into the trigger act
            // as a plain hotspot.
            if (waypointCollider.bounds.Intersects(trigger.bounds))
            {
                isWaypointTriggered = true;
                hasBeenCrossed = true;
                lastWaypointCrossed = this;

                // A negative dot means the player stands behind the waypoint, so the front room
                // becomes the visited one and the behind room plays; otherwise the reverse,
                // matching the defaults from Start.
                if (Vector3.Dot((playerTrs.position - transform.position).normalized, wayPointForward) < 0f)
                {
                    roomThatPlays = hotSpotsBehindWaypoint;
                    roomBeingVisited = hotSpotsInFrontOfWaypoint;
                    optionalRoomThatPlays = optionalHotSpotsBehindWaypoint;
                    optionalRoomBeingVisited = optionalHotSpotsInFrontOfWaypoint;
                }
                else
                {
                    roomThatPlays = hotSpotsInFrontOfWaypoint;
                    roomBeingVisited = hotSpotsBehindWaypoint;
                    optionalRoomThatPlays = optionalHotSpotsInFrontOfWaypoint;
                    optionalRoomBeingVisited = optionalHotSpotsBehindWaypoint;
                }
                // IsCompleted is recomputed here for the new orientation, which refreshes
                // isCompleted before the barrier reads it.
                this.SetStatus(!IsCompleted);         
                if (invisibleBarrier)
                {
                    invisibleBarrier.gameObject.SetActive(isCompleted);
                }

                DRADERO.Audio.Play2D(waypointCrossedClip, false, 0f, "WaypointCrossedSource", DRADERO.Audio.SfxGroup2D);
            }
            else
            {
                src.outputAudioMixerGroup = DRADERO.Audio.SfxGroup3D;
                isHotSpotTriggered = true;
                this.SetStatus(!IsCompleted);
            }
        }
    }

    protected override void OnTriggerExit(Collider trigger)
    {
        var listenerFilter = trigger.GetComponentInParent<Gartelin.BullRoarer.Runtime.BullRoarerListenerFilter>();
        if (listenerFilter)
        {
            // Leaving the box collider while still inside the trigger only clears the crossing
            // flag; a full exit stops the sound.
            if (isHotSpotTriggered && isWaypointTriggered)
            {
                isWaypointTriggered = false;
            }
            else if(isHotSpotTriggered)
            {
                src.outputAudioMixerGroup = DRADERO.Audio.Concentration;
                isHotSpotTriggered = false;
                this.SetStatus(false);
            }
        }
    }

    protected override void OnConcentrate(object[] parameters)
    {
        var isCurSegment = false;
        isConcentrationEnabled = (bool)parameters[0] && gameObject.activeInHierarchy;
        concentrationDistance = Vector3.Distance(playerTrs.position, transform.position);
        src.outputAudioMixerGroup =
            isConcentrationEnabled ? DRADERO.Audio.Concentration : isHotSpotTriggered ? DRADERO.Audio.SfxGroup3D : DRADERO.Audio.Concentration;

        if (isConcentrationEnabled)
        {
            particles.Stop();

            // Unlike the base handler, this waypoint counts as in the segment when it is the last
            // crossed one, and the optional lists are not checked.
            if (!lastWaypointCrossed || this == lastWaypointCrossed)
            {
                isCurSegment = true;
            }
            else
            {
                for (int i = 0; i < lastWaypointCrossed.roomBeingVisited.Count; i++)
                {
                    var hotSpot = lastWaypointCrossed.roomBeingVisited[i];
                    if (hotSpot == this)
                    {
                        isCurSegment = true;
                        break;
                    }
                }
            }
        }

        // A completed waypoint is never started by concentration.
        if (isCurSegment && (concentrationDistance < maxDistance) && !IsCompleted)
        {
            SetStatus(true);
        }
        else if(!isHotSpotTriggered)
        {
            SetStatus(false);
        }

    }

    #region Properties
    /// <summary>
    /// A disabled or inactive waypoint counts as complete, and one never crossed counts as not
    /// complete. The scan stops at the first live entry: a nested waypoint hands back its own
    /// IsCompleted, and any active hotspot means not complete. Example: [inactive spot, waypoint W]
    /// returns W's result.
    /// </summary>
    public bool IsCompleted
    {
        get
        {
            if (!isActiveAndEnabled)
            {
                isCompleted = true;
                return isCompleted;
            }
            if (!hasBeenCrossed)
            {
                isCompleted = false;
                return isCompleted;
            }

            for (int i = 0; i < roomThatPlays.Count; i++)
            {
                var hotSpot = roomThatPlays[i];
                // Null or destroyed entries are skipped, and an empty list gives true.
                if (hotSpot && hotSpot.GetType() == typeof(WaypointBehaviour))
                {
                    isCompleted = ((WaypointBehaviour)hotSpot).IsCompleted;
                    return isCompleted;
                }
                if (hotSpot && hotSpot.gameObject.activeInHierarchy)
                {
                    isCompleted = false;
                    return isCompleted;
                }
            }

            isCompleted = true;
            return isCompleted;
        }
    }

    public List<HotSpotBehaviour> RoomThatPlays
    {
        get { return roomThatPlays; }
    }

    public List<HotSpotBehaviour> RoomBeingVisited
    {
        get { return roomBeingVisited; }
    }

    public List<HotSpotBehaviour> OptionalRoomThatPlays
    {
        get { return optionalRoomThatPlays; }
    }

    public List<HotSpotBehaviour> OptionalRoomBeingVisited
    {
        get { return optionalRoomBeingVisited; }
    }
    #endregion  
  
    public override object OnSaveState()
    {
        // isRoom2 records the orientation as whether the front list is the playing one; with no
        // waypoint crossed, a default Id128 is saved.
        return new WaypointBehaviourState(
            lastWaypointCrossed ? lastWaypointCrossed.StateId : new Id128(),
            enabled, gameObject.activeSelf, isCompleted,
            hasBeenCrossed, isWaypointTriggered, roomThatPlays == hotSpotsInFrontOfWaypoint,
            invisibleBarrier ? invisibleBarrier.gameObject.activeSelf : false);
    }

    public override void OnLoadState(object oldState)
    {
        var state = (WaypointBehaviourState)oldState;
        enabled = state.isEnabled;
        gameObject.SetActive(state.isActiveSelf);
        isCompleted = state.isCompleted;
        hasBeenCrossed = state.hasBeenCrossed;
        isWaypointTriggered = state.isWaypointTriggered;
        // Rebuilds all four lists from isRoom2, the inverse of the test in OnSaveState.
        roomThatPlays = state.isRoom2 ? hotSpotsInFrontOfWaypoint : hotSpotsBehindWaypoint;
        roomBeingVisited = state.isRoom2 ? hotSpotsBehindWaypoint : hotSpotsInFrontOfWaypoint;
        optionalRoomThatPlays = state.isRoom2 ? optionalHotSpotsInFrontOfWaypoint : optionalHotSpotsBehindWaypoint;
        optionalRoomBeingVisited = state.isRoom2 ? optionalHotSpotsBehindWaypoint : optionalHotSpotsInFrontOfWaypoint;
        // Each loaded waypoint compares its own id, so only the matching one restores the static
        // reference.
        if (StateId == state.lastWaypointCrossed)
        {
            lastWaypointCrossed = this;
        }
        // Found here as well, since Start skips the lookup when state was loaded.
        if (invisibleBarrier = GetComponentInChildren<LargeObject>(true))
        {
            invisibleBarrier.gameObject.SetActive(state.isBarrierActive);
        }
    }

    /// <summary>
    /// Field order mirrors the constructor; all fields are readonly and set only there.
    /// </summary>
    [System.Serializable]
    struct WaypointBehaviourState
    {
        public readonly Id128 lastWaypointCrossed;
        public readonly bool isEnabled, isActiveSelf, isCompleted, hasBeenCrossed, isWaypointTriggered, isRoom2, isBarrierActive;

        public WaypointBehaviourState(
            Id128 lastWaypointCrossed,
            bool isEnabled,
            bool isActiveSelf,
            bool isCompleted,
            bool hasBeenCrossed,
            bool isWaypointTriggered,
            bool isRoom2,
            bool isBarrierActive)
        {
            this.lastWaypointCrossed = lastWaypointCrossed;
            this.isEnabled = isEnabled;
            this.isActiveSelf = isActiveSelf;
            this.isCompleted = isCompleted;
            this.hasBeenCrossed = hasBeenCrossed;
            this.isWaypointTriggered = isWaypointTriggered;
            this.isRoom2 = isRoom2;
            this.isBarrierActive = isBarrierActive;
        }
    }
}
