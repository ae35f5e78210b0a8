/*
 * Base class for spells. It stores the cast and cooldown times and the moment of the last cast,
 * and leaves the effects to overridable hooks that do nothing here. StartSpell and
 * ExplorationStartSpell record the time and then call their launch hook.
 */
using System;
using UnityEngine;

[Serializable]
public abstract class Spell : MonoBehaviour
{
    [SerializeField] protected AudioClip spellReadyClip = default;

    [SerializeField] private float castTime = default;

    [SerializeField] private float cooldownTime = default;

    private float lastCastTime;

    public float PreparationTime { get { return castTime; } }

    public float CooldownTime { get { return cooldownTime; } }

    /// <summary>
    /// With a cooldown of 3 and a cast at time 10, the spell is ready again from 13. Because
    /// lastCastTime starts at 0, it is first ready once Time.time reaches cooldownTime.
    /// </summary>
    public bool IsCastReady { get { return Time.time - lastCastTime >= cooldownTime; } }

    public void StartSpell(Entity caster, params Entity[] targets)
    {
        lastCastTime = Time.time;
        LaunchSpell(caster, targets);
    }

    public void ExplorationStartSpell(Entity caster, Tile targetTile)
    {
        lastCastTime = Time.time;
        ExplorationLaunchSpell(caster, targetTile);
    }

    /// <summary>
    /// StopSpell runs first, and in the subclasses shown it destroys the GameObject. Unity also
    /// calls a method named Reset in the Editor when the component is reset.
    /// </summary>
    public void Reset()
    {
        StopSpell();
        lastCastTime = 0;
    }

    public virtual void PrepareSpell(Entity caster, params Entity[] targets)
    {

    }

    public virtual void ExplorationPrepareSpell(Entity caster, Tile tile)
    {

    }

    protected virtual void LaunchSpell(Entity caster, params Entity[] targets)
    {

    }

    protected virtual void ExplorationLaunchSpell(Entity caster, Tile targetTile)
    {

    }

    public virtual void StopSpell()
    {

    }
}
