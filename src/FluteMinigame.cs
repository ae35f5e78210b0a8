/*
 * Watches a set of LargeObjects and records, in order, the index of each one interacted with. Once
 * as many indices as the target combination are collected, it reports success or failure. Success
 * stops the loop and sets reusability from reuseOnSuccess, while failure clears the attempt and
 * keeps watching.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FluteMinigame : KQEvent
{
    [SerializeField] private bool reuseOnSuccess = false;
    [SerializeField] private int[] objectsIndexCombination = null;
    [SerializeField] private LargeObject[] interactableObjects = null;
    private bool isRunning = false;
    private List<int> currCombination;


    protected override void Start()
    {
        base.Start();
        // Results come only from explicit NotifyEnd calls, so the automatic end is turned off.
        autoNotifyEnd = false;
        currCombination = new List<int>(objectsIndexCombination.Length);
    }

    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        // Triggers that arrive while the loop is running do nothing, so each instance has one
        // watcher at most.
        if (!isRunning)
        {
            isRunning = true;
            while (true)
            {
                for (int i = 0, count = interactableObjects.Length; i < count; i++)
                {
                    LargeObject lo = interactableObjects[i];
                    if (lo.HasBeenInteracted)
                    {
                        currCombination.Add(i);
                        lo.HasBeenInteracted = false;
                        if (currCombination.Count == objectsIndexCombination.Length)
                        {
                            if (CheckCombinationMatch())
                            {
                                IsReusable = reuseOnSuccess;
                                currCombination.Clear();
                                NotifyEnd(true);
                                isRunning = false;
                                yield break;
                            }

                            currCombination.Clear();
                            NotifyEnd(false);
                            // Objects whose interacted flag is still set are picked up on the next
                            // frame's scan.
                            break;
                        }
                    }
                }
                
                yield return null;
            }
        }
    }

    private bool CheckCombinationMatch()
    {
        // For example, the target {2,0,1} matches only interactions with objects 2, 0 and 1 in
        // that order.
        for (int i = 0, count = Math.Min(currCombination.Count, objectsIndexCombination.Length); i < count; i++)
        {
            if (currCombination[i] != objectsIndexCombination[i])
            {
                return false;
            }
        }

        return true;
    }
}
