using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;



public abstract class Entity : StatefulMonoBehaviour
{

    // EVENTS
    public enum ParryResult { Failed, Parried, Unbalanced }
    public event Action<Entity, Entity> onEntityInteracts = delegate { };
    public event Action<Entity, Tile, Entity> onEntityOnNearTiles = delegate { };
    public event Action<Entity, int, Entity> onEntitySameAxesVisible = delegate { };

    // PUBLIC FIELDS
    public bool CanMoveForward { get; set; }
    public bool CanMoveBack { get; set; }
    public bool CanStrafeLeft { get; set; }
    public bool CanStrafeRight { get; set; }
    public bool CanRotateLeft { get; set; }
    public bool CanRotateRight { get; set; }
    public bool CanAttackLeft { get; set; }
    public bool CanAttackRight { get; set; }
    public bool CanAttackForward { get; set; }
    public bool CanInteract { get; set; }
    public bool CanWalk { get; set; }
    public bool CanRotate { get; set; }
    public bool CanDoActions { get; set; }
    public string[] Companions { get; set; }
    public bool HasBeenInteracted { get; set; }
    public int LastAttackedSlot { get; private set; }
    public float LastObstacleHitTime { get; private set; }
    public HotSpotBehaviour HotSpot { get; private set; }
    public float AttackStartTime { get; private set; }
    public Dictionary<string, bool> Inventory { get; private set; }
    public Josie.JObject EntityProperties { get; private set; }
    public EntityState PrevState { get; private set; }
    public AudioSource VoiceAudioSrc { get; private set; }
    public AudioSource FeetAudioSrc { get; private set; }
    public AudioSource FrontHandsAudioSrc { get; private set; }
    public CombatEntityGlowBehaviour OuterGlow { get; private set; }
    public bool IsTalking { get; private set; }
    public float LastAttackDelay { get; private set; }
    public int MaxHealthPoints { get; private set; }
    public bool IsReadyForCombatAction { get { return CurrentState == EntityState.CombatIdle; } }
    public AudioClip DeathSound { get { return deathSound; } }
    public AudioClip[] CombatBreathSounds { get { return combatBreathSounds; } }
    public List<Spell> SpellList { get { return spellList; } private set { spellList = value; } }
    public Spell[] SpellInstances { get { return spellInstances; } private set { spellInstances = value; } }
    public int MaxSpeechesInQueue { get { return maxSpeechInQueue; } set { maxSpeechInQueue = value; } }

    public EntityState CurrentState {
        get { return currentState; }
        // Every assignment records the old value in PrevState, so setting the same state twice
        // overwrites the remembered one; Update relies on PrevState to undo Moving.
        set { PrevState = currentState; currentState = value; } }

    public EntityWalkType WalkType {
        get{ return walkType; }
        set { walkType = value; } }

    public string EntityName {
        get { return entityName; }
        set { entityName = value; } }

    public float WalkSpeed {
        get { return walkSpeed; }
        set { walkSpeed = value; } }

    public float RotationSpeed {
        get { return rotationSpeed; }
        set { rotationSpeed = value; } }

    public bool IsFrozen {
        // Frozen only when walking, rotating and actions are all disabled; any one still allowed
        // counts as not frozen.
        get { return !(CanWalk || CanRotate || CanDoActions); }
        // Freezing clears all three flags; unfreezing sets all three, so any partial restriction
        // set earlier is lost.
        set { CanRotate = CanWalk = CanDoActions = !value; } }

    public bool IsInteractable {
        get {
            KQEvent[] events = GetComponents<KQEvent>();
            KQEvent kqEvent;
            bool isInteractable = false;

            for (int i = 0; i < events.Length; i++) {
                kqEvent = events[i];
                // Interactable if at least one enabled KQEvent can still fire (reusable or not yet
                // ended) and has some callback mode; with no KQEvent components it is false.
                isInteractable |= kqEvent.isActiveAndEnabled && (kqEvent.IsReusable || !kqEvent.IsEnded) && (kqEvent.CallbackModes != 0);
            }

            return isInteractable;
        }
    }

    public int HealthPoints {
        get { return healthPoints; }
        set { healthPoints = value; } }

    public int DamagePoints {
        get { return damagePoints; }
        set { damagePoints = value; } }

    public float AttackTime {
        get { return attackTime; } }

    public float UnbalancedTime {
        get { return unbalancedTime; } }

    public bool IsHotSpot {
        get {
            return HotSpot && HotSpot.gameObject.activeInHierarchy;
        }
        set {
            if (HotSpot) {HotSpot.gameObject.SetActive(value);}
        }
    }

    public Tile[,] NearTiles {
        // Throws if the entity is not over a tile, since TileBelow is then null.
        get{ return TileBelow.NearTiles; } }

    public Tile TileBelow {
        get {
            // Unity's overloaded equality makes this false for a destroyed object, so a destroyed
            // entity yields null instead of throwing on transform.
            if (this != null) {
                Vector3 pos = transform.position;
                // Tiles sit on integer world coordinates, so rounding x and z picks the tile under
                // the entity, e.g. (3.4, 0, 6.6) gives tile (3, 7).
                int tileX = Mathf.RoundToInt(pos.x), tileZ = Mathf.RoundToInt(pos.z);

                return DRADERO.KQGame.GetTile(tileX, tileZ);
            }

            return null; }
    }

    public SpriteRenderer AvatarSprite { get; set; }
    public bool IsIdle { get { return currentState == EntityState.Idle; } }
    public bool IsMoving { get { return (currentState == EntityState.Moving) || (currentState == EntityState.CombatMoving); } }
    public bool IsAlive { get { return HealthPoints > 0; } }
    /// <summary>
    /// Relies on every combat state being declared at or after CombatNotReady in EntityState;
    /// reordering that enum changes this test and RefreshOwnerships.
    /// </summary>
    public bool IsInCombat { get { return currentState >= EntityState.CombatNotReady; } }
    public virtual bool IsPlayer { get{ return false; } }
    public virtual bool IsNPC { get{ return false; } }

    // PRIVATE/PROTECTED FIELDS
    [SerializeField] protected string entityName;
    [SerializeField] protected EntityWalkType walkType;
    [SerializeField] protected float walkSpeed, rotationSpeed;
    [SerializeField] protected int maxSpeechInQueue;
    [SerializeField] protected List<Spell> spellList;
    /// <summary>
    /// Index 0 is used by the combat delayer for the opening breath.
    /// </summary>
    [Tooltip("The kind of breath used depending on health points: >=70%, >= 20%, <20%.")]
    [SerializeField] protected AudioClip[] combatBreathSounds;
    [Tooltip("The sound emitted when entity dies.")]
    [SerializeField] protected AudioClip deathSound;
    [Tooltip("The sound emitted during charge.")]
    [SerializeField] protected AudioClip chargeSound;
    [Tooltip("The sound emitted when entity hits an enemy.")]
    [SerializeField] protected AudioClip hitSound;
    [Tooltip("The sound emitted when entity misses.")]
    [SerializeField] protected AudioClip missSound;
    [Tooltip("The sound emitted when entity is damaged.")]
    [SerializeField] protected AudioClip damagedSound;
    [Tooltip("The sound emitted by the entity when an enemy parries the attack.")]
    [SerializeField] protected AudioClip parrySound;
    [Tooltip("The sound emitted when entity is unbalanced.")]
    [SerializeField] protected AudioClip unbalancedSound;
    [Tooltip("The sound emitted when the selected spell is not ready.")]
    [SerializeField] protected AudioClip castNotReady;
    [Tooltip("♥ ♥ ♥ Life points of the entity. ♥ ♥ ♥")]
    [SerializeField] protected int healthPoints;
    [Tooltip("Damage dealt with a single hit.")]
    [SerializeField] protected int damagePoints;
    [Tooltip("Time needed to complete an attack.")]
    [SerializeField] protected float attackTime;
    [Tooltip("Time the entity is unbalanced.")]
    [SerializeField] protected float unbalancedTime;

    protected Coroutine currentLongAction;

    private Quaternion spriteRotation = Quaternion.Euler(90f, 0f, 0f);
    private Spell[] spellInstances;
    private EntityState currentState;
    private Queue<AudioClip> speechQueue;
    private Coroutine speechCoroutine;

    private Transform entityTrs;
    private bool mustRotate, mustTraslate, hasDoneRotating, hasDoneTraslating;
    private float rotationTime, traslationTime;
    private Quaternion startRotAngle;
    private Vector3 startMovPosition;
    private Quaternion endRotAngle;
    private Vector3 endMovPosition;
    private Vector3 movingDirection;
    private Tile prevTile, nextTile;


    // Decide how the entity reacts to an incoming attack.
    protected abstract ParryResult TryParry(Entity target);

    // Decide whether the entity unbalances its target before attacking.
    protected abstract bool TryUnbalance(Entity target);


    // Set the values used by the entity instance and retrieve useful
    // components.
    protected virtual void Awake() {
        // Get components necessary for movements and rotations received from
        // derived classes.
        entityTrs = transform;

        Transform frontHands = entityTrs.Find("FrontHands"),
            feet = entityTrs.Find("Feet"),
            avatarQuad = entityTrs.Find("SpriteQuad"),
            glow = entityTrs.Find("OuterGlow");
        
        // Initialize.
        CurrentState = EntityState.Idle;
        IsFrozen = false;
        // The serialized healthPoints is taken as the maximum before any damage changes it.
        MaxHealthPoints = healthPoints;
        // The capacity is only an initial size; Say enforces the limit itself. Must run after
        // serialized fields are set, which Awake guarantees.
        speechQueue = new Queue<AudioClip>(MaxSpeechesInQueue);
        EntityProperties = new Josie.JObject();
        Inventory = new Dictionary<string, bool>();
        // Keeps an existing inspector list; only a null list is replaced by an empty one.
        SpellList = SpellList ?? new List<Spell>();
        VoiceAudioSrc = entityTrs.GetComponent<AudioSource>();
        AvatarSprite = avatarQuad != null ? avatarQuad.GetComponent<SpriteRenderer>() : null;
        FeetAudioSrc = feet != null ? feet.GetComponent<AudioSource>() : null;
        FrontHandsAudioSrc = frontHands != null ? frontHands.GetComponent<AudioSource>() : null;
        HotSpot = GetComponentInChildren<HotSpotBehaviour>(true);
        OuterGlow = glow != null ?  entityTrs.Find("OuterGlow").GetComponent<CombatEntityGlowBehaviour>() : null;
        // One slot per spell in SpellList; a non-null slot means that spell is still active and
        // cannot be cast again.
        SpellInstances = new Spell[SpellList.Count];
        CanMoveForward = CanMoveBack = CanRotateLeft = CanRotateRight = CanStrafeLeft = 
            CanStrafeRight = CanInteract = CanAttackLeft = CanAttackForward = CanAttackRight = true;
    }


    private IEnumerator Start() {
        // There's a bug when there's another time scale rather than 1 during a save: the
        // entity cannot move if it has been loaded before its avatar gets loaded.
        if(IsStateLoaded) {yield return new WaitForFixedUpdate();}
        RefreshOwnerships();
    }
    

    // Perform visual adjustments for rotations and movements.
    private void Update() {
        if(mustRotate) {
            // rotationSpeed is scaled by 0.0112 so the lerp factor reaches 1 after about 1 /
            // (rotationSpeed * 0.0112) seconds; with rotationSpeed 90 that is roughly one second
            // for a turn.
            rotationTime += (Time.deltaTime * (rotationSpeed * 0.0112f));
            entityTrs.rotation = Quaternion.Lerp(startRotAngle, endRotAngle, rotationTime);

            // Lerp clamps its factor to 1, so overshooting on the last frame does no harm; the
            // exact end angle is still forced just below.
            if(rotationTime >= 1.0f) {
                mustRotate = false;
                hasDoneRotating = true;
            }
        }

        if(hasDoneRotating) {
            // Snapping to endRotAngle removes the small drift left by frame-based interpolation,
            // keeping the facing on exact multiples of the turn angle.
            entityTrs.rotation = endRotAngle;
            // Restores the state saved when EntityRotator set Moving, so a turn taken in combat or
            // dialogue returns to that state rather than Idle.
            CurrentState = PrevState;
            rotationTime = 0.0f;
            hasDoneRotating = false;
        }

        if(mustTraslate) {
            // walkSpeed is tiles per second: with walkSpeed 2 one step takes half a second.
            traslationTime += Time.deltaTime * walkSpeed;
            entityTrs.position = Vector3.Lerp(startMovPosition, endMovPosition, traslationTime);

            if(traslationTime >= 1.0f) {
                mustTraslate = false;
                hasDoneTraslating = true;
            }
        }

        if(hasDoneTraslating) {
            // Forcing the exact tile centre keeps TileBelow's rounding stable for the next move.
            entityTrs.position = endMovPosition;
            CurrentState = PrevState;
            traslationTime = 0.0f;
            hasDoneTraslating = false;
            // Tile enter and leave events fire only after the step has visually finished, not when
            // it starts.
            TriggerEvents();
        }
    }


    // Orient the sprite to be always facing the player.
    private void LateUpdate() {
        if(AvatarSprite) {AvatarSprite.transform.rotation = spriteRotation;}
    }


    // Set positions, states and call animations when the entity changes tile
    // or look a different direction.
    public bool Move(Vector3 direction, bool teleport = false) {
        // teleport skips every availability check, including active, moving and frozen.
        if(((isActiveAndEnabled && !IsMoving && !IsFrozen && CanWalk) || teleport)) {

            if(!teleport) {
                // Permissions check.
                if(direction == transform.forward && !CanMoveForward ||
                   direction == -transform.forward && !CanMoveBack ||
                   direction == transform.right && !CanStrafeRight ||
                   direction == -transform.right && !CanStrafeLeft) {

                   return false;
                } 
            }

            // Returning true means a move was attempted, not that it happened; a blocked tile
            // still returns true after only playing a hit sound.
            EntityMover(direction, teleport);

            return true;
        }

        return false;
    }


    // Set states and call animations when the entity look a different direction.
    public bool Rotate(float degrees, bool immediate = false) {
        // immediate bypasses all checks, as teleport does in Move.
        if((isActiveAndEnabled && !IsMoving && !IsFrozen && CanRotate) || immediate) {
            
            if(!immediate) {
                // Permissions check.
                if(degrees > 0 && !CanRotateRight || degrees < 0 && !CanRotateLeft) {
                    return false;
                }
            }
            
            EntityRotator(degrees, immediate);

            return true;
        }

        return false;
    }


    // Play a vocal speech using a speech identifier.
    public void Say(string speechId, bool clearPrevVoices) {
        AudioClip clip = DRADERO.Localization.GetSpeech(speechId);

        // A missing clip only logs a warning; nothing is queued.
        if(clip) {Say(clip, clearPrevVoices);}
        else {Debug.LogWarning("No " + DRADERO.Localization.SpeechLanguage + " speech sound found for id: " + speechId + ".\n");}
    }


    // Play vocal speeches clips. The audio clips are queued in speechQueue
    // and played one by one starting from the first.
    //
    // clearPrevVoices = stop the current speech and clear the queue.
    public void Say(AudioClip clip, bool clearPrevVoices = false) {

        if(clearPrevVoices) {
            // IsTalking is cleared so the check below starts a fresh speaker coroutine.
            IsTalking = false;
            if(speechCoroutine != null) {StopCoroutine(speechCoroutine);}
            speechQueue.Clear();
            VoiceAudioSrc.Stop();
        }

        if(clip != null && isActiveAndEnabled) {
            // Do Not Accept the added audio
            if(speechQueue.Count != 0 && speechQueue.Peek() == clip) {return;}
            speechQueue.Enqueue(clip);

            // When the queue overflows, the running speech is cut and the oldest clip dropped, so
            // the newest stays; nothing is dropped if no speaker has ever started.
            if(speechQueue.Count > MaxSpeechesInQueue && speechCoroutine != null) {
                IsTalking = false;
                StopCoroutine(speechCoroutine);
                speechQueue.Dequeue();
                VoiceAudioSrc.Stop();
            }

            // A new speaker starts only when none is running; a running one picks up the new clip
            // from the queue itself.
            if(!IsTalking) {speechCoroutine = StartCoroutine(EntitySpeaker());}
        }
    }


    // Use a stop speech to clean the audio queue.
    public void StopTalking() {
        // IsTalking is cleared with the speaker, so the next Say starts a new one.
        if(speechCoroutine != null) {
            IsTalking = false;
            VoiceAudioSrc.Stop();
            StopCoroutine(speechCoroutine);
        }

        speechQueue.Clear();
    }


    // Methods to interact with other entities or objects in an exploration enviroment.
    public void Interact(Tile currentTile, Tile nextTile) {
        // Interaction priority: small object on own tile, large object on own tile, then whatever
        // occupies the facing tile.
        if(isActiveAndEnabled && CanDoActions && CanInteract && IsIdle) {

            // If the entity is on the same tile where a small object is...
            if(currentTile.SmallObject) {
                if(currentTile.SmallObject.IsInteractable) {currentTile.SmallObject.OnEntityInteracts(this);}
                else if(IsPlayer) {currentTile.SmallObject.PlayPlayerSenseSound((PlayerEntity) this);}
            } 

            // Or Else if the entity is on the same tile where a large object is...
            else if(currentTile.LargeObject) {
                if(currentTile.LargeObject.IsInteractable) {currentTile.LargeObject.OnEntityInteracts(this);}
                else if(IsPlayer) {currentTile.LargeObject.PlayPlayerSenseSound((PlayerEntity) this);}
            }

            // Or Else if on the next tile there is an obstacle...
            else if(nextTile) {

                // If it is an entity.
                if(nextTile.Entity) {
                    if(nextTile.Entity.IsInteractable) {nextTile.Entity.OnEntityInteracts(this);}
                    else if(IsPlayer) {((NPCEntity) nextTile.Entity).SaySomethingOnHit();}
                }

                // Else if it is a small object.
                else if(nextTile.SmallObject) {
                    // Anything collectable in some mode goes to PickUp, which then enforces who
                    // may collect it; an object collectable only by others is neither picked up
                    // nor interacted with.
                    if(nextTile.SmallObject.CollectMode != CollectMode.ForbiddenToCollect) {PickUp(nextTile.SmallObject);}
                    else if(nextTile.SmallObject.IsInteractable) {nextTile.SmallObject.OnEntityInteracts(this);}
                    else if(IsPlayer) {nextTile.SmallObject.PlayPlayerSenseSound((PlayerEntity) this);}
                }

                // Else if it is a large object.
                else if(nextTile.LargeObject) {
                    if(nextTile.LargeObject.IsInteractable) {nextTile.LargeObject.OnEntityInteracts(this);}
                    else if(IsPlayer) {nextTile.LargeObject.PlayPlayerSenseSound((PlayerEntity) this);}
                }

                // Else if it is a wall.
                else if(nextTile.Wall) {
                    if(nextTile.Wall.IsInteractable) {nextTile.Wall.OnEntityInteracts(this);}
                    else if(IsPlayer) {nextTile.Wall.PlayPlayerSenseSound((PlayerEntity) this);}
                }
            }
        }
    }
    public void PickUp(SmallObject smallObject) {
        CollectMode mode = smallObject.CollectMode;

        if(smallObject.isActiveAndEnabled && (mode == CollectMode.CollectableByEveryone ||
           (mode == CollectMode.CollectableByPlayer && IsPlayer) ||
           (mode == CollectMode.CollectableByNPC && IsNPC))) {
            // Inventory is keyed by GameObject name, so two objects with the same name share one
            // entry.
            Inventory[smallObject.name] = true;
            smallObject.OnEntityPicksUp(this);
            
            if(smallObject.PickUpSound) {
                FrontHandsAudioSrc.clip = smallObject.PickUpSound;
                FrontHandsAudioSrc.Play();
            }

            if(smallObject.RemoveOnPickup) {
                if(smallObject.PickUpSound) {
                    // Destruction waits for the pickup sound length so the clip can finish.
                    Destroy(smallObject.gameObject, smallObject.PickUpSound.length);
                }

                else {Destroy(smallObject.gameObject);}
            }
        }
    }

    public void StartCastInExploration(int spellIndex, Tile targetTile) {
        // We do not need to save the current long actions, because it is handled by
        // the spell itself.
        if(isActiveAndEnabled && IsIdle) {
            // Only one currentLongAction is tracked; starting another replaces the reference
            // without stopping the previous coroutine.
            currentLongAction = StartCoroutine(ExplorationCaster(spellIndex, targetTile));
        }
    }

    // Used by entities to immediately face another one.
    public void LookAt(Transform target) {
        transform.LookAt(target);
    }


    // Methods that must be called by external classes to start some fight actions
    // with a respective setup.
    public void StartCombat(float combatDelay, float breathDelay) {
        // The hot spot is hidden while fighting.
        if(HotSpot) {IsHotSpot = false;}
        currentLongAction = StartCoroutine(Delayer(combatDelay, breathDelay));
    }

    public void StartAttack(Entity[] enemySlots, int selectedSlot, float delay = 0.0f) {
        // Slot permissions check.
        if((selectedSlot == 0 && !CanAttackLeft) || (selectedSlot == 1 && !CanAttackForward) || (selectedSlot == 2 && !CanAttackRight)) {
            return;
        }

        if(IsReadyForCombatAction) {
            currentLongAction = StartCoroutine(Attacker(enemySlots, selectedSlot, delay));
        }
    }

    public void StartCast(int spellIndex, params Entity[] targets) {
        if(IsReadyForCombatAction) {
            currentLongAction = StartCoroutine(Caster(spellIndex, targets));
        }
    }

    public void StartUnbalanced() {
        // Also allowed while moving, so a target in mid-step can be knocked off balance.
        if(IsReadyForCombatAction || IsMoving) {
            currentLongAction = StartCoroutine(Unbalancer());
        }
    }

    // Used by enemies when they are hit by their enemy.
    public virtual void TakeDamage(int damage) {
        Debug.Log(Time.time + ": " + name + " took damage: " + damage + "\n");
        // Health is not clamped and can go below zero; IsAlive only tests > 0.
        HealthPoints -= damage;

        if(HealthPoints > 0) {
            Say(damagedSound, true);
            // OuterGlow must exist for every entity that can take damage or die, since it is not
            // null-checked here or in Die.
            OuterGlow.StartDamageGlow();
        }
        
        else {Die(false);}
    }


    // Could be a spell casting, a charge, a counter move, or a movement.
    public void StopCurrentLongAction() {
        if(currentLongAction != null) {StopCoroutine(currentLongAction);}
        
        for(int i = 0; i < SpellList.Count; i++) {
            // SpellInstances is indexed by SpellList.Count, so both must keep the same length.
            if(SpellInstances[i]) {SpellInstances[i].StopSpell();}
        }
        
        FrontHandsAudioSrc.Stop();
        FeetAudioSrc.Stop();

        // CombatDefense is preserved; every other state, including out-of-combat ones, becomes
        // CombatIdle.
        if(CurrentState != EntityState.CombatDefense) {
            CurrentState = EntityState.CombatIdle;
        }
    }


    // Used when an entity is hit during charge.
    public virtual void Die(bool dieSilently) {
        Debug.Log(Time.time + ": " + name + " has been killed\n");
        // Freeze and stop running actions before the final state so no coroutine overwrites Dead
        // afterwards.
        IsFrozen = true;
        StopCurrentLongAction();
        if(!dieSilently) {Say(deathSound, true);}
        OuterGlow.StartDeath();
        // Set last because StopCurrentLongAction sets CombatIdle.
        CurrentState = EntityState.Dead;
    }


    // Used by NPCs to use normal parrying after an enemy attack has given a failed
    // charge or a respective states change.
    protected virtual void OnAttackOver(bool isAttackParried) {}


    // Delays an audioclip playback.
    public void DelayAudioClip(AudioSource src, AudioClip clip, float delay) {
        StartCoroutine(AudioClipDelayer(src, clip, delay));
    }



    // Methods that triggers entities events:
    public void OnEntityInteracts(Entity interactor) {
        // Only a player interactor sets the flag; once set it stays set.
        HasBeenInteracted |= interactor.IsPlayer;
        onEntityInteracts(interactor, this);
    }

    public void OnEntityOnNearTiles(Tile nearTile, Entity interactor) {
        onEntityOnNearTiles(interactor, nearTile, this);
    }

    public void OnEntitySameAxesVisible(int tileDistance, Entity interactor) {
        onEntitySameAxesVisible(interactor, tileDistance, this);
    }



    // Custom methods:
    // Changes entity's position to its nearest tile center, rotations to zero, states
    // to its previous state (used when saved game is loaded).
    private void RefreshOwnerships() {
        // Only outside combat: snaps the entity to its tile centre and axis rotation after
        // loading.
        if(CurrentState < EntityState.CombatNotReady) {
            // Rotate and Move overwrite both states, so they are saved first and put back
            // afterwards.
            EntityState prevState = PrevState,
                currentState = CurrentState;
            
            Rotate(0.0f, true);
            // With teleport, the direction is read as absolute tile coordinates, so passing the
            // tile position moves onto that same tile.
            Move(TileBelow.transform.position, true);
            
            // If entering the tile started a dialogue, that new state is kept instead of the saved
            // one.
            if(CurrentState != EntityState.Dialogue) {
                PrevState = prevState;
                this.currentState = currentState;
            }
        }
    }


    // Called when an entity has arrived to its destination.
    private void TriggerEvents() {
        Tile tile;
        int tileDistance;
        // These values are overwritten below before use.
        int nextTileX = Mathf.RoundToInt(movingDirection.x), nextTileZ = Mathf.RoundToInt(movingDirection.z);

        prevTile.OnEntityLeaves(this);
        // A large object covering both tiles gets neither leave nor enter, so walking inside it
        // does not retrigger it.
        if(prevTile.LargeObject && prevTile.LargeObject != nextTile.LargeObject) {prevTile.LargeObject.OnEntityLeaves(this);}
        nextTile.OnEntityEnters(this);
        if(nextTile.LargeObject && nextTile.LargeObject != prevTile.LargeObject) {nextTile.LargeObject.OnEntityEnters(this);}


        // Tiles near to the entity.
        for(int x = NearTiles.GetLength(0) - 1; x >= 0; x--) {
            for(int z = NearTiles.GetLength(1) - 1; z >= 0; z--) {
                tile = NearTiles[x, z];

                if(tile) {
                    // Each tile in the area gets the event, including the centre tile the entity
                    // now stands on.
                    tile.OnEntityOnNearTiles(nextTile, this);
                    if(tile.Wall) {tile.Wall.OnEntityOnNearTiles(nextTile, this);}
                    
                    // The notice goes both ways: the neighbour learns about this entity and this
                    // entity about the neighbour.
                    if(tile.Entity && (this != tile.Entity)) {
                        tile.Entity.OnEntityOnNearTiles(nextTile, this);
                        OnEntityOnNearTiles(tile, tile.Entity);
                    }
                }
            }
        }


        // Recalculate tile position.
        nextTileX = Mathf.RoundToInt(nextTile.transform.position.x);
        nextTileZ = Mathf.RoundToInt(nextTile.transform.position.z);

        // Tiles with same x axis visble by the entity.
        for(int i = nextTileX + 1, maxX = DRADERO.KQGame.MaxX; i <= maxX; i++) {
            tile = DRADERO.KQGame.GetTile(i, nextTileZ);
            tileDistance = Mathf.Abs(i - nextTileX);
            if (tile) {tile.OnEntitySameAxesVisible(tileDistance, this);}
            else {break;}

            if(tile.Entity) {tile.Entity.OnEntitySameAxesVisible(tileDistance, this);}

            if(tile.Wall) {
                tile.Wall.OnEntitySameAxesVisible(tileDistance, this);
                break;
            }

            else if(tile.LargeObject && !tile.LargeObject.IsWalkable) {break;}
        }

        // Same scan along -x down to index 0.
        for(int i = nextTileX - 1; i >= 0; i--) {
            tile = DRADERO.KQGame.GetTile(i, nextTileZ);
            tileDistance = Mathf.Abs(i - nextTileX);
            if (tile) {tile.OnEntitySameAxesVisible(tileDistance, this);}
            else {break;}
            
            if(tile.Entity) {tile.Entity.OnEntitySameAxesVisible(tileDistance, this);}

            if(tile.Wall) {
                tile.Wall.OnEntitySameAxesVisible(tileDistance, this);
                break;
            }

            else if(tile.LargeObject && !tile.LargeObject.IsWalkable) {break;}
        }


        // Tiles with same z axis visble by the entity.
        for(int i = nextTileZ + 1, maxZ = DRADERO.KQGame.MaxZ; i <= maxZ; i++) {
            tile = DRADERO.KQGame.GetTile(nextTileX, i);
            tileDistance = Mathf.Abs(i - nextTileZ);
            if (tile) {tile.OnEntitySameAxesVisible(tileDistance, this);}
            else {break;}
            
            if(tile.Entity) {tile.Entity.OnEntitySameAxesVisible(tileDistance, this);}

            if(tile.Wall) {
                tile.Wall.OnEntitySameAxesVisible(tileDistance, this);
                break;
            }

            else if(tile.LargeObject && !tile.LargeObject.IsWalkable) {break;}
        }

        // Same scan along -z down to index 0.
        for(int i = nextTileZ - 1; i >= 0; i--) {
            tile = DRADERO.KQGame.GetTile(nextTileX, i);
            tileDistance = Mathf.Abs(i - nextTileZ);
            if (tile) {tile.OnEntitySameAxesVisible(tileDistance, this);}
            else {break;}
            
            if(tile.Entity) {tile.Entity.OnEntitySameAxesVisible(tileDistance, this);}

            if(tile.Wall) {
                tile.Wall.OnEntitySameAxesVisible(tileDistance, this);
                break;
            }

            else if(tile.LargeObject && !tile.LargeObject.IsWalkable) {break;}
        }


        // When entity enters a tile, automatic picking up.
        if(nextTile.SmallObject) {
            // Pickup happens after all the proximity events so entering listeners see the object
            // still there.
            if(nextTile.SmallObject.CollectMode != CollectMode.ForbiddenToCollect) {PickUp(nextTile.SmallObject);}
            else if(IsPlayer) {nextTile.SmallObject.PlayPlayerSenseSound((PlayerEntity) this);}
        }
    }


    // Rotolation with the right direction is handled in GridMovement class.
    // The following method handles movements and rotations between tiles.
    protected virtual void EntityMover(Vector3 direction, bool teleport) {
        int dirX = Mathf.RoundToInt(direction.x), dirZ = Mathf.RoundToInt(direction.z);
        prevTile = TileBelow;
        // NearTiles is a 3x3 grid centred on the entity, so a direction of (1, 0, -1) selects
        // NearTiles[2, 0]; a teleport instead reads direction as absolute tile coordinates.
        nextTile = teleport ? DRADERO.KQGame.GetTile(dirX, dirZ) : NearTiles[dirX + 1, dirZ + 1];
        
        Vector3 prevTilePos = prevTile.transform.position, nextTilePos = nextTile.transform.position;
        movingDirection = direction;
        // Height is kept from the entity; only x and z come from the tiles.
        startMovPosition = new Vector3(prevTilePos.x, entityTrs.position.y, prevTilePos.z);
        endMovPosition = new Vector3(nextTilePos.x, entityTrs.position.y, nextTilePos.z);

        // The next tile is walkable.
        if(nextTile.IsWalkable || teleport) {
            CurrentState = EntityState.Moving;
            // Occupancy moves to the destination at the start of the step so no other entity can
            // enter it meanwhile.
            prevTile.Entity = null;
            nextTile.Entity = this;

            // Soft Walking or not.
            if(!teleport) {
                if(nextTile.LargeObject && nextTile.LargeObject.RotoWalkSounds.Length > 0) {
                    nextTile.LargeObject.PlayMoveSound(this);
                } else {
                    nextTile.PlayMoveSound(this);
                }
            
                mustTraslate = true;
            }
            
            else {
                entityTrs.position = endMovPosition;
                // A teleport finishes immediately, so the Moving state set above is undone at
                // once.
                CurrentState = PrevState;
                TriggerEvents();
            }
        }

        // The next tile is not walkable / or there is an obstacle(entity or object).
        else if((Time.time - LastObstacleHitTime) > ((1 / walkSpeed) * 2f)) {
            LastObstacleHitTime = Time.time;

            if(nextTile.Entity && nextTile.Entity.IsNPC) {
                ((NPCEntity) nextTile.Entity).SaySomethingOnHit();
            }
            
            else if(nextTile.LargeObject) {
                nextTile.LargeObject.PlayHitSound(this);
            }
            
            else if(nextTile.Wall) {
                nextTile.Wall.PlayHitSound(this);
            }
        }
    }


    // Rotolation with the right direction is handled in GridMovement class.
    // The following method handles rotations, start and stops mustRotate flag
    // to perform rotations.
    private void EntityRotator(float degrees, bool immediate) {
        // We need the information of the tile that the entity is heading.
        Tile tile = NearTiles[1, 1];
        // Turning uses the Moving state so Move and Rotate are refused until the turn ends.
        CurrentState = EntityState.Moving;
        startRotAngle = entityTrs.rotation;
        // Euler angles are added, so repeated 90 degree turns accumulate from the current yaw.
        endRotAngle = Quaternion.Euler(entityTrs.eulerAngles + new Vector3(0.0f, degrees, 0.0f));

        if(!immediate) {
            if(tile.LargeObject) {tile.LargeObject.PlayRotateSound(this);}
            else {tile.PlayRotateSound(this);}
        
            mustRotate = true;
        }
            
        else {
            entityTrs.rotation = endRotAngle;
            CurrentState = PrevState;
        }
    }



    // A custom combat start delayer.
    private IEnumerator Delayer(float combatDelay, float breathDelay) {
        Debug.Log(Time.time + ": " + name + " waiting to start combat, delay: " + combatDelay + "\n");
        CurrentState = EntityState.CombatNotReady;

        // Only NPCs breathe at fight start; the breath can begin before combat readiness.
        if(combatBreathSounds.Length > 0 && !IsPlayer) {
            VoiceAudioSrc.clip = combatBreathSounds[0];
            VoiceAudioSrc.PlayDelayed(breathDelay);
        }

        yield return new WaitForSeconds(combatDelay);
        // The entity cannot act until the delay ends, since IsReadyForCombatAction needs
        // CombatIdle.
        CurrentState = EntityState.CombatIdle;
        Debug.Log(Time.time + ": " + name + " started the fight\n");
    }



    // while attacking, the entity automatically counter moves if the target
    // is in the specified direction and then interrupt all unbalancing them; if
    // countermove fails, the attacker attacks the target.
    // Unbalance time, charge time, parry, hp, and damage points are passed
    // by derived classes.
    private IEnumerator Attacker(Entity[] enemySlots, int selectedSlot, float delay) {
        
        // Targets.
        Entity currentTarget = enemySlots[selectedSlot];
        ParryResult targetParryResult;
        bool isAttackParried = false;


        // Setup.
        Debug.Log(Time.time + ": " + name + " started attack, attack time: " + AttackTime +
            ", delay: " + delay + " slot: " + selectedSlot + "\n");
        CurrentState = EntityState.CombatPreparingAttack;
        LastAttackedSlot = selectedSlot;
        AttackStartTime = Time.time;
        LastAttackDelay = delay;
        float delayTimer = delay;
        // A per-frame countdown, so time-scale changes affect the delay.
        while(delayTimer > 0.0f) {
            delayTimer -= Time.deltaTime;
            yield return null;
        }

        
        // Start attack.
        OuterGlow.StartChargeGlow();
        // A successful unbalance replaces the whole attack: no charge, no damage, and the target
        // loses its own action.
        if(currentTarget && TryUnbalance(currentTarget)) {
            currentTarget.StopCurrentLongAction();
            currentTarget.StartUnbalanced();
            OuterGlow.StartCountermoveGlow();
            currentTarget.OuterGlow.StartUnbalancerGlow();
            CurrentState = EntityState.CombatIdle;
        }
        
        else {
            FrontHandsAudioSrc.clip = chargeSound;
            // The charge clip is pitched to last exactly attackTime, e.g. a 2 second clip with
            // attackTime 1 plays at pitch 2.
            FrontHandsAudioSrc.pitch = FrontHandsAudioSrc.clip.length / attackTime;
            FrontHandsAudioSrc.Play();
            float attackTimer = attackTime;
            while(attackTimer >= 0.0f) {attackTimer -= Time.deltaTime; yield return null;}
            FrontHandsAudioSrc.pitch = 1f;

            // The first condition is to resolve the situation when both enemies
            // destroy their attack in the same instant or ... an enemy
            // moves in another fight during fight delayer.
            if(currentTarget && currentTarget.CurrentState != EntityState.CombatMoving &&
              currentTarget.CurrentState != EntityState.Dead) {
                
                // The parry decision is taken before stopping the target, so it can depend on what
                // the target was doing.
                targetParryResult = currentTarget.TryParry(this);

                // Entity has already taken a decision if to parry or not, this stops
                // enemy current action, be it an attack, a cast reaction, a counter move
                // charge, or this entity countermove reaction.
                currentTarget.StopCurrentLongAction();

                // The parry has failed, target is damaged, currentTarget returns in idle
                // mood; ready to fight or cast spells.
                if(targetParryResult == ParryResult.Failed) {
                    FrontHandsAudioSrc.clip = hitSound;
                    FrontHandsAudioSrc.Play();
                    currentTarget.TakeDamage(DamagePoints);
                    CurrentState = EntityState.CombatIdle;
                }
            
                // The parry succesfully worked, an attack has been done, no damage.
                else if(targetParryResult == ParryResult.Parried) {
                    isAttackParried = true;
                    // The target's pitch is reset because it may have been charging with a scaled
                    // pitch.
                    currentTarget.FrontHandsAudioSrc.pitch = 1;
                    currentTarget.FrontHandsAudioSrc.clip = parrySound;
                    currentTarget.FrontHandsAudioSrc.Play();
                    currentTarget.OuterGlow.EnhanceParryGlow(IsPlayer);
                    CurrentState = EntityState.CombatIdle;
                }

                // Parry has caused an unbalance, this interrupt previous target counter-
                // move attack.
                else if(targetParryResult == ParryResult.Unbalanced) {
                    currentTarget.OuterGlow.StartCountermoveGlow();
                    // The attacker itself becomes unbalanced; StopCurrentLongAction first sets
                    // CombatIdle so StartUnbalanced accepts it.
                    StopCurrentLongAction();
                    StartUnbalanced();
                }
            }
         
            // The enemy dies before the attack could reach it.
            // In this case only, tell enemies that you missed the attack and then
            // play miss sound and remain paused in order to resume calculations -
            // - when the sound is ended.
            else {
                Debug.Log(Time.time + ": " + name + " Missed");

                for(int i = 0; i < enemySlots.Length; i++) {
                    NPCEntity npc = enemySlots[i] as NPCEntity;
                    // Every NPC in the slots becomes more likely to parry after a miss.
                    if(npc) {npc.EffectiveParryChance += npc.ParryIncrement;}
                }

                FrontHandsAudioSrc.clip = missSound;
                FrontHandsAudioSrc.Play();
                // The attacker stays busy until the miss sound ends.
                float missTimer = missSound.length;
                while(missTimer >= 0.0f) {missTimer -= Time.deltaTime; yield return null;}
                CurrentState = EntityState.CombatIdle;
            }
        }


        // The Parry Manager handles attack status.
        OnAttackOver(isAttackParried);
    }



    private IEnumerator Unbalancer() {
        Debug.Log(Time.time + ": " + name + "is unbalanced, unbalance time: " + UnbalancedTime + "\n");
        CurrentState = EntityState.CombatUnbalanced;
        Say(unbalancedSound, false);
        OuterGlow.StartUnbalancerGlow();
        float timer = 0.0f;
        // Unlike WaitForSeconds, this counts deltaTime frames so time scale applies directly.
        while(timer < unbalancedTime) {timer += Time.deltaTime; yield return null;}
        CurrentState = EntityState.CombatIdle;
        Debug.Log(Time.time + ": " + name + " recovered from unbalance\n");
    }



    private IEnumerator Caster(int spellIndex, params Entity[] targets) {

        GameObject selectedSpellPrefab = SpellList[spellIndex].gameObject;
        
        // To properly setup a spell, we need to reference
        // the targets.
        if(!SpellInstances[spellIndex]) {
            Debug.Log(Time.time + ": " + name + " started a cast, spell: " + selectedSpellPrefab.name + "\n");
            CurrentState = EntityState.CombatPreparingCast;
            Transform castPoint = FrontHandsAudioSrc.transform;
            Spell spell = Instantiate(selectedSpellPrefab, castPoint.position,
                castPoint.rotation, DRADERO.KQCombat.SpellsContainer).GetComponent<Spell>();
            SpellInstances[spellIndex] = spell;
            spell.PrepareSpell(this, targets);
            // Preparation is interruptible: StopCurrentLongAction ends this coroutine before
            // StartSpell.
            if(spell.PreparationTime > 0.0f) {yield return new WaitForSeconds(spell.PreparationTime);}

            // There are targets that are not charging their attack maybe because
            // they are mooving, so they need to be stopped.
            // When the spell goes off the target will de destroyed, so
            // it is treated as an area spell affector.
            for(int i = 0; i < targets.Length; i++) {
                // Moving targets are left alone; stationary ones have their action cancelled
                // before the spell starts.
                if(targets[i] && !targets[i].IsMoving) {
                    targets[i].StopCurrentLongAction();
                }
            }

            spell.StartSpell(this, targets);
        } else {
            if(!FrontHandsAudioSrc.isPlaying) {
                Debug.Log(Time.time + ": " + name + " spell not ready: " + selectedSpellPrefab.name + "\n");
                FrontHandsAudioSrc.clip = castNotReady;
                FrontHandsAudioSrc.Play();
            }
        }

        // Runs after both paths, so a refused cast also returns to CombatIdle.
        CurrentState = EntityState.CombatIdle;
    }



    private IEnumerator ExplorationCaster(int spellIndex, Tile targetTile) {
        GameObject selectedSpellPrefab = SpellList[spellIndex].gameObject;
        
        if(!SpellInstances[spellIndex]) {
            Debug.Log(Time.time + ": " + name + " started a cast, spell: " + selectedSpellPrefab.name + "\n");
            CurrentState = EntityState.PreparingCast;
            Transform castPoint = FrontHandsAudioSrc.transform;
            Spell spell = Instantiate(selectedSpellPrefab, castPoint.position,
                castPoint.rotation, DRADERO.KQGame.ExpMiscContainer.transform).GetComponent<Spell>();
            SpellInstances[spellIndex] = spell;
            spell.ExplorationPrepareSpell(this, targetTile);
            if(spell.PreparationTime > 0.0f) {yield return new WaitForSeconds(spell.PreparationTime);}
            spell.ExplorationStartSpell(this, targetTile);
        } else {
            if(!FrontHandsAudioSrc.isPlaying) {
                Debug.Log(Time.time + ": " + name + " spell not ready: " + selectedSpellPrefab.name + "\n");
                FrontHandsAudioSrc.clip = castNotReady;
                FrontHandsAudioSrc.Play();
            }
        }

        // Exploration casts always end in Idle, even if the state changed during preparation.
        CurrentState = EntityState.Idle;
        
    }


    // Automatically plays next audio message queued when current audioclip ends.
    private IEnumerator EntitySpeaker() {
        IsTalking = true;
        
        while(speechQueue.Count > 0) {
            var clip = speechQueue.Dequeue();
            VoiceAudioSrc.clip = clip;
            VoiceAudioSrc.Play();
            // A 0.1 second gap separates queued clips.
            yield return new WaitForSeconds(clip.length + 0.1f);
        }

        IsTalking = false;
    }


    // While there is a delay set the function does nothing.
    private IEnumerator AudioClipDelayer(AudioSource src, AudioClip clip, float delay) {
        // Counts down in frames, so delay respects the time scale.
        while(delay > 0.0f) {delay -= Time.deltaTime; yield return null;}
        src.clip = clip;
        src.Play();
    }
    

    public override object OnSaveState() {
        // Order matters: OnLoadState reads these entries by the same indices.
        return new object[] {
            gameObject.activeSelf, transform.position, transform.rotation,
            Inventory, WalkType
        };
    }


    public override void OnLoadState(object oldState)
    {
        object[] state = (object[]) oldState;
        gameObject.SetActive((bool) state[0]);
        transform.position = (Vector3) state[1];
        transform.rotation = (Quaternion) state[2];
        // The saved dictionary object itself is reused, not a copy.
        Inventory = (Dictionary<string, bool>) state[3];
        WalkType = (EntityWalkType) state[4];

        // Do not show horse mount when walktype is not horse.
        if(WalkType != EntityWalkType.Horse) {
            // Removing the mount is permanent; loading a later horse walk type will not bring it
            // back.
            Transform mount = transform.Find("Arrow/Mount");

            if(mount) {Destroy(mount.gameObject);}
        }

        // Set entity inside its tile.
        TileBelow.Entity = this;
    } 

}
