using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows timed subtitles for a cutscene and fires Gui.CutsceneDismissed after the last one has
/// ended.
/// </summary>
public class CutscenesSubtitles : MonoBehaviour {
    [SerializeField]
    private Text subsText;

    private Subtitle[] subs;
    private int currentSubIndex;
    private string currentEventId;
    private string cutDialogueId;
    private float elapsedTime;
    private bool isDialogue;
    private bool isSkippable;

    /// <summary>
    /// Checks whether the environmental subtitles method is currently running.
    /// </summary>
    public bool AreSubsShown { get; private set; }

    /// <summary>
    /// Enables environmental subtitles upon the onset of a new cutscene.
    /// </summary>
    private void Awake() {
        AreSubsShown = false;
        DRADERO.Events.Register("Logic.CutsceneStarted", OnDialogStarted);
        // Dialogues show their subtitles the same way, timed by their speech.
        DRADERO.Events.Register("Logic.DialogStarted", OnDialogStarted);
        DRADERO.Events.Register("Logic.DialogSkipped", OnDialogSkipped);
        // Disables the UI at the beginning.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// When a cutscene is started, initializes the subtitles for its event id.
    /// </summary>
    private void OnDialogStarted(params object[] parameters) {
        // Enables the UI on cutscene start.
        gameObject.SetActive(true);
        // A dialogue that a cutscene cuts short is dismissed when the cutscene is.
        if (AreSubsShown && isDialogue && parameters.Length == 1)
            cutDialogueId = currentEventId;
        // The first parameter must be the cutscene event id as a string, or the cast throws.
        currentEventId = (string)parameters[0];
        // A dialogue comes with (id, 0, isSkippable, expectedDir, actualDir), a cutscene with its id only.
        isDialogue = parameters.Length > 1;
        isSkippable = isDialogue && ((bool)parameters[2] || DRADERO.KQTest.IsTestSkipDialogue);
        // If there is a cutscene already ongoing, kill it.
        if (AreSubsShown) {
            // A new cutscene replaces the one in progress. Clearing the text prevents a stale line
            // from the old cutscene.
            StopAllCoroutines();
            subsText.text = string.Empty;
        }
        elapsedTime = 0;
        currentSubIndex = 0;
        subs = DRADERO.Localization.GetSubtitles(currentEventId);
        StartCoroutine(EnvironmentalSubber(subs, subsText));
    }

    /// <summary>
    /// Skipping a skippable dialogue seeks its speech to the start of the next line.
    /// </summary>
    private void OnDialogSkipped(params object[] parameters) {
        if (!AreSubsShown || !isSkippable)
            return;
        for (int i = 0; i < subs.Length; i++) {
            if (subs[i].StartTime > elapsedTime) {
                DRADERO.Events.Fire("Gui.DialogueSkipped", DRADEROEventPriority.High, subs[i].StartTime);
                return;
            }
        }
    }

    /// <summary>
    /// The dialogue's speech while it plays or is paused; null for a cutscene or once the speech has ended.
    /// </summary>
    private AudioSource Speech {
        get {
            LocalizedAudio speech = isDialogue ? DRADERO.Audio.GetLocalizedSource("DialogueSource") : null;
            return speech && (speech.Source.isPlaying || DRADERO.KQGame.IsPaused) ? speech.Source : null;
        }
    }

    /// <summary>
    /// Renders the given subtitles to the input text field according to their start and end times.
    /// </summary>
    private IEnumerator EnvironmentalSubber(Subtitle[] subs, Text subText) {
        AreSubsShown = true;

        WaitForEndOfFrame wEOF = new WaitForEndOfFrame();
        elapsedTime = 0f;
        bool subOccurring = false;
        currentSubIndex = 0;
        // The index walks forward as each subtitle ends. It can also step back if time falls below
        // the previous end, and this does not happen with a growing elapsedTime. An empty array
        // skips straight to dismissal.
        while (currentSubIndex < subs.Length) {
            // The bounds are strict. A subtitle appears only once elapsedTime is strictly between
            // its start and end, and deltaTime accumulates from the first frame.
            if (!subOccurring && elapsedTime > subs[currentSubIndex].StartTime && elapsedTime < subs[currentSubIndex].EndTime) {
                // Blast off.
                subOccurring = true;
                subText.text = subs[currentSubIndex].Text;
            }
            else if (elapsedTime >= subs[currentSubIndex].EndTime) {
                // Tame text.
                subText.text = string.Empty;
                subOccurring = false;
                currentSubIndex++;
            }
            else if (currentSubIndex >= 1 && elapsedTime < subs[currentSubIndex - 1].EndTime) {
                // Tame text.
                subText.text = string.Empty;
                subOccurring = false;
                currentSubIndex--;
            }
            // Wait for the end of the frame to resume the routine (i.e. assume we are on Update context).
            yield return wEOF;
            // Resume elapsing time, the speech's own while a dialogue's plays.
            AudioSource speech = Speech;
            elapsedTime = speech ? speech.time : elapsedTime + Time.deltaTime;
        }
        // One more frame passes before the dismissal event, so the cleared text is rendered first.
        yield return wEOF;
        // A dialogue is dismissed once its speech has ended.
        while (Speech)
            yield return wEOF;
        // Shown until the dismissal, so a new start in the frames before it stops this routine.
        AreSubsShown = false;
        DRADERO.Events.Fire(isDialogue ? "Gui.DialogueDismissed" : "Gui.CutsceneDismissed", DRADEROEventPriority.BEFOREDIALOGS, currentEventId);
        if (cutDialogueId != null)
            DRADERO.Events.Fire("Gui.DialogueDismissed", DRADEROEventPriority.BEFOREDIALOGS, cutDialogueId);
        cutDialogueId = null;
        // Cutscene finished. So disables this gameobject.
        gameObject.SetActive(false);
    }
}
