/*
 * Copies a fixed set of inspector flags onto a target entity's movement and interaction
 * permissions in one step, then ends at once; the compass and concentrate flags apply only when
 * the target is the player.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Event that changes the set of actions that an Entity can exexute.
/// </summary>
public class SetAvailableEntityInteractions : KQEvent
{
    /// <summary>
    /// Used directly with no fallback to args.entity, so it must be assigned in the inspector.
    /// </summary>
    [SerializeField] private Entity target;
    [SerializeField] private bool canMoveForward;
    [SerializeField] private bool canMoveBack;
    [SerializeField] private bool canRotateLeft;
    [SerializeField] private bool canRotateRight;
    [SerializeField] private bool canStrafeLeft;
    [SerializeField] private bool canStrafeRight;
    [SerializeField] private bool canInteract;
    [SerializeField] private bool canUseCompass;
    [SerializeField] private bool canConcentrate;

    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        target.CanMoveForward = canMoveForward;
        target.CanMoveBack = canMoveBack;
        target.CanRotateLeft = canRotateLeft;
        target.CanRotateRight = canRotateRight;
        target.CanStrafeLeft = canStrafeLeft;
        target.CanStrafeRight = canStrafeRight;
        target.CanInteract = canInteract;

        if (target.IsPlayer)
        {
            (target as PlayerEntity).CanConcentrate = canConcentrate;
            (target as PlayerEntity).CanUseCompass = canUseCompass;
        }

        // The coroutine ends on its first step, so every permission changes in the same frame.
        yield break;
    }
}
