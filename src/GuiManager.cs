/*
 * Keeps a table of UI roots built from every Canvas in the current scene, keyed by the canvas
 * GameObject's name, and offers coroutines that move, fade and cross-fade UI over time. Each scene
 * load replaces the table and then picks MainUiRoot and FadingPlane from it, so the indexer and
 * those properties hold values only after the first scene load. Every lerp coroutine steps
 * progress from 0 past 1 by frame delta over duration, then snaps to the end value.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;

public sealed class GuiManager : MonoBehaviour
{
    /// <summary>
    /// Name of the canvas chosen as MainUiRoot after each scene load; if no canvas has this name,
    /// the previous MainUiRoot stays.
    /// </summary>
    [SerializeField] private string       mainUiRootName    = null;
    [SerializeField] private CanvasGroup  fadingPlanePrefab = null;

    private Dictionary<string, UiRoot>  uiRoots           = null;

    private void Awake()
    {
        // Each scene load rebuilds the root table.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }


    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }


    private void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode)
    {
        // Add UiRoots in scene.
        Canvas[] canvases = DRADERO.Resources.GetAllComponentsOfType<Canvas>();
        GameObject canvasObj = null;
        UiRoot uiRoot = null;

        uiRoots = new Dictionary<string, UiRoot>(canvases.Length);

        for (int i = canvases.Length - 1; i >= 0; i--)
        {
            canvasObj = canvases[i].gameObject;

            // Two canvases with the same name stop the rebuild here: the table keeps only the
            // roots added so far, and MainUiRoot and FadingPlane are not updated for this scene.
            if (uiRoots.ContainsKey(canvasObj.name))
            {
                Debug.LogError("More than one UiRoot is named " + canvasObj.name);
                return;
            }

            uiRoots.Add(canvasObj.name, new UiRoot(canvasObj));
        }


        if (uiRoots.TryGetValue(mainUiRootName, out uiRoot))
            MainUiRoot = uiRoot;


        // The fade plane is a CanvasGroup found through the root named "Cinematics"; without that
        // root FadingPlane becomes null and ScreenFader does nothing.
        FadingPlane = DRADERO.Gui["Cinematics"] != null ? DRADERO.Gui["Cinematics"].GetComponent<CanvasGroup>("Cinematics") : null;
    }


    /// <summary>
    /// Progress runs 0..1 over `time` seconds, and the destination is set when it passes 1. A time
    /// of 0 makes the step infinite and ends after one frame.
    /// </summary>
    public IEnumerator PositionLerper(RectTransform rt, float time, Vector3 destination, bool isTimeScaleIndependent = false)
    {
        Vector3 initPos = rt.anchoredPosition3D, finalPos = destination;
        // For time 0.5 at 60 fps (deltaTime about 0.0167), progress gains about 0.033 a frame, so
        // the loop runs about 31 frames before the final snap.
        float progress = 0;

        while (progress <= 1)
        {
            rt.anchoredPosition3D = Vector3.Lerp(initPos, finalPos, progress);

            yield return null;

            progress += (isTimeScaleIndependent ? Time.unscaledDeltaTime : Time.deltaTime) / time;
        }
        rt.anchoredPosition3D = finalPos;
    }


    public IEnumerator GroupAlphaLerper(CanvasGroup canvasGroup, float time, float finalAlpha, bool isTimeScaleIndependent = false)
    {
        // This overload is not an iterator, so the start alpha is read when it is called, not when
        // the coroutine first runs.
        return GroupAlphaLerper(canvasGroup, time, canvasGroup.alpha, finalAlpha, isTimeScaleIndependent);
    }


    public IEnumerator GroupAlphaLerper(CanvasGroup canvasGroup, float time, float startAlpha, float finalAlpha, bool isTimeScaleIndependent = false)
    {
        float progress = 0;

        while (progress <= 1)
        {
            canvasGroup.alpha = Mathf.Lerp(startAlpha, finalAlpha, progress);

            yield return null;

            progress += (isTimeScaleIndependent ? Time.unscaledDeltaTime : Time.deltaTime) / time;
        }
        canvasGroup.alpha = finalAlpha;
    }

    public IEnumerator ScreenFader(float fadeTime, float startAlpha, float endAlpha)
    {
        CanvasGroup fadingCanvas = FadingPlane;
        startAlpha = Mathf.Clamp01(startAlpha);
        endAlpha   = Mathf.Clamp01(endAlpha);

        if (fadingCanvas)
        {
            fadingCanvas.gameObject.SetActive(true);
            float progress = 0;

            while (progress <= 1)
            {
                fadingCanvas.alpha = Mathf.Lerp(startAlpha, endAlpha, progress);
                Debug.Log(progress);
                Debug.Log(Time.unscaledDeltaTime);
                yield return null;

                // Progress uses scaled time, so a fade started while Time.timeScale is 0 never
                // advances.
                progress += Time.deltaTime / fadeTime;
            }
            fadingCanvas.alpha = endAlpha;
            // A fade ending at alpha 0.001 or below deactivates the plane; any higher end alpha
            // leaves it active.
            fadingCanvas.gameObject.SetActive(endAlpha > 0.001f);
        }
    }

    public IEnumerator ScreenFader(float fadeTime, float endAlpha)
    {
        return ScreenFader(fadeTime, (FadingPlane ? FadingPlane.alpha : 0), endAlpha);
    }

    //  Properties:
    public UiRoot this [string canvasName]
    {
        get { UiRoot uiRoot; return uiRoots.TryGetValue(canvasName, out uiRoot) ? uiRoot : null; }
    }

    public UiRoot MainUiRoot { get; private set; }

    public CanvasGroup FadingPlane { get; private set; }

    public RectTransform SubtitlesContainer { get; private set; }

}
