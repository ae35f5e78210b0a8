/*
 * Plays a cutscene as one coroutine that advances one step per frame. It fades in a UI canvas
 * group and the master volume, starts narration and looped music, then fades in up to three
 * vignette images at set times. It can swap the background before or after the vignettes, and it
 * ends by fading everything out and stopping both sounds. Most waits and fades add Time.deltaTime
 * to one local counter, which the time arguments are compared against. Fields keep the first
 * background sprite and one added AudioListener, so later runs reuse them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public sealed class KQCinematicsManager : MonoBehaviour
{
    private Sprite originalBackground;
    private AudioListener cutsceneListener;
    private Image backgroundImage;
    private CanvasGroup cutsceneContainer;
    [SerializeField]
    private float vignetteFadeInTime = 2f;
    [SerializeField]
    private float originalBackgroundDelay = 2f;

    /// <summary>
    /// Time arguments are compared against the local counter. originalMasterVolume is on the mixer
    /// scale whose floor here is -80, and it is the level the master fade-in ends at.
    /// </summary>
    public IEnumerator CutSceneStarter(string cinematicsName, float altBGTime, float vignette1Time, float vignette2Time, float vignette3Time, float endCutSceneTime, Sprite alternativeBackground, bool alternativeBackgroundAtEnd, float originalMasterVolume)
    {
        var localVolume = 0f;
        var musicVolume = 0f;
        var timeCounter = 0f;
        // Width over height, for example 1920 by 1080 gives about 1.78.
        float screenAspect = (float)Screen.width / Screen.height;
        AspectRatioFitter aspectFitter = null;
        var firstVignette = DRADERO.Gui["Cinematics"].GetComponent<Image>("FirstVignette");
        var secondVignette = DRADERO.Gui["Cinematics"].GetComponent<Image>("SecondVignette");
        var thirdVignette = DRADERO.Gui["Cinematics"].GetComponent<Image>("ThirdVignette");
        cutsceneContainer = DRADERO.Gui["Cinematics"].GetComponent<CanvasGroup>("Cinematics");
        backgroundImage = DRADERO.Gui["Cinematics"].GetComponent<Image>("CutscenesBackground");
        // Unity's bool conversion on objects treats a missing or destroyed sprite as false, so a
        // destroyed stored sprite is captured again.
        originalBackground = !originalBackground ? backgroundImage.sprite : originalBackground;
        aspectFitter = cutsceneContainer.GetComponentInChildren<AspectRatioFitter>();
        // Only screens wider than the fitter's ratio are changed: with a ratio of 1.6 and a screen
        // of 2.0, the reference resolution becomes the screen size, the fitter width becomes
        // Screen.width and the ratio is raised to 2.0. Narrower screens keep the layout as it is.
        if (screenAspect > aspectFitter.aspectRatio)
        {
            cutsceneContainer.GetComponent<CanvasScaler>().referenceResolution = new Vector2(Screen.width, Screen.height);
            aspectFitter.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Screen.width);
            aspectFitter.aspectRatio = Mathf.Max(aspectFitter.aspectRatio, screenAspect);
        }
        DRADERO.KQGame.SetCinematicsActive();
        Debug.Log("Start Cinematic " + cinematicsName);
        IsPlaying = true;
        cutsceneListener = !cutsceneListener ? cutsceneContainer.gameObject.AddComponent<AudioListener>() : cutsceneListener;
        // An alternative background that is not kept for the end is shown first; otherwise the
        // original background is shown.
        backgroundImage.sprite = alternativeBackground && !alternativeBackgroundAtEnd ? alternativeBackground : originalBackground;
        cutsceneContainer.alpha = 0f;
        firstVignette.sprite = Resources.Load<Sprite>("Images/Sprites/Cutscenes/" + cinematicsName + "_1");
        secondVignette.sprite = Resources.Load<Sprite>("Images/Sprites/Cutscenes/" + cinematicsName + "_2");
        thirdVignette.sprite = Resources.Load<Sprite>("Images/Sprites/Cutscenes/" + cinematicsName + "_3");
        // Vignettes start with a warm tint at zero alpha; the fade-ins later keep these RGB values
        // and only raise alpha.
        firstVignette.color = new Color32(220, 180, 105, 0);
        secondVignette.color = new Color32(220, 180, 105, 0);
        thirdVignette.color = new Color32(220, 180, 105, 0);
        DRADERO.Audio.Pause("BackgroundMusic");
        // Multiplying fade by 4 makes the volume reach originalMasterVolume after about 0.25 s,
        // while the canvas takes about 1 s; Lerp clamps past 1.
        for (var fade = 0f; fade < 1f; fade += Time.deltaTime)
        {
            localVolume = Mathf.Lerp(-80f, originalMasterVolume, fade * 4f);
            cutsceneContainer.alpha = Mathf.Lerp(0f, 1f, fade);
            DRADERO.Audio.Mixer.SetFloat("MasterVolume", localVolume);
            // timeCounter runs from the start of this fade, so the three vignette times, altBGTime
            // and endCutSceneTime are all measured from the first frame of the cutscene, not from
            // when narration starts.
            timeCounter += Time.deltaTime;
            yield return null;
        }
        // Sets exact end values, since the loop stops at whatever fade value first reached 1.
        DRADERO.Audio.Mixer.SetFloat("MasterVolume", originalMasterVolume);
        cutsceneContainer.alpha = 1f;
        // A hold of about 0.7 s before the start event and narration; this loop does not add to
        // timeCounter.
        for (var wait = 0f; wait < 0.7f; wait += Time.deltaTime)
        {
            yield return null;
        }
        DRADERO.Events.Fire("Logic.CutsceneStarted", DRADEROEventPriority.IMMEDIATE, cinematicsName);
        DRADERO.Audio.PlayLocalized2D(cinematicsName, false, 0f, "CinematicsSource", DRADERO.Audio.MasterGroup);
        if (alternativeBackground && !alternativeBackgroundAtEnd)
        {
            // Stops half a second before altBGTime, so the one-second fade-out that follows is
            // centred on it.
            while (timeCounter < altBGTime - 0.5f)
            {
                timeCounter += Time.deltaTime;
                yield return null;
            }
            for (var fade = 0f; fade <= 1f; fade += Time.deltaTime)
            {
                cutsceneContainer.alpha = Mathf.Lerp(1f, 0f, fade);
                timeCounter += Time.deltaTime;
                yield return null;
            }
            cutsceneContainer.alpha = 0f;
            backgroundImage.sprite = originalBackground;
            // This delay is not added to timeCounter either.
            for (var wait = 0f; wait <= originalBackgroundDelay; wait += Time.deltaTime)
            {
                yield return null;
            }
            DRADERO.Audio.Play2D(DRADERO.KQAudio.CutsceneMusic, true, 0f, "CutsceneMusic", null);
            // Reads the current music level as the target, then fades from -80 up to it.
            DRADERO.Audio.Mixer.GetFloat("2DMusicVolume", out musicVolume);
            for (var fade = 0f; fade < 1f; fade += Time.deltaTime)
            {
                localVolume = Mathf.Lerp(-80f, musicVolume, fade);
                DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", localVolume);
                cutsceneContainer.alpha = Mathf.Lerp(0f, 1f, fade);
                timeCounter += Time.deltaTime;
                yield return null;
            }
            DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", musicVolume);
            cutsceneContainer.alpha = 1f;
        }
        else
        {
            DRADERO.Audio.Play2D(DRADERO.KQAudio.CutsceneMusic, true, 0f, "CutsceneMusic", null);
            DRADERO.Audio.Mixer.GetFloat("2DMusicVolume", out musicVolume);
            for (var fade = 0f; fade < 1f; fade += Time.deltaTime)
            {
                localVolume = Mathf.Lerp(-80f, musicVolume, fade);
                DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", localVolume);
                timeCounter += Time.deltaTime;
                yield return null;
            }
            DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", musicVolume);
        }
        // Each wait only ever moves forward; if an earlier fade already passed vignette1Time, the
        // panel shows at once, so vignette1Time, vignette2Time and vignette3Time should rise in order.
        while (timeCounter < vignette1Time)
        {
            timeCounter += Time.deltaTime;
            yield return null;
        }
        // If Resources.Load found no sprite, the fade is skipped, but the wait before it has
        // already run.
        if (firstVignette.sprite)
        {
            var transparent = new Color(firstVignette.color.r, firstVignette.color.g, firstVignette.color.b, 0f);
            var opaque = new Color(transparent.r, transparent.g, transparent.b, 1f);
            for (var fade = 0f; fade < 1f; fade += Time.deltaTime / vignetteFadeInTime)
            {
                firstVignette.color = Color.Lerp(transparent, opaque, fade);
                timeCounter += Time.deltaTime;
                yield return null;
            }
        }
        while (timeCounter < vignette2Time)
        {
            timeCounter += Time.deltaTime;
            yield return null;
        }
        if (secondVignette.sprite)
        {
            var transparent = new Color(secondVignette.color.r, secondVignette.color.g, secondVignette.color.b, 0f);
            var opaque = new Color(transparent.r, transparent.g, transparent.b, 1f);
            for (var fade = 0f; fade < 1f; fade += Time.deltaTime / vignetteFadeInTime)
            {
                secondVignette.color = Color.Lerp(transparent, opaque, fade);
                timeCounter += Time.deltaTime;
                yield return null;
            }
        }
        while (timeCounter < vignette3Time)
        {
            timeCounter += Time.deltaTime;
            yield return null;
        }
        if (thirdVignette.sprite)
        {
            var transparent = new Color(thirdVignette.color.r, thirdVignette.color.g, thirdVignette.color.b, 0f);
            var opaque = new Color(transparent.r, transparent.g, transparent.b, 1f);
            for (var fade = 0f; fade < 1f; fade += Time.deltaTime / vignetteFadeInTime)
            {
                thirdVignette.color = Color.Lerp(transparent, opaque, fade);
                timeCounter += Time.deltaTime;
                yield return null;
            }
        }
        // End swap: the container and all three vignettes fade out over about 0.5 s (step
        // deltaTime times 2), the background changes, and the container fades back in over about
        // 0.5 s.
        if (alternativeBackground && alternativeBackgroundAtEnd)
        {
            // The third vignette's current colour is the starting colour for all three fades.
            var vignetteColor = thirdVignette.color;
            var transparent = new Color(vignetteColor.r, vignetteColor.g, vignetteColor.b, 0f);
            while (timeCounter < altBGTime - 0.5f)
            {
                timeCounter += Time.deltaTime;
                yield return null;
            }
            for (var fadeOut = 0f; fadeOut <= 1f; fadeOut += Time.deltaTime * 2f)
            {
                cutsceneContainer.alpha = Mathf.Lerp(1f, 0f, fadeOut);
                firstVignette.color = Color.Lerp(vignetteColor, transparent, fadeOut);
                secondVignette.color = Color.Lerp(vignetteColor, transparent, fadeOut);
                thirdVignette.color = Color.Lerp(vignetteColor, transparent, fadeOut);
                timeCounter += Time.deltaTime;
                yield return null;
            }
            backgroundImage.sprite = alternativeBackground;
            for (var fadeIn = 0f; fadeIn <= 1f; fadeIn += Time.deltaTime * 2f)
            {
                cutsceneContainer.alpha = Mathf.Lerp(0f, 1f, fadeIn);
                timeCounter += Time.deltaTime;
                yield return null;
            }
        }
        // If the counter has already passed endCutSceneTime, the fade-out starts at once.
        while (timeCounter < endCutSceneTime)
        {
            timeCounter += Time.deltaTime;
            yield return null;
        }
        // A step of deltaTime times 0.5 makes the master volume and canvas fade take about 2 s.
        for (var fade = 0f; fade < 1f; fade += Time.deltaTime * 0.5f)
        {
            localVolume = Mathf.Lerp(originalMasterVolume, -80f, fade);
            DRADERO.Audio.Mixer.SetFloat("MasterVolume", localVolume);
            cutsceneContainer.alpha = Mathf.Lerp(1f, 0f, fade);
            timeCounter += Time.deltaTime;
            yield return null;
        }
        DRADERO.Audio.StopLocalized(cinematicsName, false);
        DRADERO.Audio.Stop("CutsceneMusic", false);
        // Cleared before the end event fires, so its handlers already see IsPlaying as false.
        IsPlaying = false;
        DRADERO.Events.Fire("Logic.CutsceneEnded", DRADEROEventPriority.IMMEDIATE, cinematicsName);
    }

    /// <summary>
    /// Set to true during setup and to false just before the end event.
    /// </summary>
    public bool IsPlaying { get; private set; }
}
