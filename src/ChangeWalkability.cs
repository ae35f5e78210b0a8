/*
 * Sets the obstacle's walkable flag to setWalkable and ends without waiting a frame.
 */
using System.Collections;
using UnityEngine;

public class ChangeWalkability : KQEvent
{
    [SerializeField] protected GameObject obstacle = null;
    [SerializeField] private bool setWalkable = false;


    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        LargeObject lo;
        Wall wall;
        // A LargeObject wins over a Wall, and an obstacle with neither is left unchanged.
        if ((lo = obstacle.GetComponent<LargeObject>()))
        {
            lo.IsWalkable = setWalkable;
        }
        else if ((wall = obstacle.GetComponent<Wall>()))
        {
            wall.IsWalkable = setWalkable;
        }

        yield break;
    }
}
