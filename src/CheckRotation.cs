using System.Collections;
using UnityEngine;

public class CheckRotation : KQEvent
{
    [SerializeField] private Entity target = null;
    [SerializeField] private float expectedRotation = 0f;

    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        Transform targetTransform = target.transform;
        // Angles are compared as rounded whole degrees within one turn, e.g. 89.6 and 90.4 both
        // match 90, -90 matches 270 and 359.7 matches 0.
        int targetY = Mathf.RoundToInt(Mathf.Repeat(expectedRotation, 360f)) % 360;
        // Waits until the target faces the expected yaw and stands on this event's tile; never
        // ends otherwise.
        while (targetY != Mathf.RoundToInt(targetTransform.rotation.eulerAngles.y) % 360 ||
               target.TileBelow != args.eventTile)
            yield return null;
    }
}
