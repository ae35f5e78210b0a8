/*
 * Applies the configured walk, rotate, action and frozen flags to an entity. When revertDelay is
 * positive, the previous values are restored after that many seconds.
 */
using System.Collections;
using UnityEngine;

public class FreezeUnfreeze : KQEvent
{
    [SerializeField] private bool isFrozen = false;
    [SerializeField] private bool canDoActions = false;
    [SerializeField] private bool canWalk = false;
    [SerializeField] private bool canRotate = false;
    [SerializeField] private float revertDelay = 0f;
    [SerializeField] private Entity entityToFreeze = null;

    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        // If entityToFreeze is not set, the triggering entity is used instead.
        Entity entity = entityToFreeze ?? args.entity;
        bool oldCW = entity.CanWalk, oldCR = entity.CanRotate, oldCDA = entity.CanDoActions, oldIF = entity.IsFrozen;
        entity.CanWalk = canWalk;
        entity.CanRotate = canRotate;
        entity.CanDoActions = canDoActions;
        entity.IsFrozen = isFrozen;
        // With a zero or negative delay, the new flags stay until something else changes them.
        if (revertDelay > 0f)
        {
            float timer = revertDelay;
            while (timer > 0f)
            {
                yield return null;
                timer -= Time.deltaTime;
            }

            entity.CanWalk = oldCW;
            entity.CanRotate = oldCR;
            entity.CanDoActions = oldCDA;
            entity.IsFrozen = oldIF;
        }
    }
}
