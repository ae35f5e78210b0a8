/*
 * Ends with success or failure depending on whether checkedObject's active state matches
 * mustBeActive.
 */
using System.Collections;
using UnityEngine;

public class CheckObjectState : KQEvent
{
    [SerializeField] private GameObject checkedObject = null;
    [SerializeField] private bool mustBeActive = false;


    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        // The result is reported by the explicit NotifyEnd call, not by the automatic end.
        autoNotifyEnd = false;
        if (mustBeActive)
        {
            NotifyEnd(checkedObject && checkedObject.activeInHierarchy);
        }
        else
        {
            // An unset or destroyed object counts as inactive.
            NotifyEnd(!checkedObject || !checkedObject.activeInHierarchy);
        }

        yield return null;
    }
}
