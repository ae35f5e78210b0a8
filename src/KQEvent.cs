/*
 * Runs a game event attached to a tile, wall, large object, small object or entity. Start
 * subscribes handler methods to that component's callbacks according to the callbackModes flags.
 * Each handler checks enabled state, execution, reuse, cooldown and allowed triggerers before
 * starting MainHandler through KQGame.StartKQEvent. MainHandler waits for the required previous
 * events to end, waits out the delay, then runs the subclass's KQEventHandler with a
 * KQEventsParams bundle describing who triggered it and where. NotifyEnd records the outcome and
 * end time and starts the success or failure chained events with the same parameters, and save and
 * load keep only enabled and IsEnded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using static DRADERO;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Base class for events throughout the game.
/// </summary>
public abstract class KQEvent : StatefulMonoBehaviour {

    ////////////////////////////////////
    //            Constants           //
    ////////////////////////////////////

    private static readonly Entity[] EMPTY_TRIGGERERS = new Entity[0];
    /// <summary>
    /// Shared zero-length arrays that Start puts in place of null serialized arrays, so the loops
    /// in MainHandler and NotifyEnd and the HashSet constructor never receive null.
    /// </summary>
    private static readonly KQEvent[] EMPTY_EVENTS = new KQEvent[0];



    ////////////////////////////////////
    //              Enums             //
    ////////////////////////////////////

    /// <summary>
    /// Represents how the event can be notified once.
    /// </summary>
    [Flags]
    public enum KQEventCallbackModes {
        /// <summary>
        /// Values are distinct powers of two so they combine; for example OnEntityEnters |
        /// OnEntityInteracts is 1 + 32 = 33, and Register then subscribes to both callbacks.
        /// </summary>
        OnEntityEnters = 1 << 0,
        OnEntityLeaves = 1 << 1,
        OnEntityOnNearTiles = 1 << 2,
        /// <summary>
        /// Handlers for this mode also require the reported tileDistance to be at most
        /// axisMaxTileDistance.
        /// </summary>
        OnEntitySameAxesVisible = 1 << 3,
        OnEntityPicksUp = 1 << 4,
        OnEntityInteracts = 1 << 5
    }



    ////////////////////////////////////
    //              Fields            //
    ////////////////////////////////////

    /// <summary>
    /// Specifies how this event can be triggered. Can be a combination of multiple choices.
    /// </summary>
    [SerializeField]
    [Tooltip("Specifies how this event can be triggered. Can be a combination of multiple choices.")]
    protected KQEventCallbackModes callbackModes;

    /// <summary>
    /// If enabled, this event will automatically notify when it's over, with a successful return value.
    /// </summary>
    [SerializeField]
    [Tooltip("If enabled, this event will automatically notify when it's over, with a successful return value.")]
    protected bool autoNotifyEnd = true;

    /// <summary>
    /// If enabled, this event can be reused again once callbackModes requirements have been met.
    /// </summary>
    [SerializeField]
    [Tooltip("If enabled, this event can be reused again once callbackModes requirements have been met.")]
    protected bool isReusable;

    /// <summary>
    /// If enabled, this event can be triggered only by the player.
    /// </summary>
    [SerializeField]
    [Tooltip("If enabled, this event can be triggered only by the player.")]
    protected bool isPlayerOnly;

    /// <summary>
    /// If callbackModes is set to OnEntitySameAxesVisible, it specifies the maximum tile distance the event is triggered.
    /// </summary>
    [SerializeField]
    [Tooltip("If callbackModes is set to OnEntitySameAxesVisible, it specifies the maximum tile distance the event is triggered.")]
    protected int axisMaxTileDistance;

    /// <summary>
    /// Specifies the delay in seconds of this event before it gets triggered.
    /// </summary>
    [SerializeField]
    [Tooltip("Specifies the delay in seconds of this event before it gets triggered.")]
    protected float delay;

    /// <summary>
    /// Specifies how much time needs to pass from the end of this event until it can be triggered again.
    /// </summary>
    [SerializeField]
    [Tooltip("Specifies how much time needs to pass from the end of this event until it can be triggered again.")]
    protected float coolDown;

    /// <summary>
    /// Specifies a list of entities that can trigger this event.
    /// If IsPlayerOnly is enabled or the list is empty, this parameter is ignored.
    /// </summary>
    [SerializeField]
    [Tooltip("Specifies a list of entities that can trigger this event. If IsPlayerOnly is enabled or the list is empty, this parameter is ignored.")]
    private Entity[] triggerEntities;

    /// <summary>
    /// All of these events must be completed before the current one can start, regardless of whether these events terminate with a success or failure.
    /// </summary>
    [SerializeField]
    [Tooltip("All of these events must be completed before the current one can start, regardless of whether these events terminate with a success or failure.")]
    protected KQEvent[] requiredPreviousEvents;

    /// <summary>
    /// All these events will be automatically fired once the current one has terminated with a success.
    /// </summary>
    [SerializeField]
    [Tooltip("All these events will be automatically fired once the current one has terminated with a success.")]
    protected KQEvent[] successChainedEvents;

    /// <summary>
    /// All these events will be automatically fired once the current one has terminated with a failure.
    /// </summary>
    [SerializeField]
    [Tooltip("All these events will be automatically fired once the current one has terminated with a failure.")]
    protected KQEvent[] failureChainedEvents;

    // Used internally only
    protected HashSet<Entity> triggerers;

    /// <summary>
    /// Time.time recorded by the last NotifyEnd, compared in the strict test Time.time - endTime
    /// &gt; coolDown. Start sets it to -9999 so the first trigger passes for any coolDown below
    /// Time.time + 9999 seconds.
    /// </summary>
    private float endTime;
    /// <summary>
    /// Handle returned by KQGame.StartKQEvent for the most recent run started from this instance,
    /// including chained events this instance launched in NotifyEnd; exposed through
    /// EventCoroutine.
    /// </summary>
    private Coroutine eventCoroutine;

    /// <summary>
    /// Parameters of the current run, built in MainHandler just before KQEventHandler and read by
    /// NotifyEnd to pass the same data on to chained events.
    /// </summary>
    private KQEventsParams currentParams;

    /// <summary>
    /// Subclasses overriding Start must call this base version. Without it nothing is registered
    /// and triggerers stays null, which NotifyEnd treats as not allowed and which makes this
    /// event's own handlers throw on triggerers.Count when it is not player-only.
    /// </summary>
    protected virtual void Start() {

        triggerEntities = triggerEntities == null ? EMPTY_TRIGGERERS : triggerEntities;
        requiredPreviousEvents = requiredPreviousEvents == null ? EMPTY_EVENTS : requiredPreviousEvents;
        successChainedEvents = successChainedEvents == null ? EMPTY_EVENTS : successChainedEvents;
        failureChainedEvents = failureChainedEvents == null ? EMPTY_EVENTS : failureChainedEvents;

        endTime = -9999f;
        // Duplicates in triggerEntities collapse in the set; an empty set means any entity may
        // trigger, because the handlers test Count == 0 before Contains.
        triggerers = new HashSet<Entity>(triggerEntities);

        // Subscribes using the flags set in the inspector; a flag whose matching component is
        // missing only logs a warning and adds no subscription.
        Register(callbackModes);
    }

    /// <summary>
    /// Registers this event to the respectives entities' callback events based on the current flags.
    /// </summary>
    /// <param name="callbackModes"></param>
    public void Register(KQEventCallbackModes callbackModes) {
        // Each flag below is tested on its own, so one call can produce several subscriptions. Per
        // flag, components are tried in a fixed order and only the first found is used; for
        // OnEntityEnters a Tile wins over a LargeObject on the same GameObject. Calling this again
        // with a flag already registered adds the handler a second time, since += on a delegate
        // does not skip duplicates.
        this.callbackModes = callbackModes;

        Tile tile;

        if ((this.callbackModes & KQEventCallbackModes.OnEntityEnters) == KQEventCallbackModes.OnEntityEnters) {
            // The assignment inside the condition relies on Unity's implicit bool conversion of
            // the component, which is false when GetComponent found nothing.
            if (tile = GetComponent<Tile>()) {
                tile.onEntityEnters += TileOnEntityEnters;

            } else {
                var largeObject = GetComponent<LargeObject>();
                if (largeObject) {
                    largeObject.onEntityEnters += LargeObjectOnEntityEnters;

                } else {
                    Debug.LogWarning("OnEntityEnters is not a valid callback mode for the attached object", this);
                }
            }
        }

        if ((this.callbackModes & KQEventCallbackModes.OnEntityLeaves) == KQEventCallbackModes.OnEntityLeaves) {
            if (tile = GetComponent<Tile>()) {
                tile.onEntityLeaves += TileOnEntityLeaves;

            } else {
                var largeObject = GetComponent<LargeObject>();
                if (largeObject) {
                    largeObject.onEntityLeaves += LargeObjectOnEntityLeaves;

                } else {
                    Debug.LogWarning("OnEntityLeaves is not a valid callback mode for the attached object", this);
                }
            }
        }

        Wall wall;
        Entity entity;
        // Near-tile notifications can come from a Tile, a Wall or an Entity, tried in that order.
        if ((this.callbackModes & KQEventCallbackModes.OnEntityOnNearTiles) == KQEventCallbackModes.OnEntityOnNearTiles) {
            if (tile = GetComponent<Tile>()) {
                tile.onEntityOnNearTiles += TileOnEntityOnNearTiles;

            } else if (wall = GetComponent<Wall>()) {
                wall.onEntityOnNearTiles += WallOnEntityOnNearTiles;

            } else if (entity = GetComponent<Entity>()) {
                entity.onEntityOnNearTiles += EntityOnEntityOnNearTiles;

            } else {
                Debug.LogWarning("OnEntityNearTiles is not a valid callback mode for the attached object", this);
            }
        }

        if ((this.callbackModes & KQEventCallbackModes.OnEntitySameAxesVisible) == KQEventCallbackModes.OnEntitySameAxesVisible) {
            if (tile = GetComponent<Tile>()) {
                tile.onEntitySameAxesVisible += TileOnEntitySameAxesVisible;

            } else if (wall = GetComponent<Wall>()) {
                wall.onEntitySameAxesVisible += WallOnEntitySameAxesVisible;

            } else if (entity = GetComponent<Entity>()) {
                entity.onEntitySameAxesVisible += EntityOnEntitySameAxesVisible;

            } else {
                Debug.LogWarning("OnEntitySameAxesVisible is not a valid callback mode for the attached object", this);
            }
        }

        SmallObject smallObject;
        if ((this.callbackModes & KQEventCallbackModes.OnEntityPicksUp) == KQEventCallbackModes.OnEntityPicksUp) {
            if (smallObject = GetComponent<SmallObject>()) {
                smallObject.onEntityPicksUp += SmallObjectOnEntityPicksUp;

            } else {
                Debug.LogWarning("OnEntityPicksUp is not a valid callback mode for the attached object", this);
            }
        }

        // Interaction tries Wall, then LargeObject, then SmallObject, then Entity; a Tile is not a
        // source for this mode.
        if ((this.callbackModes & KQEventCallbackModes.OnEntityInteracts) == KQEventCallbackModes.OnEntityInteracts) {
            if (wall = GetComponent<Wall>()) {
                wall.onEntityInteracts += WallOnEntityInteracts;

            } else {
                var largeObject = GetComponent<LargeObject>();
                if (largeObject) {
                    largeObject.onEntityInteracts += LargeObjectOnEntityInteracts;

                } else if (smallObject = GetComponent<SmallObject>()) {
                    smallObject.onEntityInteracts += SmallObjectOnEntityInteracts;

                } else if (entity = GetComponent<Entity>()) {
                    entity.onEntityInteracts += EntityOnEntityInteracts;

                } else {
                    Debug.LogWarning("OnEntityInteracts is not a valid callback mode for the attached object", this);
                }
            }
        }
    }

    /// <summary>
    /// Unregisters this event from the respectives entities' callback events based on the current flags.
    /// </summary>
    /// <param name="callbackModes"></param>
    public void Unregister(KQEventCallbackModes callbackModes) {
        // Removal mirrors Register's lookup order, so it detaches from the same component Register
        // chose as long as the GameObject's components are unchanged. Unlike Register, a missing
        // component is skipped without a warning.
        this.callbackModes = callbackModes;

        Tile tile;

        if ((this.callbackModes & KQEventCallbackModes.OnEntityEnters) == KQEventCallbackModes.OnEntityEnters) {
            if (tile = GetComponent<Tile>()) {
                tile.onEntityEnters -= TileOnEntityEnters;

            } else {
                var largeObject = GetComponent<LargeObject>();
                if (largeObject) {
                    largeObject.onEntityEnters -= LargeObjectOnEntityEnters;
                }
            }
        }

        if ((this.callbackModes & KQEventCallbackModes.OnEntityLeaves) == KQEventCallbackModes.OnEntityLeaves) {
            if (tile = GetComponent<Tile>()) {
                tile.onEntityLeaves -= TileOnEntityLeaves;

            } else {
                var largeObject = GetComponent<LargeObject>();
                if (largeObject) {
                    largeObject.onEntityLeaves -= LargeObjectOnEntityLeaves;
                }
            }
        }

        Wall wall;
        Entity entity;
        if ((this.callbackModes & KQEventCallbackModes.OnEntityOnNearTiles) == KQEventCallbackModes.OnEntityOnNearTiles) {
            if (tile = GetComponent<Tile>()) {
                tile.onEntityOnNearTiles -= TileOnEntityOnNearTiles;

            } else if (wall = GetComponent<Wall>()) {
                wall.onEntityOnNearTiles -= WallOnEntityOnNearTiles;

            } else if (entity = GetComponent<Entity>()) {
                entity.onEntityOnNearTiles -= EntityOnEntityOnNearTiles;
            }
        }

        if ((this.callbackModes & KQEventCallbackModes.OnEntitySameAxesVisible) == KQEventCallbackModes.OnEntitySameAxesVisible) {
            if (tile = GetComponent<Tile>()) {
                tile.onEntitySameAxesVisible -= TileOnEntitySameAxesVisible;

            } else if (wall = GetComponent<Wall>()) {
                wall.onEntitySameAxesVisible -= WallOnEntitySameAxesVisible;

            } else if (entity = GetComponent<Entity>()) {
                entity.onEntitySameAxesVisible -= EntityOnEntitySameAxesVisible;
            }
        }

        SmallObject smallObject;
        if ((this.callbackModes & KQEventCallbackModes.OnEntityPicksUp) == KQEventCallbackModes.OnEntityPicksUp) {
            if (smallObject = GetComponent<SmallObject>()) {
                smallObject.onEntityPicksUp -= SmallObjectOnEntityPicksUp;
            }
        }

        if ((this.callbackModes & KQEventCallbackModes.OnEntityInteracts) == KQEventCallbackModes.OnEntityInteracts) {
            if (wall = GetComponent<Wall>()) {
                wall.onEntityInteracts -= WallOnEntityInteracts;

            } else {
                var largeObject = GetComponent<LargeObject>();
                if (largeObject) {
                    largeObject.onEntityInteracts -= LargeObjectOnEntityInteracts;

                } else if (smallObject = GetComponent<SmallObject>()) {
                    smallObject.onEntityInteracts -= SmallObjectOnEntityInteracts;

                } else if (entity = GetComponent<Entity>()) {
                    entity.onEntityInteracts -= EntityOnEntityInteracts;
                }
            }
        }
    }

    /// <summary>
    /// OVERRIDEABLE METHOD. The subclass implementing this method is the event meant to be executed
    ///  during the code yields to its caller when the event is triggered.
    /// </summary>
    /// <param name="args"></param>
    /// <returns></returns>
    protected abstract IEnumerator KQEventHandler(KQEventsParams args);

    /// <summary>
    /// Runs one triggering of the event as a coroutine. Order matters: IsExecuting is raised first
    /// so triggers arriving during the waits are rejected. Required events are awaited next, then
    /// the delay, and only then does the subclass logic run.
    /// </summary>
    private IEnumerator MainHandler(
        Entity entity,
        Entity target,
        Tile eventTile,
        Tile stompedTile,
        Wall wall,
        LargeObject largeObject,
        SmallObject smallObject,
        int tileDistance) {

        // One instance is reused for every wait in the polling loop below rather than allocating a
        // new one per pass.
        var waitForFixedUpdate = new WaitForFixedUpdate();

        IsExecuting = true;
        IsSuccessful = false;

        //Wait until all required events have finished
        bool isEventChainSuccessful = true;
        // Polled once per fixed update until every required previous event reports IsEnded; with
        // an empty array canStart is true on the first pass and no frame is waited.
        var canStart = false;
        while (!canStart) {
            canStart = true;
            for (var i = requiredPreviousEvents.Length - 1; i >= 0; --i) {
                canStart &= requiredPreviousEvents[i].IsEnded;
            }

            if (canStart) {
                // Once all have ended, reusable required events get IsEnded cleared, so the next
                // run of this event waits for them to end again. isEventChainSuccessful is the AND
                // of their outcomes: two required events ending true and false give false, and no
                // required events give true.
                for (var i = requiredPreviousEvents.Length - 1; i >= 0; --i) {
                    var requiredEvent = requiredPreviousEvents[i];
                    if (requiredEvent.IsReusable) {
                        requiredEvent.IsEnded = false;
                    }
                    isEventChainSuccessful &= requiredEvent.IsSuccessful;
                }

            } else {
                yield return waitForFixedUpdate;
            }
        }

        //If there's a delay, wait until it's finished
        for (var t = delay; t > 0; t -= Time.deltaTime) {
            // Each pass waits one frame and subtracts that frame's deltaTime. With delay 0.5 and
            // frames of 0.2 s, t goes 0.5, 0.3, 0.1, -0.1, so three frames are waited; a delay of
            // zero or less waits none.
            yield return null;
        }

        //Execute the main handler, which is the event logic
        if (this) {
            // The enclosing check uses Unity's overloaded bool on this component, which is false
            // once it has been destroyed. In that case neither the handler nor NotifyEnd runs, so
            // IsExecuting stays true.
            currentParams = new KQEventsParams(entity, target, eventTile, stompedTile, wall, largeObject, smallObject, tileDistance, isEventChainSuccessful);
            // Yielding the nested enumerator makes this coroutine resume only after KQEventHandler
            // has finished.
            yield return KQEventHandler(currentParams);

            //Notify that the event has ended if it's globally allowed to do so
            if (autoNotifyEnd) {
                // With autoNotifyEnd off, the subclass must call NotifyEnd itself. Until it does,
                // IsExecuting stays true and every direct trigger and chained start of this event
                // is refused.
                NotifyEnd(true);
            }
        }
    }

    /// <summary>
    /// Notifies when the event has ended.
    /// Sets the end property to the current parameter value and notifies any chained event.
    /// </summary>
    /// <param name="isSuccessful"></param>
    protected void NotifyEnd(bool isSuccessful) {
        // Chained events receive this run's trigger data through currentParams, so this is meant
        // to be called after MainHandler has built them.
        var ps = currentParams;

        IsSuccessful = isSuccessful;
        IsExecuting = false;
        IsEnded = true;
        // Recorded for the cooldown test: a reusable event with coolDown 2 that ends at 10.0 can
        // start again only once Time.time exceeds 12.0.
        endTime = Time.time;

        if (IsSuccessful) {
            foreach (var ev in successChainedEvents) {
                // A chained event starts only if it is enabled, not running, not yet ended or
                // reusable, and past its own cooldown. Unlike the direct handlers,
                // gameObject.activeSelf and axisMaxTileDistance are not checked here.
                var canExecute = ev.enabled && !ev.IsExecuting && (!ev.IsEnded || ev.isReusable) && isSuccessful && Time.time - ev.endTime > ev.coolDown;

                // && binds tighter than ||. For a player-only event the entity must be the player;
                // otherwise the set must be empty or contain the entity. An event whose Start never
                // ran (disabled or on an inactive object) has no set yet and is skipped.
                var allowedTriggerer = ev.triggerers != null && (ev.isPlayerOnly && ps.entity.IsPlayer || !ev.isPlayerOnly && (ev.triggerers.Count == 0 || ev.triggerers.Contains(ps.entity)));
                if (canExecute && allowedTriggerer) {
                    // The chained event runs its own MainHandler, so it still waits for its own
                    // required events and delay. The returned handle is stored in this instance's
                    // eventCoroutine.
                    eventCoroutine = KQGame.StartKQEvent(ev.MainHandler(ps.entity, ps.target, ps.eventTile, ps.stompedTile, ps.wall, ps.largeObject, ps.smallObject, ps.tileDistance));
                }
            }

        } else {
            // Same rules as the success branch, applied to failureChainedEvents.
            foreach (var ev in failureChainedEvents) {
                var canExecute = ev.enabled && !ev.IsExecuting && (!ev.IsEnded || ev.isReusable) && !isSuccessful && Time.time - ev.endTime > ev.coolDown;

                var allowedTriggerer = ev.triggerers != null && (ev.isPlayerOnly && ps.entity.IsPlayer || !ev.isPlayerOnly && (ev.triggerers.Count == 0 || ev.triggerers.Contains(ps.entity)));
                if (canExecute && allowedTriggerer) {
                    eventCoroutine = KQGame.StartKQEvent(ev.MainHandler(ps.entity, ps.target, ps.eventTile, ps.stompedTile, ps.wall, ps.largeObject, ps.smallObject, ps.tileDistance));
                }
            }
        }
    }

    /// <summary>
    /// Fires when an entity interacts with the entity this event is attached to. Most handlers
    /// below gate the same way: the GameObject active and the component enabled, idle, not spent
    /// unless reusable, and past cooldown. The triggering entity must also pass the player-only or
    /// triggerers test; the same-axes handlers drop the activeSelf check.
    /// </summary>
    private void EntityOnEntityInteracts(Entity entity, Entity target) {
        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            // The centre cell NearTiles[1, 1], which the distance code below counts as distance 0,
            // is taken as each object's position. Here the interacting entity's cell becomes
            // stompedTile and the target's cell eventTile, with a fixed distance of 1.
            var stompedTile = entity.NearTiles[1, 1];
            var eventTile = target.NearTiles[1, 1];

            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, target, eventTile, stompedTile, eventTile.Wall, eventTile.LargeObject, eventTile.SmallObject, 1));
        }
    }

    private void SmallObjectOnEntityInteracts(SmallObject smallObject, Entity entity) {
        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            // The interacting entity's own tile fills both eventTile and stompedTile, with
            // distance 0. The small object comes from the callback rather than from the tile.
            var eventTile = entity.NearTiles[1, 1];
            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, eventTile.Entity, eventTile, eventTile, eventTile.Wall, eventTile.LargeObject, smallObject, 0));
        }
    }

    private void LargeObjectOnEntityInteracts(LargeObject largeObject, Entity entity) {
        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            // The large object comes from the callback, both tile slots get the interacting
            // entity's tile, and the distance passed is 1.
            var eventTile = entity.NearTiles[1, 1];
            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, eventTile.Entity, eventTile, eventTile, eventTile.Wall, largeObject, eventTile.SmallObject, 1));
        }
    }

    private void WallOnEntityInteracts(Wall wall, Entity entity) {
        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            // stompedTile is where the entity stands and eventTile is the wall's tile; the wall
            // from the callback fills the wall slot.
            var stompedTile = entity.NearTiles[1, 1];

            var eventTile = wall.NearTiles[1, 1];
            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, eventTile.Entity, eventTile, stompedTile, wall, eventTile.LargeObject, eventTile.SmallObject, 1));
        }
    }

    private void SmallObjectOnEntityPicksUp(SmallObject smallObject, Entity entity) {
        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            // Same tile choice as SmallObjectOnEntityInteracts: the picking entity's tile fills
            // both tile slots, with distance 0.
            var eventTile = entity.NearTiles[1, 1];
            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, eventTile.Entity, eventTile, eventTile, eventTile.Wall, eventTile.LargeObject, smallObject, 0));
        }
    }

    private void WallOnEntitySameAxesVisible(Wall wall, int tileDistance, Entity entity) {
        // Same-axes handlers skip the activeSelf test and add a range limit. With
        // axisMaxTileDistance 3, a report at distance 3 passes and 4 is rejected; the default 0
        // accepts only distance 0.
        var canTrigger = enabled && !IsExecuting &&
            (!IsEnded || isReusable) && Time.time - endTime > coolDown &&
            tileDistance <= axisMaxTileDistance;

        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            var stompedTile = entity.NearTiles[1, 1];

            var eventTile = wall.NearTiles[1, 1];
            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, eventTile.Entity, eventTile, stompedTile, wall, eventTile.LargeObject, eventTile.SmallObject, tileDistance));
        }
    }

    private void TileOnEntitySameAxesVisible(Tile tile, int tileDistance, Entity entity) {
        // The distance reported by the tile callback is checked against the same limit and passed
        // on unchanged as tileDistance.
        var canTrigger = enabled && !IsExecuting &&
            (!IsEnded || isReusable) && Time.time - endTime > coolDown &&
            tileDistance <= axisMaxTileDistance;

        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            var stompedTile = entity.NearTiles[1, 1];
            // stompedTile is where the seen entity stands, while the object slots are filled from
            // what the watched tile holds.
            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, tile.Entity, tile, stompedTile, tile.Wall, tile.LargeObject, tile.SmallObject, tileDistance));
        }
    }

    /// <summary>
    /// Applies the same range limit as the other same-axes handlers and forwards the reported
    /// distance unchanged.
    /// </summary>
    private void EntityOnEntitySameAxesVisible(Entity entity, int tileDistance, Entity target) {
        var canTrigger = enabled && !IsExecuting &&
            (!IsEnded || isReusable) && Time.time - endTime > coolDown &&
            tileDistance <= axisMaxTileDistance;

        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            var stompedTile = target.NearTiles[1, 1];
            var eventTile = entity.NearTiles[1, 1];

            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, target, stompedTile, eventTile, stompedTile.Wall, stompedTile.LargeObject, stompedTile.SmallObject, tileDistance));
        }
    }

    private void EntityOnEntityOnNearTiles(Entity entity, Tile stompedTile, Entity target) {

        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            // The event tile is the target's own tile, and its neighbours are what the stomped
            // tile is measured against.
            var eventTile = target.NearTiles[1, 1];
            var stompedTiles = eventTile.NearTiles;

            // Classifies stompedTile against the 3x3 NearTiles grid of the event tile. The four
            // side cells [0,1], [1,0], [1,2] and [2,1] give 1, and the centre [1,1] gives 0.
            // Anything else, such as the corner [0,0] or a tile outside the grid, gives 2.
            var stompedDistance =
                stompedTile == stompedTiles[0, 1] ||
                stompedTile == stompedTiles[1, 0] ||
                stompedTile == stompedTiles[1, 2] ||
                stompedTile == stompedTiles[2, 1] ? 1 :
                stompedTile == stompedTiles[1, 1] ? 0 : 2;

            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, target, eventTile, stompedTile, eventTile.Wall, eventTile.LargeObject, eventTile.SmallObject, stompedDistance));
        }
    }

    private void WallOnEntityOnNearTiles(Wall wall, Tile stompedTile, Entity entity) {

        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            // Distance is measured from the wall's own tile, and the wall from the callback fills
            // the wall slot.
            var eventTile = wall.NearTiles[1, 1];
            var stompedTiles = eventTile.NearTiles;

            var stompedDistance =
                stompedTile == stompedTiles[0, 1] ||
                stompedTile == stompedTiles[1, 0] ||
                stompedTile == stompedTiles[1, 2] ||
                stompedTile == stompedTiles[2, 1] ? 1 :
                stompedTile == stompedTiles[1, 1] ? 0 : 2;

            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, eventTile.Entity, eventTile, stompedTile, wall, eventTile.LargeObject, eventTile.SmallObject, stompedDistance));
        }
    }

    private void TileOnEntityOnNearTiles(Tile tile, Tile stompedTile, Entity entity) {

        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            //Calculate the distance from the eventTile
            var stompedTiles = tile.NearTiles;

            // Same classification as in EntityOnEntityOnNearTiles, measured against the tile this
            // event is attached to.
            var stompedDistance =
                stompedTile == stompedTiles[0, 1] ||
                stompedTile == stompedTiles[1, 0] ||
                stompedTile == stompedTiles[1, 2] ||
                stompedTile == stompedTiles[2, 1] ? 1 :
                stompedTile == stompedTiles[1, 1] ? 0 : 2;

            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, tile.Entity, tile, stompedTile, tile.Wall, tile.LargeObject, tile.SmallObject, stompedDistance));
        }
    }

    /// <summary>
    /// The entering entity's tile fills both tile slots with distance 0, and the large object comes
    /// from the callback.
    /// </summary>
    private void LargeObjectOnEntityEnters(LargeObject largeObject, Entity entity) {
        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            var eventTile = entity.NearTiles[1, 1];
            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, eventTile.Entity, eventTile, eventTile, eventTile.Wall, largeObject, eventTile.SmallObject, 0));
        }
    }

    /// <summary>
    /// The tile from the callback fills both tile slots, and the other slots come from what that
    /// tile currently holds.
    /// </summary>
    private void TileOnEntityEnters(Tile tile, Entity entity) {
        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, tile.Entity, tile, tile, tile.Wall, tile.LargeObject, tile.SmallObject, 0));
        }
    }

    /// <summary>
    /// Leaving builds the same parameters as entering, and KQEventsParams has no field saying which
    /// callback fired.
    /// </summary>
    private void LargeObjectOnEntityLeaves(LargeObject largeObject, Entity entity) {
        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            var eventTile = entity.NearTiles[1, 1];
            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, eventTile.Entity, eventTile, eventTile, eventTile.Wall, largeObject, eventTile.SmallObject, 0));
        }
    }

    private void TileOnEntityLeaves(Tile tile, Entity entity) {
        var canTrigger = gameObject.activeSelf && enabled && !IsExecuting && (!IsEnded || isReusable) && Time.time - endTime > coolDown;
        var isAllowedTriggerer = isPlayerOnly && entity.IsPlayer || !isPlayerOnly && (triggerers.Count == 0 || triggerers.Contains(entity));
        if (canTrigger && isAllowedTriggerer) {
            eventCoroutine = KQGame.StartKQEvent(MainHandler(entity, tile.Entity, tile, tile, tile.Wall, tile.LargeObject, tile.SmallObject, 0));
        }
    }

    /// <summary>
    /// Set false when a run starts and to NotifyEnd's argument when it ends, so it describes the
    /// last finished run only while IsExecuting is false.
    /// </summary>
    public bool IsSuccessful { get; private set; }

    public bool IsExecuting { get; private set; }

    /// <summary>
    /// Stays true after a run ends and blocks further triggers unless isReusable. A dependent
    /// event's MainHandler clears it on reusable required events, and the protected setter lets
    /// subclasses clear it too.
    /// </summary>
    public bool IsEnded { get; protected set; }

    public Coroutine EventCoroutine {
        get { return eventCoroutine; }
    }

    /// <summary>
    /// Reflects the flags last passed to Register or Unregister.
    /// </summary>
    public KQEventCallbackModes CallbackModes {
        get { return callbackModes; }
    }

    /// <summary>
    /// Read by other events' NotifyEnd through the field and by dependents' MainHandler through
    /// this property to decide whether IsEnded is cleared.
    /// </summary>
    public bool IsReusable {
        get { return isReusable; }
        set { isReusable = value; }
    }

    public bool IsPlayerOnly {
        get { return isPlayerOnly; }
        set { isPlayerOnly = value; }
    }

    public int AxisMaxTileDistance {
        get { return axisMaxTileDistance; }
        set { axisMaxTileDistance = value; }
    }

    /// <summary>
    /// Assign a non-null array: Start replaces null with an empty array only once, and MainHandler
    /// reads Length without a check.
    /// </summary>
    public KQEvent[] RequiredPreviousEvents {
        get { return requiredPreviousEvents; }
        set { requiredPreviousEvents = value; }
    }

    /// <summary>
    /// Immutable bundle of one run's trigger data, built in MainHandler and handed to
    /// KQEventHandler and, through currentParams, to chained events.
    /// </summary>
    protected sealed class KQEventsParams {

        public readonly Entity entity;
        public readonly Entity target;
        public readonly Tile eventTile;
        public readonly Tile stompedTile;
        public readonly Wall wall;
        public readonly LargeObject largeObject;
        public readonly SmallObject smallObject;
        public readonly int tileDistance;
        public readonly bool isEventChainSuccessful;

        public KQEventsParams(Entity entity, Entity target, Tile eventTile, Tile stompedTile, Wall wall, LargeObject largeObject, SmallObject smallObject, int tileDistance, bool isEventChainSuccessful) {
            this.entity = entity;
            this.target = target;
            this.eventTile = eventTile;
            this.stompedTile = stompedTile;
            this.wall = wall;
            this.largeObject = largeObject;
            this.smallObject = smallObject;
            this.tileDistance = tileDistance;
            this.isEventChainSuccessful = isEventChainSuccessful;
        }
    }

    /// <summary>
    /// Saves only enabled and IsEnded as a two-element bool array in that order; IsSuccessful,
    /// IsExecuting, endTime and any running coroutine are not kept.
    /// </summary>
    public override object OnSaveState() {
        var state = new bool[2];
        state[0] = this.enabled;
        state[1] = this.IsEnded;
        return state;
    }

    /// <summary>
    /// Expects the array from OnSaveState: any other object fails the cast and a shorter array
    /// fails indexing. Restoring IsEnded as true on a non-reusable event keeps it from triggering
    /// again.
    /// </summary>
    public override void OnLoadState(object oldState) {
        var state = (bool[]) oldState;
        this.enabled = state[0];
        this.IsEnded = state[1];
    }
}
