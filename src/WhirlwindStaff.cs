/*
 * A spell that destroys itself PreparationTime + CooldownTime seconds after PrepareSpell and plays
 * spellReadyClip timed to end then. When launched it deals no damage and only calls
 * StartUnbalanced on each live target.
 */
using System.Collections;
using UnityEngine;

public class WhirlwindStaff : Spell
{
    private AudioSource source;

    private void Awake()
    {
        source = GetComponent<AudioSource>();
    }

    private IEnumerator Start()
    {
        // Starting the clip early by its own length makes it finish as the scheduled Destroy
        // fires.
        yield return new WaitForSeconds(PreparationTime + CooldownTime - spellReadyClip.length);
        source.clip = spellReadyClip;
        source.Play();
    }

    public override void PrepareSpell(Entity caster, Entity[] targets)
    {
        Debug.Log(Time.time + ": " + caster.name + " is preparing spell Whirlwind Staff" + "\n");
        // A PE démarre la préparation de Whirlwind Staff

        Destroy(gameObject, PreparationTime + CooldownTime);
    }

    public override void StopSpell()
    {
        Debug.Log(Time.time + ": caster ends spell Whirlwind Staff" + "\n");
        // Le sort est cassé

        Destroy(gameObject);
    }

    protected override void LaunchSpell(Entity caster, Entity[] targets)
    {
        Debug.Log(Time.time + ": " + caster.name + " launched spell Whirlwind Staff" + "\n");
        // Le sort a été lancé

        for (int i = 0; i < targets.Length; i++)
        {
            // Skips null or destroyed targets. Unlike the damage spells, it does not check the
            // target's state before acting.
            if (targets[i])
            {
                targets[i].StartUnbalanced();
            }
        }
    }
}
