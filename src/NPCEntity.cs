/*
 * Defines a non-player combatant whose parry and unbalance odds adapt during a fight and which
 * moves between combat slots. Awake seeds the effective chances from the base values, and their
 * setters clamp every change between the base chance and its cap. A failed parry raises the parry
 * chance by parryIncrement and each finished move lowers it again. A parry raises the unbalance
 * chance, and having its own attack parried halves it. ForceParryAndCounterMoveChances writes the
 * fields directly and skips the clamping.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using Josie;

public class NPCEntity : Entity
{
    [SerializeField] private string[] senseSoundIds;

    [Tooltip("Clip reproduced when the entity moves during combat.")]
    [SerializeField] private AudioClip combatMoveSound;

    public string[] SenseSoundIds
    {
        get { return senseSoundIds; }
    }

    public override bool IsNPC
    {
        get
        {
            return true;
        }
    }

    [Tooltip("The enemy entities that will be instantiated during a fight.")]
    [SerializeField] private NPCEntity[] entitiesInCombatPrefabs;

    public NPCEntity[] CompanionsPrefabs
    {
        get { return entitiesInCombatPrefabs; }
    }

    [Tooltip("Minimum time between two attacks.")]
    [SerializeField] private float minAttackPauseTime;

    public float CountermoveTime
    {
        get
        {
            return countermoveTime;
        }

        set
        {
            countermoveTime = value;
        }
    }

    [Tooltip("Maximum time the Player has to countermove.")]
    [SerializeField] private float countermoveTime;

    public float MinAttackPauseTime
    {
        get { return minAttackPauseTime; }
        set { minAttackPauseTime = value; }
    }

    [Tooltip("Maximum time between two attacks.")]
    [SerializeField] private float maxAttackPauseTime;

    public float MaxAttackPauseTime
    {
        get { return maxAttackPauseTime; }
        set { maxAttackPauseTime = value; }
    }

    [Tooltip("Chance between 0 and 1 to block an attack from the player.")]
    [SerializeField] private float parryChance;

    public float ParryChance
    {
        get { return parryChance; }
        set { parryChance = value; }
    }

    /// <summary>
    /// Not a serialized field, so the inspector never sets it and it starts at 0 unless assigned
    /// through TargetUnbalanceChance.
    /// </summary>
    private float targetUnbalanceChance;

    public float TargetUnbalanceChance
    {
        get { return targetUnbalanceChance; }
        set { targetUnbalanceChance = value; }
    }

    [Tooltip("Time to move in another slot.")]
    [SerializeField] private float moveTime;

    public float MoveTime
    {
        get { return moveTime; }
        set { moveTime = value; }
    }

    [Tooltip("Chance between 0 and 1 to move in another slot.")]
    [SerializeField] private float moveChance;

    public float MoveChance
    {
        get { return moveChance; }
        set { moveChance = value; }
    }

    private float effectiveParryChance;

    [Tooltip("Maximum amount of parry chance.")]
    [SerializeField] private float parryCap = .75f;

    [Tooltip("Maximum amount of countermove chance")]
    [SerializeField] private float unbalanceCap = 0.5f;

    public float EffectiveParryChance
    {
        get { return effectiveParryChance; }
        set
        {
            // With parryChance 0.3, parryIncrement 0.1 and the cap 0.75, five failed parries give
            // 0.4, 0.5, 0.6, 0.7 and then 0.75 instead of 0.8. Lowering never goes under
            // parryChance.
            effectiveParryChance = Mathf.Clamp(value, parryChance, parryCap);
        }
    }

    private float effectiveUnbalanceChance;

    public float EffectiveUnbalanceChance
    {
        get { return effectiveUnbalanceChance; }
        set
        {
            effectiveUnbalanceChance = Mathf.Clamp(value, targetUnbalanceChance, unbalanceCap);
        }
    }

    [Tooltip("For each hit received how much the parry chance increases.")]
    [SerializeField] private float parryIncrement;

    public float ParryIncrement
    {
        get { return parryIncrement; }
        set { parryIncrement = value; }
    }

    [Tooltip("For each hit received how much the unbalance chance increases.")]
    [SerializeField] private float unbalanceIncrement;

    public float UnbalanceIncrement
    {
        get { return unbalanceIncrement; }
        set { unbalanceIncrement = value; }
    }

    protected override void Awake()
    {
        base.Awake();
        EffectiveParryChance = parryChance;
        EffectiveUnbalanceChance = targetUnbalanceChance;

    }

    public void SaySomethingOnHit()
    {
        HasBeenInteracted = true;
        // An empty array leaves the NPC silent; the integer Random.Range excludes its upper bound,
        // so index is always a valid slot.
        if (senseSoundIds.Length > 0)
        {
            int index = UnityEngine.Random.Range(0, senseSoundIds.Length);
            Say(senseSoundIds[index],true);
        }

    }



    public void StartMove(int slotsToCross, Vector3 newPosition, Transform lookAtTarget)
    {
        if (IsReadyForCombatAction)
        {
            // The move only starts when IsReadyForCombatAction holds, and its coroutine handle is
            // kept in currentLongAction.
            currentLongAction = StartCoroutine(Mover(slotsToCross, newPosition, lookAtTarget));
        }
    }

    protected override ParryResult TryParry(Entity target)
    {
        // Both rolls are drawn on every call. While CombatUnbalanced the NPC always fails, and a
        // successful parry roll can still turn into Unbalanced, which returns without changing
        // either chance.
        float parryRoll = UnityEngine.Random.value;
        float unbalanceRoll = UnityEngine.Random.value;
        if (CurrentState != EntityState.CombatUnbalanced && parryRoll < EffectiveParryChance)
        {
            if (unbalanceRoll < EffectiveUnbalanceChance)
            {
                return ParryResult.Unbalanced;
            }

            Debug.Log(Time.time + ": " + name + " tries to parry: true\n");
            EffectiveUnbalanceChance += unbalanceIncrement;
            return ParryResult.Parried;
        }
        else
        {
            Debug.Log(Time.time + ": " + name + " tries to parry: false\n");
            EffectiveParryChance += parryIncrement;
            return ParryResult.Failed;
        }
    }

    protected override bool TryUnbalance(Entity target)
    {
        return false;
    }

    protected override void OnAttackOver(bool isAttackParried)
    {
        if (isAttackParried)
        {
            // Halving is clamped at targetUnbalanceChance: with a base of 0.1, 0.4 becomes 0.2,
            // but 0.15 becomes 0.1 rather than 0.075.
            EffectiveUnbalanceChance *= .5f;
        }
    }

    private IEnumerator Mover(int slotsToCross, Vector3 endPos, Transform lookAtTarget)
    {
        Vector3 initialPos = transform.position;
        // Duration scales with the slots crossed. With slotsToCross 0 the division below yields
        // infinity, so the loop ends after one frame and the NPC lands on endPos.
        float moveDuration = this.moveTime * slotsToCross;
        CurrentState = EntityState.CombatMoving;
        Debug.Log(Time.time + ": " + name + " is moving to " + endPos + "\n");
        FeetAudioSrc.clip = combatMoveSound;
        FeetAudioSrc.loop = true;
        // Pitch uses the per-slot moveTime, so one play of the clip spans one slot: a 0.5 s clip
        // with moveTime 0.25 plays at pitch 2.
        FeetAudioSrc.pitch = combatMoveSound.length / moveTime;
        FeetAudioSrc.Play();
        float progress = 0;
        while (progress < 1)
        {
            transform.position = Vector3.Lerp(initialPos, endPos, progress);
            LookAt(lookAtTarget);

            yield return null;
            // Incremented after the yield, so the first frame places the NPC exactly at the start
            // position; the loop can exit before the final Lerp, so the end position is set after it.
            progress += Time.deltaTime / moveDuration;
        }
        transform.position = endPos;
        FeetAudioSrc.loop = false;
        FeetAudioSrc.Stop();
        // Keeps CombatUnbalanced if it was set while moving; otherwise the NPC returns to
        // CombatIdle.
        if (CurrentState != EntityState.CombatUnbalanced)
        {
            CurrentState = EntityState.CombatIdle;
        }
        Debug.Log(Time.time + ": " + name + " finished moving\n");
        // Goes through the clamped setter, so it cannot drop below parryChance.
        EffectiveParryChance -= parryIncrement;
    }

    public void ForceParryAndCounterMoveChances(float parryChance, float counterMoveChance)
    {
        effectiveParryChance = parryChance;
        effectiveUnbalanceChance = counterMoveChance;
    }
}
