/*
 * Keeps a panel of up to nine companion portraits in a 3x3 grid and saves them as a list of sprite
 * names. Named events add or remove companions, show or hide the panel, and hide it during a
 * pause. Adding places a prefab per name in the next free cell; removing shrinks and destroys the
 * matching portrait. After each change a positioner coroutine shrinks the rest, moves them to
 * cells by list order so gaps close, and grows them back. Coroutines stop when the panel is
 * deactivated, so OnEnable and OnDisable pick up what they left behind.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class CompanionsManagerBehaviour : StatefulMonoBehaviour
{
    private List<Companion> companionList= new List<Companion>();
    private Coroutine positionerCoroutine;
    private bool shownBeforePause;

    [SerializeField]
    private float companionFadeOutTime = 0.5f;
    [SerializeField]
    private float companionFadeInTime = 0.5f;

    /// <summary>
    /// A row-major 3x3 grid, 128 units apart in local space. A companion's index in companionList
    /// picks its cell, so the grid holds at most nine.
    /// </summary>
    private readonly Vector3[] positions =
    {
        new Vector3(0, 0, 0), new Vector3(128, 0, 0),new Vector3(256, 0, 0),
        new Vector3(0, -128, 0), new Vector3(128, -128, 0),new Vector3(256, -128, 0),
        new Vector3(0, -256, 0), new Vector3(128, -256, 0),new Vector3(256, -256, 0),
        
    };
    
    /// <summary>
    /// Registers every handler, then hides the panel until a show, scene-loaded or add event
    /// arrives.
    /// </summary>
    private void Awake()
    {
        StateId = new Id128(2, 2, 2, 2);
        //Register events
        DRADERO.Events.Register("Logic.ShowCompanionManager", OnShowCompanionManager);
        DRADERO.Events.Register("Logic.GameSceneLoaded", OnShowCompanionManager);
        DRADERO.Events.Register("Logic.HideCompanionManager", OnHideCompanionManager);
        DRADERO.Events.Register("Logic.FastLoading", OnHideCompanionManager);
        DRADERO.Events.Register("Logic.GameOver", OnHideCompanionManager);
        DRADERO.Events.Register("Logic.GamePause", OnGamePause);
        DRADERO.Events.Register("Logic.AddCompanion", OnAddCompanion);
        DRADERO.Events.Register("Logic.RemoveCompanion", OnRemoveCompanion);
        
        gameObject.SetActive(false);
    }

    private void OnEnable()
    {
        // A positioner that a hide or pause cut short starts again from the current scales.
        if (positionerCoroutine != null) ArrangeCompanion();
    }

    private void OnDisable()
    {
        // Portraits whose shrink a hide or pause cut short are already out of the list.
        foreach (Companion c in GetComponentsInChildren<Companion>(true))
            if (!companionList.Contains(c)) Destroy(c.gameObject);
    }
    
    private void OnGamePause(object[] parameters)
    {
        // The first parameter must be a bool; the panel hides while the game is paused, and shows
        // again after it only if it was shown before.
        bool isPaused = (bool)parameters[0];
        if (isPaused) shownBeforePause = gameObject.activeSelf;
        gameObject.SetActive(!isPaused && shownBeforePause);
    }
    
    private void OnShowCompanionManager(object[] parameters)
    {
        gameObject.SetActive(true);
    }
    
    private void OnHideCompanionManager(object[] parameters)
    {
        gameObject.SetActive(false);
    }

    private void OnAddCompanion(object[] parameters)
    {
        // The parameter array itself must be a string[] of sprite names, or the cast throws an
        // InvalidCastException.
        AddCompanions((string[])parameters);
    }

    private void OnRemoveCompanion(object[] parameters)
    {
        RemoveCompanions((string[])parameters);
    }

    /// <summary>
    /// Activates the panel first, since ArrangeCompanion only starts its coroutine on an active
    /// object. Names beyond the free grid cells are dropped: with 7 companions and 4 names, only
    /// the first 2 are added.
    /// </summary>
    private void AddCompanions(string[] companionNames)
    {
        gameObject.SetActive(true);
        if (companionList.Count < 9)
        {

            for (int i = 0; i < companionNames.Length && companionList.Count < positions.Length; i++)
            {
                Companion companion = Instantiate(Resources.Load<GameObject>("Prefabs/GUI/Companions/Companion"), gameObject.transform)
                    .GetComponent<Companion>();
                // Placed straight into its cell at the prefab's scale; the positioner started
                // below then shrinks it with the others and grows it back.
                companion.transform.localPosition = positions[companionList.Count];
                companion.Init(companionNames[i]);
                companionList.Add(companion);
            }
            ArrangeCompanion();
        }

    }

    /// <summary>
    /// For each name, removes the last companion in the list with that sprite name, so a name given
    /// twice removes two copies. The visibility check runs before any removal, so removing the last
    /// companion leaves the panel shown.
    /// </summary>
    private void RemoveCompanions(string[] companionNames)
    {
        gameObject.SetActive(companionList.Count > 0);
        for (int i = 0; i < companionNames.Length; i++)
        {

            for (int j = companionList.Count-1; j >= 0; j--)
            {
                Companion companion = companionList[j];

                if (companion.companionSpriteName == companionNames[i])
                {
                    // Taken out of the list at once so the positioner skips it, while its own
                    // coroutine shrinks and destroys it.
                    StartCoroutine(CompanionRemover(companion, companionFadeOutTime));
                    companionList.Remove(companion);
                    break;
                }
            }
        }

        ArrangeCompanion();
    }

    /// <summary>
    /// Destroys every portrait at once, with no animation, and empties the list.
    /// </summary>
    private void ClearCompanions()
    {
        for (int i = companionList.Count - 1; i >= 0; i--)
        {
            Destroy(companionList[i].gameObject);
        }

        companionList.Clear();
    }


    /// <summary>
    /// Stops a running positioner so only one coroutine drives the scales. The new one starts from
    /// whatever scales the old one left.
    /// </summary>
    private void ArrangeCompanion()
    {
        if (positionerCoroutine != null) StopCoroutine(positionerCoroutine);
        if(gameObject.activeSelf)
            positionerCoroutine = StartCoroutine(CompanionPositioner(companionList, positions, companionFadeOutTime, companionFadeInTime));
    }

    /// <summary>
    /// Shrinks one portrait along a smoothstep curve, 3t² - 2t³, then destroys it; a quarter of the
    /// way through, the scale has fallen by about 16 percent. It advances once per frame with the
    /// scaled Time.deltaTime.
    /// </summary>
    private IEnumerator CompanionRemover(Companion c, float FadeOutTime)
    {
        float t = 0;
        WaitForEndOfFrame wait = new WaitForEndOfFrame();
        
        var currScale = c.transform.localScale;
        while (t < FadeOutTime)
        {
            var tSmooth = t / FadeOutTime;
            tSmooth = tSmooth * tSmooth * (3.0f - 2.0f * tSmooth);
            c.transform.localScale = Vector3.Lerp(currScale, Vector3.zero, tSmooth);
            yield return wait;
            t += Time.deltaTime;
        }

        c.transform.localScale = Vector3.zero;
        Destroy(c.gameObject);
    }

    /// <summary>
    /// Shrinks every listed portrait from its current scale to 0, moves each to the grid cell of
    /// its index, then grows all of them to scale 1; with the default times the whole run takes one
    /// second. ArrangeCompanion restarts it after every list change, so the scales captured here
    /// line up with the list.
    /// </summary>
    private IEnumerator CompanionPositioner(List<Companion> companionList,
        Vector3[] pos,
        float FadeOutTime, float fadeInTime)
    {
        float t = 0;
        WaitForEndOfFrame wait = new WaitForEndOfFrame();
        
        var currScale = new Vector3[companionList.Count];
        for (int i = 0; i < companionList.Count; i++)
        {
            currScale[i] = companionList[i].transform.localScale;
        }

        int count = 0;
        
        while (t < FadeOutTime)
        {
            var tSmooth = t / FadeOutTime;
            tSmooth = tSmooth * tSmooth * (3.0f - 2.0f * tSmooth);
            count = 0;
            foreach (Companion c in companionList)
            {
                c.transform.localScale = Vector3.Lerp(currScale[count], Vector3.zero, tSmooth);
                ++count;
            }
            
            yield return wait;
            t += Time.deltaTime;
        }
        
        count = 0;
        foreach (Companion c in companionList)
        {
            c.transform.localScale = Vector3.zero;
            c.transform.localPosition = pos[count];
            ++count;
        }

        t = 0;
        
        var targetScale = new Vector3(1,1,1);
        
        while (t < fadeInTime)
        {
            var tSmooth = t / fadeInTime;
            tSmooth = tSmooth * tSmooth * (3.0f - 2.0f * tSmooth);
            foreach (Companion c in companionList)
            {
                c.transform.localScale = Vector3.Lerp(Vector3.zero, targetScale, tSmooth);
            }
            
            yield return wait;
            t += Time.deltaTime;
        }
        
        foreach (Companion c in companionList)
        {
            c.transform.localScale = targetScale;
        }

        // Cleared at the end so OnEnable does not restart a finished run.
        positionerCoroutine = null;

        yield return wait;
    }

    /// <summary>
    /// Saves the sprite names in list order, which is also grid order.
    /// </summary>
    public override object OnSaveState()
    {
        List<string> spriteNames = new List<string>(companionList.Count);
        for (int i = 0; i < companionList.Count; i++)
        {
            spriteNames.Add(companionList[i].companionSpriteName);
        }

        return spriteNames;
    }

    /// <summary>
    /// Expects the List&lt;string&gt; from OnSaveState. The old portraits are destroyed without a
    /// shrink animation, and AddCompanions shows the panel and places the saved companions again.
    /// </summary>
    public override void OnLoadState(object oldState)
    {
        var oldData = (List<string>) oldState;

        ClearCompanions();
        AddCompanions(oldData.ToArray());
    }
}
