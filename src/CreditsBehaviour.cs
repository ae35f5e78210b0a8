using System.Collections;
using UnityEngine;

/// <summary>
/// Credits overlay driven by CBF events. It starts inactive and shows itself on roll-in, then
/// deactivates itself once the roll and fades are done.
/// </summary>
public class CreditsBehaviour : MonoBehaviour {
    private Animator creditsAnimator;
    private CanvasGroup canvasGroup;
    private Coroutine creditsRoutine;

    [SerializeField]
    private float fadeInTime = .5f;
    [SerializeField]
    private float fadeOutTime = .5f;
    [SerializeField]
    private float dismissionDelay = 2f;

    /// <summary>
    /// Registers CBF events in gui scene.
    /// </summary>
    private void Awake() {
        DRADERO.Events.Register("Logic.CreditsRollIn", OnCreditsRollIn);
        DRADERO.Events.Register("Logic.CreditsSkipped", OnCreditsSkipped);
        creditsAnimator = GetComponentInChildren<Animator>();
        canvasGroup = GetComponent<CanvasGroup>();
        // Disables the UI at the beginning.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows the credits text rolling (and fading) in.
    /// </summary>
    private void OnCreditsRollIn(params object[] parameters) {
        gameObject.SetActive(true);
        // Optional event parameters override the serialized defaults. They must be boxed floats,
        // because an int argument fails the unboxing cast.
        float fadeTime = parameters.Length > 0 ? (float)parameters[0] : fadeInTime;
        float dismissTime = parameters.Length > 1 ? (float)parameters[1] : dismissionDelay;
        // The coroutine runs on DRADERO.Gui, not on this object, so it keeps running until the code
        // that deactivates this object.
        creditsRoutine = DRADERO.Gui.StartCoroutine(WaitAndFade(1, fadeTime, dismissTime));
    }

    /// <summary>
    /// Starts fading out, until the alpha reaches zero and this component is deactivated.
    /// </summary>
    private void OnCreditsSkipped(params object[] parameters) {
        if (gameObject.activeSelf) {
            // Skipping only matters while the credits are visible. The running WaitAndFade stops, so
            // only this one ends the credits.
            DRADERO.Gui.StopCoroutine(creditsRoutine);
            creditsRoutine = DRADERO.Gui.StartCoroutine(WaitAndFade(0, fadeOutTime, 0));
        }
    }

    /// <summary>
    /// The alpha argument is the fade target. A target of 0 is a skip: it neither rolls the credits
    /// in again nor waits for the roll, and the fixed fade-out starts from the alpha reached.
    /// </summary>
    private IEnumerator WaitAndFade(float alpha, float time, float dismissionDelay) {
        bool isRollIn = alpha > 0;
        if (isRollIn) {
            // The credits start to roll in here. So the animator must set the trigger.
            creditsAnimator.SetTrigger("rollIn");
            // Also, the credits screen's voice event must be played.
            DRADERO.Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.IMMEDIATE, "CreditsScreen");
        }

        // Performs very quick fade in.
        if (time != 0) {
            float initialAlpha = canvasGroup.alpha;
            // The step is unscaled delta divided by time, so the fade takes about `time` seconds
            // even while timeScale is 0. For example, time 0.5 at 60 fps gives about 30 frames.
            for (float progress = 0f; progress < 1f; progress += Time.unscaledDeltaTime / time) {
                canvasGroup.alpha = Mathf.Lerp(initialAlpha, alpha, progress);
                yield return null;
            }
        }
        // This snaps to the target, because the loop exits with the last lerp step slightly
        // short of it.
        canvasGroup.alpha = alpha;
        // A roll-in waits for 2 seconds.
        for (float elapsed = 0f; isRollIn && elapsed < 2f; elapsed += Time.unscaledDeltaTime) {
            yield return null;
        }

        // Then it waits for the animation in the animator to be over.
        while (isRollIn && (creditsAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1 || creditsAnimator.IsInTransition(0))) {
            yield return null;
        }

        DRADERO.Events.Fire("Gui.CreditsOver", DRADEROEventPriority.IMMEDIATE);

        // Performs fade out.
        for (float progress = 0f; progress < 1; progress += Time.unscaledDeltaTime * 0.5f) {
            canvasGroup.alpha = Mathf.Lerp(alpha, 0, progress);
            yield return null;
        }

        // Waits for fading-out of credits to be over.
        for (float elapsed = 0f; elapsed < dismissionDelay; elapsed += Time.unscaledDeltaTime) {
            yield return null;
        }

        // Credits screen finished. Thus disables this gameobject.
        DRADERO.Events.Fire("Gui.CreditsDismissed", DRADEROEventPriority.IMMEDIATE);
        gameObject.SetActive(false);
    }
}
