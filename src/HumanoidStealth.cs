/*
 * Switches the triggering entity to stealth walking if toggleStealth is set, otherwise back to
 * normal walking.
 */
using System.Collections;
using UnityEngine;

public class HumanoidStealth : KQEvent
{
    [SerializeField] private bool toggleStealth = false;

    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        args.entity.WalkType = toggleStealth ? EntityWalkType.Stealth : EntityWalkType.Normal;
        yield return null;
    }
}
