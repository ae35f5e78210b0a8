/*
 * A spell that destroys its GameObject PreparationTime + CooldownTime seconds after PrepareSpell,
 * timing spellReadyClip to end at that moment. When launched, it deals damagePoints to every live
 * target and first halts long actions on those that are not CombatMoving. StopSpell cancels it by
 * destroying it immediately.
 */
using System.Collections;
using UnityEngine;

public class WaveOfPain : Spell
{
    [SerializeField] private int damagePoints = default;

    private AudioSource source;

    private void Awake()
    {
        source = GetComponent<AudioSource>();
    }

    private IEnumerator Start()
    {
        // The delay counts from Start. With times of 1 s and 4 s and a 2 s clip, the sound starts
        // at 3 s and finishes as the object is destroyed at 5 s.
        yield return new WaitForSeconds(PreparationTime + CooldownTime - spellReadyClip.length);
        source.clip = spellReadyClip;
        source.Play();
    }

    public override void PrepareSpell(Entity caster, Entity[] targets)
    {
        Debug.Log(Time.time + ": " + caster.name + " is preparing spell Wave of Pain" + "\n");
        // A PE démarre la préparation de WoP

        Destroy(gameObject, PreparationTime + CooldownTime);
    }

    public override void StopSpell()
    {
        Debug.Log(Time.time + ": caster ends spell Wave of Pain" + "\n");
        // Le sort est cassé

        Destroy(gameObject);
    }

    protected override void LaunchSpell(Entity caster, Entity[] targets)
    {
        Debug.Log(Time.time + ": " + caster.name + " launched spell Wave of Pain" + "\n");
        // Le sort a été lancé

        for (int i = 0; i < targets.Length; i++)
        {
            // Null and already destroyed targets fail this test and are skipped.
            if (targets[i])
            {
                // Only targets outside CombatMoving have their long action stopped. Damage applies
                // to every live target.
                if (targets[i].CurrentState != EntityState.CombatMoving)
                    targets[i].StopCurrentLongAction();  // On arrête les actions qui prennent du temps
                targets[i].TakeDamage(damagePoints);
            }
        }
    }
}
