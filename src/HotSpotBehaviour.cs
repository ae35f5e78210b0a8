/*
 * Drives a sound-and-particle spot that plays while the player's listener is inside its trigger,
 * and during a "Logic.Concentrate" event when it belongs to the room the last crossed waypoint
 * marks as visited and lies within maxDistance. The trigger callbacks, the concentration handler
 * and a once-per-second distance check in Update all switch output through SetStatus. Meanwhile
 * the mixer group moves between the 3D effects group and the Concentration group.
 * isHotSpotTriggered is shared by these paths, so ending concentration does not silence a spot the
 * player stands in.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;
using Gartelin.BullRoarer.Runtime;

[RequireComponent(typeof(ParticleSystem))]
public class HotSpotBehaviour : StatefulMonoBehaviour
{
    [SerializeField] private AudioMixerGroup bypassMixerGroup;
    [SerializeField, Tooltip("If this hotspot is farther than this distance it won't be considered.")]
    protected float maxDistance;
    [SerializeField, Tooltip("If this hotspot is nearer than this distance it will be disabled once unconcentrated.")]
    protected float minDistance;
    [SerializeField] protected AudioSource src;
    [SerializeField] protected SpatialAudioSource spatialSrc;
    [SerializeField] protected ParticleSystem particles;
    /// <summary>
    /// Assigned in Start from the player object; Update and OnConcentrate both read it.
    /// </summary>
    protected Transform playerTrs;
    protected float concentrationDistance;
    protected bool isConcentrationEnabled, isHotSpotTriggered;
    /// <summary>
    /// Seconds since the last distance check; WaypointBehaviour also advances it.
    /// </summary>
    protected float time;

    protected virtual void Start()
    {
        playerTrs = DRADERO.KQGame.Player.transform;

        // Needs a parent transform; a parent AudioSource, when present, is routed to the bypass
        // group.
        var parentSource = transform.parent.GetComponent<AudioSource>();
        spatialSrc.IsInternauralDelayEnabled = false ;
        if (parentSource)
        {
            parentSource.outputAudioMixerGroup = bypassMixerGroup;
        }

        // Example: 10 with a source range of 25 gives 25, so the concentration range never falls
        // below the audible range.
        maxDistance = Mathf.Max(maxDistance, src.maxDistance);

        // Paired with UnRegister in OnDestroy; the handler uses playerTrs, which is assigned
        // above.
        DRADERO.Events.Register("Logic.Concentrate", OnConcentrate);
    }

    protected virtual void Update()
    {
        time += Time.deltaTime;
        // The distance check runs about once a second, roughly every 60 frames at 60 frames per
        // second.
        if (time > 1f)
        {
            time = 0f;
            var distance = Vector3.Distance(playerTrs.position, src.transform.position);
            // Near spots stop when not concentrating, and triggered spots resume once the player
            // is beyond minDistance; at exactly minDistance neither branch runs.
            if ((distance < minDistance) && (!isConcentrationEnabled) && particles.isPlaying)
            {
                SetStatus(false);
            }
            else if ((distance > minDistance) && isHotSpotTriggered && (!particles.isPlaying))
            {
                SetStatus(true);
            }
        }
    }

    protected virtual void OnTriggerEnter(Collider trigger)
    {
        var listenerFilter = trigger.GetComponentInParent<Gartelin.BullRoarer.Runtime.BullRoarerListenerFilter>();
        if (listenerFilter)
        {
            // Falls back to a child source when src is unassigned or destroyed.
            src = src ? src : GetComponentInChildren<AudioSource>();
            // While the listener is inside, output goes to the 3D effects group; OnTriggerExit
            // moves it back to the Concentration group.
            src.outputAudioMixerGroup = DRADERO.Audio.SfxGroup3D;
            isHotSpotTriggered = true;
            SetStatus(true);
        }
    }

    protected virtual void OnTriggerExit(Collider trigger)
    {
        var listenerFilter = trigger.GetComponentInParent<Gartelin.BullRoarer.Runtime.BullRoarerListenerFilter>();
        if (listenerFilter)
        {
            src.outputAudioMixerGroup = DRADERO.Audio.Concentration;
            isHotSpotTriggered = false;
            SetStatus(false);
        }
    }

    protected virtual void OnConcentrate(object[] parameters)
    {
        var isCurSegment = false;
        // parameters[0] must be a bool or the cast throws; an inactive spot treats concentration
        // as off.
        isConcentrationEnabled = (bool)parameters[0] && gameObject.activeInHierarchy;
        concentrationDistance = Vector3.Distance(playerTrs.position, transform.position);
        // Concentrating always routes to Concentration; otherwise a triggered spot keeps the 3D
        // group.
        src.outputAudioMixerGroup =
            isConcentrationEnabled ? DRADERO.Audio.Concentration : isHotSpotTriggered ? DRADERO.Audio.SfxGroup3D : DRADERO.Audio.Concentration;

        if (isConcentrationEnabled)
        {
            particles.Stop();

            {
                // With no waypoint crossed yet, every spot counts as part of the current segment.
                if (!WaypointBehaviour.lastWaypointCrossed)
                {
                    isCurSegment = true;
                }
                else
                {
                    // Otherwise the spot must appear in the last crossed waypoint's visited room,
                    // checked first in the required list and then in the optional one.
                    for (int i = 0; i < WaypointBehaviour.lastWaypointCrossed.RoomBeingVisited.Count; i++)
                    {
                        if (WaypointBehaviour.lastWaypointCrossed.RoomBeingVisited[i] == this)
                        {
                            isCurSegment = true;
                            break;
                        }
                    }
                    if (!isCurSegment)
                    {
                        for (int i = 0; i < WaypointBehaviour.lastWaypointCrossed.OptionalRoomBeingVisited.Count; i++)
                        {
                            if (WaypointBehaviour.lastWaypointCrossed.OptionalRoomBeingVisited[i] == this)
                            {
                                isCurSegment = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        // When concentration ends, isCurSegment stays false, so the spot stops unless the player
        // is inside its trigger.
        if (isCurSegment && (concentrationDistance < maxDistance))
        {
            SetStatus(true);
        }
        else if(!isHotSpotTriggered)
        {
            SetStatus(false);
        }

    }

    /// <summary>
    /// Single on/off switch used by every path: on loops and restarts sound and particles, while
    /// off stops particles and clears loop so the audio ends after its current pass rather than
    /// cutting off.
    /// </summary>
    protected void SetStatus(bool isEnabled)
    {
        if (isEnabled)
        {
            src.loop = true;
            particles.Play();
            src.Play();
            // Seeks to a random point in the clip; the 0.01 s margin keeps the time below the clip
            // length. Requires src.clip to be set.
            src.time = UnityEngine.Random.Range(0f, src.clip.length - 0.01f);
        }
        else
        {
            particles.Stop();
            src.loop = false;
        }
    }

    private void OnDestroy()
    {
        DRADERO.Events.UnRegister("Logic.Concentrate", OnConcentrate);
    }

    public override object OnSaveState()
    {
        // Index 0 is enabled, 1 active-self and 2 the trigger flag; OnLoadState reads the same
        // positions.
        return new bool[] { enabled, gameObject.activeSelf, isHotSpotTriggered};
    }

    public override void OnLoadState(object oldState)
    {
        bool[] hotSpotState = (bool[])oldState;
        enabled = hotSpotState[0];
        gameObject.SetActive(hotSpotState[1]);
        isHotSpotTriggered = hotSpotState[2];
    }
}
