/*
 * A spell that removes its GameObject PreparationTime + CooldownTime seconds after PrepareSpell,
 * and plays spellReadyClip early enough to finish at that moment. When launched, it halts long
 * actions on targets that are not CombatMoving and deals damagePoints to each remaining live
 * target. StopSpell destroys it at once.
 */
using System.Collections;
using UnityEngine;

public class PrisalixKV2 : Spell
{
    [SerializeField] private int damagePoints = default;

    private AudioSource source;

    private void Awake()
    {
        source = GetComponent<AudioSource>();
    }

    private IEnumerator Start()
    {
        // The wait starts at Start, not at PrepareSpell. With a preparation of 2 s, a cooldown of
        // 3 s and a 1 s clip, the clip starts at 4 s and ends at 5 s, when the scheduled Destroy
        // fires.
        yield return new WaitForSeconds(PreparationTime + CooldownTime - spellReadyClip.length);
        source.clip = spellReadyClip;
        source.Play();
    }

    public override void PrepareSpell(Entity caster, Entity[] targets)
    {
        Debug.Log(Time.time + ": " + caster.name + " is preparing spell Prisalix is Better" + "\n");
        // A PE démarre la préparation d'EIB

        Destroy(gameObject, PreparationTime + CooldownTime);
    }

    public override void StopSpell()
    {
        Debug.Log(Time.time + ": caster ends spell Prisalix is Better" + "\n");
        // Le sort est cassé

        Destroy(gameObject);
    }

    protected override void LaunchSpell(Entity caster, Entity[] targets)
    {
        Debug.Log(Time.time + ": PRISALIX BLASTED AWAY EVERYTHING" + "\n");
        // Le sort a été lancé

        for (int i = 0; i < targets.Length; i++)
        {
            // Unity's object truth test skips entries that are null or already destroyed.
            if (targets[i])
            {
                // Targets in CombatMoving keep their current action, but every live target still
                // takes damage.
                if (targets[i].CurrentState != EntityState.CombatMoving)
                    targets[i].StopCurrentLongAction();  // On arrête les actions qui prennent du temps
                targets[i].TakeDamage(damagePoints);
            }
        }
    }
}
