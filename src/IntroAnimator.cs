/*
 * Plays the game's startup logo sequence and then a startup message, all from one `Start`
 * coroutine that runs its phases in a fixed order. It first caches wait objects and
 * `RectTransform`s and puts the logo in its starting pose: black, unfilled, leaves rotated and
 * centred at x = 0. It then fades and rotates the three leaves, fills and slides the clover,
 * flashes it to green, blinks the bit image and fades the logo to black. Next it shows a localized
 * message with its voice clip and lets a key or touch cut it short. Finally it fades the message
 * out and loads the `MainMenu` scene.
 */
using static DRADERO;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class IntroAnimator : MonoBehaviour
{
    public Color cloverGreen;
    public Color cloverGray;
    public float fadeInDelay;
    public float fadeInTime;
    public float leafRotationDelay;
    public float leafRotationTime;
    public float leafPauseTime;
    public float cloverAnimationTime;
    public float cloverFlashDelay;
    public float cloverToWhiteTime;
    public float cloverToGreenTime;
    public float bitBlinkDelay;
    public float bitBlinkFactor;
    public float fadeOutDelay;
    public float fadeOutTime;
    public Image leaf1, leaf2, leaf3, clover, bit, headphones;
    public CanvasGroup canvasGroup;
    public CanvasGroup demoCanvasGroup;
    public LocalizedText headphonesText;
    public LocalizedText disableGraphicsAdviceText;
    AudioSource audioSrc;
    RectTransform leaf1Trs, leaf2Trs, leaf3Trs, cloverTrs;
    /// <summary>
    /// The bit-blink waits are divided by `bitBlinkFactor`, so a larger factor shortens every blink
    /// step; with a factor of 2, `bitBlinkWFS05` waits 0.25 s.
    /// </summary>
    WaitForSeconds fadeInWFS, leafRotationWFS, leafPauseWFS, cloverFlashWFS, bitBlinkWFS, bitBlinkWFS05, bitBlinkWFS005, bitBlinkWFS01, bitBlinkWFS04, fadeOutWFS;
    float startTime;
    float leavesXPivot;
    float cloverXPivot;
    IEnumerator Start()
    {
        fadeInWFS = new WaitForSeconds(fadeInDelay);
        leafRotationWFS = new WaitForSeconds(leafRotationDelay);
        leafPauseWFS = new WaitForSeconds(leafPauseTime);
        cloverFlashWFS = new WaitForSeconds(cloverFlashDelay);
        bitBlinkWFS = new WaitForSeconds(bitBlinkDelay);
        bitBlinkWFS05 = new WaitForSeconds(.5f / bitBlinkFactor);
        bitBlinkWFS005 = new WaitForSeconds(.05f / bitBlinkFactor);
        bitBlinkWFS01 = new WaitForSeconds(.1f / bitBlinkFactor);
        bitBlinkWFS04 = new WaitForSeconds(.4f / bitBlinkFactor);
        fadeOutWFS = new WaitForSeconds(fadeOutDelay);
        // `GetComponent` looks only on this `GameObject`, so an `AudioSource` must sit beside this
        // component for `audioSrc.Play()` to work.
        audioSrc = GetComponent<AudioSource>();
        leaf1Trs = leaf1.rectTransform;
        leaf2Trs = leaf2.rectTransform;
        leaf3Trs = leaf3.rectTransform;
        cloverTrs = clover.rectTransform;
        // Both target x positions are read before the x values are zeroed below, so the editor
        // layout is where the slide ends. The leaves all use leaf1's x.
        leavesXPivot = leaf1Trs.anchoredPosition.x;
        cloverXPivot = cloverTrs.anchoredPosition.x;
        bit.enabled = false;
        clover.fillAmount = 0;
        leaf1.color = Color.black;
        leaf2.color = Color.black;
        leaf3.color = Color.black;
        clover.color = Color.black;
        leaf1Trs.rotation = Quaternion.Euler(0, 0, 90f);
        leaf2Trs.rotation = Quaternion.Euler(0, 0, 90f);
        leaf3Trs.rotation = Quaternion.Euler(0, 0, 90f);
        leaf1Trs.anchoredPosition = new Vector2(0, leaf1Trs.anchoredPosition.y);
        leaf2Trs.anchoredPosition = new Vector2(0, leaf2Trs.anchoredPosition.y);
        leaf3Trs.anchoredPosition = new Vector2(0, leaf3Trs.anchoredPosition.y);
        cloverTrs.anchoredPosition = new Vector2(0, cloverTrs.anchoredPosition.y);
        // `startTime` is taken after setup, so the logged duration covers only the animated part.
        startTime = Time.time;
        // The message canvas stays hidden until the logo has faded out. Nothing here reactivates
        // `demoCanvasGroup`.
        canvasGroup.gameObject.SetActive(false);
        demoCanvasGroup.gameObject.SetActive(false);
        audioSrc.Play();
        yield return fadeInWFS;
        // Each loop steps `t` by `deltaTime / duration` and exits once `t` passes 1. For example,
        // with `fadeInTime` 0.5 at 60 fps each step is about 0.033, so the fade takes about 31
        // frames. The last drawn value can fall short of 1, which is why the final value is set
        // after the loop.
        for (float t = 0; t <= 1f; t += Time.deltaTime / fadeInTime)
        {
            leaf1.color = Color32.Lerp(Color.black, Color.white, t);
            leaf2.color = Color32.Lerp(Color.black, Color.white, t);
            leaf3.color = Color32.Lerp(Color.black, Color.white, t);
            yield return null;
        }
        leaf1.color = Color.white;
        leaf2.color = Color.white;
        leaf3.color = Color.white;
        yield return leafRotationWFS;
        // The leaves turn from 90 to 0 degrees together.
        for (float t = 0; t <= 1f; t += Time.deltaTime / leafRotationTime)
        {
            leaf1Trs.rotation = Quaternion.Euler(0, 0, Mathf.Lerp(90f, 0f, t));
            leaf2Trs.rotation = Quaternion.Euler(0, 0, Mathf.Lerp(90f, 0f, t));
            leaf3Trs.rotation = Quaternion.Euler(0, 0, Mathf.Lerp(90f, 0f, t));
            yield return null;
        }
        leaf1Trs.rotation = Quaternion.Euler(0, 0, 0);
        leaf2Trs.rotation = Quaternion.Euler(0, 0, 0);
        leaf3Trs.rotation = Quaternion.Euler(0, 0, 0);
        yield return leafPauseWFS;
        // Leaves 2 and 3 turn a further 90 degrees. Then only leaf 3 turns to -180, which fans the
        // leaves out at 0, -90 and -180.
        for (float t = 0; t <= 1f; t += Time.deltaTime / leafRotationTime)
        {
            leaf2Trs.rotation = Quaternion.Euler(0, 0, Mathf.Lerp(0f, -90f, t));
            leaf3Trs.rotation = Quaternion.Euler(0, 0, Mathf.Lerp(0f, -90f, t));
            yield return null;
        }
        leaf2Trs.rotation = Quaternion.Euler(0, 0, -90f);
        leaf3Trs.rotation = Quaternion.Euler(0, 0, -90f);
        yield return leafPauseWFS;
        for (float t = 0; t <= 1f; t += Time.deltaTime / leafRotationTime)
        {
            leaf3Trs.rotation = Quaternion.Euler(0, 0, Mathf.Lerp(-90f, -180f, t));
            yield return null;
        }
        leaf3Trs.rotation = Quaternion.Euler(0, 0, -180f);
        yield return leafPauseWFS;
        // One `t` drives the fill, the colour and both slides, so they finish together.
        for (float t = 0; t <= 1f; t += Time.deltaTime / cloverAnimationTime)
        {
            clover.fillAmount = Mathf.Lerp(0, 1f, t);
            clover.color = Color.Lerp(Color.black, cloverGray, t);
            leaf1Trs.anchoredPosition = new Vector2(Mathf.Lerp(0, leavesXPivot, t), leaf1Trs.anchoredPosition.y);
            leaf2Trs.anchoredPosition = new Vector2(Mathf.Lerp(0, leavesXPivot, t), leaf2Trs.anchoredPosition.y);
            leaf3Trs.anchoredPosition = new Vector2(Mathf.Lerp(0, leavesXPivot, t), leaf3Trs.anchoredPosition.y);
            cloverTrs.anchoredPosition = new Vector2(Mathf.Lerp(0, cloverXPivot, t), cloverTrs.anchoredPosition.y);
            yield return null;
        }
        clover.fillAmount = 1f;
        clover.color = cloverGray;
        leaf1Trs.anchoredPosition = new Vector2(leavesXPivot, leaf1Trs.anchoredPosition.y);
        leaf2Trs.anchoredPosition = new Vector2(leavesXPivot, leaf2Trs.anchoredPosition.y);
        leaf3Trs.anchoredPosition = new Vector2(leavesXPivot, leaf3Trs.anchoredPosition.y);
        cloverTrs.anchoredPosition = new Vector2(cloverXPivot, cloverTrs.anchoredPosition.y);
        yield return cloverFlashWFS;
        // The gray-to-white and white-to-green steps run back to back with no final snap. The
        // fade-out below starts from `cloverGreen` whatever colour was last set.
        for (float t = 0; t <= 1f; t += Time.deltaTime / cloverToWhiteTime)
        {
            clover.color = Color.Lerp(cloverGray, Color.white, t);
            yield return null;
        }
        for (float t = 0; t <= 1f; t += Time.deltaTime / cloverToGreenTime)
        {
            clover.color = Color.Lerp(Color.white, cloverGreen, t);
            yield return null;
        }
        // With a factor of 1, the bit stays off 0.5 s, then shows on 0.5, off 0.05, on 0.1, off
        // 0.05, on 0.4, off 0.05, and stays on. That is 1.65 s after `bitBlinkDelay`.
        yield return bitBlinkWFS;
        yield return bitBlinkWFS05;
        bit.enabled = true;
        yield return bitBlinkWFS05;
        bit.enabled = false;
        yield return bitBlinkWFS005;
        bit.enabled = true;
        yield return bitBlinkWFS01;
        bit.enabled = false;
        yield return bitBlinkWFS005;
        bit.enabled = true;
        yield return bitBlinkWFS04;
        bit.enabled = false;
        yield return bitBlinkWFS005;
        bit.enabled = true;
        yield return fadeOutWFS;
        for (float t = 0; t <= 1f; t += Time.deltaTime / fadeOutTime)
        {
            leaf1.color = Color.Lerp(Color.white, Color.black, t);
            leaf2.color = Color.Lerp(Color.white, Color.black, t);
            leaf3.color = Color.Lerp(Color.white, Color.black, t);
            clover.color = Color.Lerp(cloverGreen, Color.black, t);
            bit.color = Color.Lerp(Color.white, Color.black, t);
            yield return null;
        }
        // Disabling the images keeps the black logo from drawing over the message canvas.
        leaf1.enabled = false;
        leaf2.enabled = false;
        leaf3.enabled = false;
        clover.enabled = false;
        bit.enabled = false;
        float startupMessageDuration = 0;
        disableGraphicsAdviceText.TextId = "disableGraphicsAdvice";
        // The message runs for the voice clip's length, taken from the source `PlayLocalized2D`
        // returns. The clip key and the text key below both pick mobile or PC from
        // `Application.isMobilePlatform`.
        startupMessageDuration = Audio.PlayLocalized2D(Application.isMobilePlatform ? "StartupMessageMobile" : "StartupMessagePC").Source.clip.length;
        canvasGroup.gameObject.SetActive(true);
        headphonesText.TextId = Application.isMobilePlatform ? "startupMessageMobile" : "startupMessagePC";
        // Multiplying `deltaTime` by 2 makes this fade-in last about half a second.
        for (float t = 0; t <= 1f; t += Time.deltaTime * 2)
        {
            canvasGroup.alpha = t;
            yield return null;
        }
        Color color = new Color32(165, 48, 155, 255);
        // The message stays up for clip length plus 4 s unless the player ends it early.
        for (float t = 0; t <= startupMessageDuration + 4; t += Time.deltaTime)
        {
            // Any key or touch ends the wait at once.
            if (UnityEngine.Input.anyKey || DRADERO.Input.AnyTouch) break;
            // `Mathf.Sin(t * 1.5f)` has a period of about 4.19 s. `Color.Lerp` clamps negative
            // values to 0, so each cycle eases toward the purple for about 2.09 s and then holds
            // white for the same time.
            headphones.color = Color.Lerp(Color.white, color, Mathf.Sin(t * 1.5f));
            disableGraphicsAdviceText.TextComponent.color = Color.Lerp(Color.white, color, Mathf.Sin(t * 1.5f));
            yield return null;
        }
        // The message fade-out reuses the logo's `fadeOutTime`.
        for (float t = 0; t <= 1f; t += Time.deltaTime / fadeOutTime)
        {
            canvasGroup.alpha = Mathf.Lerp(1, 0, t);
            yield return null;
        }
        // This loop adds a half-second pause, counted frame by frame, before the scene change.
        for (float t = 0; t <= 0.5f; t += Time.deltaTime)
        {
            yield return null;
        }
        Debug.Log("Duration: " + (Time.time - startTime) + " seconds.");
        SceneManager.LoadScene("MainMenu");
    }
}
