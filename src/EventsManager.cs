/*
 * Routes named events to multicast delegates registered in a dictionary. Fire either calls the
 * handlers at once or queues the call in a list kept ordered by priority, which Update empties
 * each frame. On every scene load, handlers whose target Unity object has been destroyed are
 * dropped, names left with no handlers are removed, and queued calls are discarded.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

public sealed class EventsManager : MonoBehaviour
{
    public delegate void DRADEROEvent(params object[] eventArgs);

    /// <summary>
    /// Shared empty list so a null delegate can be walked like one with no handlers.
    /// </summary>
    private static readonly System.Delegate[] EMPTY_INVOCATION_LIST = new System.Delegate[0];

    /// <summary>
    /// The delegate is captured when Fire runs, so handlers registered after that are not called
    /// for this queued event.
    /// </summary>
    private struct EventTuple
    {
        public DRADEROEvent evt;
        public object[] parameters;
        public DRADEROEventPriority priority;

        public EventTuple(DRADEROEventPriority priority, DRADEROEvent evt, object[] parameters)
        {
            this.priority = priority;
            this.evt = evt;
            this.parameters = parameters;
        }
    }

    private Dictionary<string, DRADEROEvent> eventsDict;
    /// <summary>
    /// Sorted by ascending priority value: Fire inserts before the first entry whose priority is
    /// equal or greater, so with two queued events of the same priority A then B, B is placed
    /// before A and runs first.
    /// </summary>
    private LinkedList<EventTuple> eventsList;

    
    private void Awake()
    {
        eventsDict = new Dictionary<string, DRADEROEvent>();
        eventsList = new LinkedList<EventTuple>();

        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode loadedSceneMode)
    {
        Dictionary<string, DRADEROEvent> dictCopy = new Dictionary<string, DRADEROEvent>(eventsDict.Count);

        foreach (KeyValuePair<string, DRADEROEvent> pair in eventsDict)
        {
            System.Delegate[] invocationList = pair.Value != null ? pair.Value.GetInvocationList() : EMPTY_INVOCATION_LIST;

            DRADEROEvent newEvent = null;
            for (int i = 0; i < invocationList.Length; i++)
            {
                System.Delegate del = invocationList[i];

                // Destroyed Unity objects compare equal to null, so this keeps static handlers
                // (null Target) and handlers on live objects.
                if (del.Target == null || !del.Target.Equals(null))
                {
                    newEvent += (DRADEROEvent)del;
                }
            }

            // Names left with no live handler are dropped, so Fire on them does nothing until
            // something registers again.
            if (newEvent != null) dictCopy.Add(pair.Key, newEvent);
        }

        eventsDict = dictCopy;
        // Events queued in the previous scene are never delivered.
        eventsList.Clear();
    }

    private void Update()
    {
        if (eventsList.Count > 0)
        {
            var node = eventsList.First;
            while (node != null)
            {
                EventTuple evtTuple = node.Value;

                System.Delegate[] invocationList = evtTuple.evt.GetInvocationList();

                for (int i = 0; i < invocationList.Length; i++)
                {
                    var del = (DRADEROEvent)invocationList[i];

                    // Same destroyed-target filter as at scene load, since an object can be
                    // destroyed between Fire and this frame.
                    if (del.Target == null || !del.Target.Equals(null))
                    {
                        del(evtTuple.parameters);
                    }
                }

                // Restarting from First rather than following Next means events that handlers fire
                // during this loop also run in this same Update, in priority order.
                eventsList.Remove(node);
                node = eventsList.First;
            }
        }
    }

    public void Fire(string eventName)
    {
        // Both shorter overloads queue at LOW priority.
        Fire(eventName, DRADEROEventPriority.LOW);
    }

    public void Fire(string eventName, params object[] eventArgs)
    {
        Fire(eventName, DRADEROEventPriority.LOW, eventArgs);
    }

    public void Fire(string eventName, DRADEROEventPriority priority, params object[] eventArgs)
    {
        DRADEROEvent evt;
        // A name with no registered handlers is ignored, whatever the priority.
        if (eventsDict.TryGetValue(eventName, out evt))
        {
            if (priority == DRADEROEventPriority.IMMEDIATE)
            {
                // IMMEDIATE calls every handler synchronously, without the destroyed-target filter
                // used in Update.
                evt(eventArgs);
            }
            else
            {
                var node = eventsList.First;
                while (node != null)
                {
                    if (priority <= node.Value.priority)
                    {
                        eventsList.AddBefore(node, new EventTuple(priority, evt, eventArgs));
                       
                        return;
                    }

                    node = node.Next;
                }

                eventsList.AddLast(new EventTuple(priority, evt, eventArgs));
            }
        }
    }

    public void Register(string eventName, DRADEROEvent evt)
    {
        if (!eventsDict.ContainsKey(eventName))
        {
            eventsDict.Add(eventName, evt);
        }
        else
        {
            // Removing before combining means a handler already subscribed once is not doubled but
            // moved to the end of the invocation list.
            eventsDict[eventName] = (DRADEROEvent)System.Delegate.Remove(eventsDict[eventName], evt);
            eventsDict[eventName] = (DRADEROEvent)System.Delegate.Combine(eventsDict[eventName], evt);
        }
    }
    
    /// <summary>
    /// With topPriority the list is rebuilt with evt first, followed by the remaining handlers in
    /// their previous order.
    /// </summary>
    public void Register(string eventName, DRADEROEvent evt, bool topPriority)
    {
        if (!eventsDict.ContainsKey(eventName))
        {
            eventsDict.Add(eventName, evt);
        }
        else
        {
            if (topPriority)
            {
                var oldEvt = (DRADEROEvent)System.Delegate.Remove(eventsDict[eventName], evt);
                var invList = oldEvt != null ? oldEvt.GetInvocationList() : EMPTY_INVOCATION_LIST;
                DRADEROEvent newEvt = null;
                eventsDict[eventName] = null;
                newEvt += evt;
                for (int i = 0; i < invList.Length; i++)
                {
                    newEvt += (DRADEROEvent)invList[i];
                }
                eventsDict[eventName] = newEvt;
            }
            else
            {
                eventsDict[eventName] = (DRADEROEvent) System.Delegate.Remove(eventsDict[eventName], evt);
                eventsDict[eventName] = (DRADEROEvent) System.Delegate.Combine(eventsDict[eventName], evt);
            }
        }
    }

    public void UnRegister(string eventName, DRADEROEvent evt)
    {
        if (eventsDict.ContainsKey(eventName))
        {
            eventsDict[eventName] = (DRADEROEvent)System.Delegate.Remove(eventsDict[eventName], evt);

            // Delegate.Remove returns null once the last handler is gone; the key is then dropped
            // so the dictionary keeps no null entries.
            if (eventsDict[eventName] == null)
            {
                eventsDict.Remove(eventName);
            }
        }
    }

    public void UnRegisterAll(string eventName)
    {
        eventsDict.Remove(eventName);
    }
}
