using UnityEngine;
using System.Collections;


/// <summary>
/// An event that starts a Fable-style dialog based on the specified Id.
/// Starting the event stops player control.
/// This event stops listening to Player interaction.
/// </summary>
public class StartDialogue : KQEvent
{
    /// <summary>
    /// The expected player direction once the dialogue scene is launched.
    /// This is useful for the game designer to indicate the Player in which direction he should look to.
    /// </summary>
    public enum DialogueDirection
    {
        /// <summary>
        /// Irrelevant keeps the player's current facing.
        /// </summary>
        Irrelevant,
        North,
        South,
        West,
        East,
    }
    
    /// <summary>
    /// Id of the KQ-style dialog, as it appears in dialogue.xml
    /// </summary>
    [SerializeField]
    protected string eventDialogueId;

    /// <summary>
    /// The direction in which the player should look to at the end of the conversation.
    /// </summary>
    [SerializeField]
    private DialogueDirection expectedPlayerDirection = DialogueDirection.Irrelevant;

    /// <summary>
    /// Should the dialogue be skippable?
    /// </summary>
    [SerializeField]
    private bool isSkippable = false;

    private bool isUsed = false;
    private float prev3DVolume;
    private float prevSfxVolume;
    private float prevMusicVolume;

    protected override void Start()
    {
        base.Start();

        // The skip listener is registered only for skippable dialogues or when the test setting
        // skips dialogue.
        if (isSkippable || DRADERO.KQTest.IsTestSkipDialogue)
        {
            DRADERO.Events.Register("Gui.DialogueSkipped", OnDialogueSkipped);
        }
    }

    private void OnDialogueSkipped(object[] parameters)
    {
        // Skipping seeks the current dialogue clip to the time carried by the event.
        LocalizedAudio localized = DRADERO.Audio.GetLocalizedSource("DialogueSource");

        // The event's first parameter must be a boxed float or the cast throws.
        float time = (float)parameters[0];

        if(localized != null)
        {
            AudioSource source = localized.Source;
            // Seeks are ignored past the clip's end, since setting time beyond its length isn't
            // allowed.
            if (time < source.clip.length)
                source.time = time;
        }
    }

    /// <summary>
    /// Event handler. Controls the event. Coroutine.
    /// This is a modified version of the KQEvent KQEventHandler.
    /// </summary>
    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        // Get the game objects that took part in the event.
        Entity entity = args.entity; // Caller entity.

        // The entity taking part in the conversation.
        Entity target = args.target;
        
        // Either side may be the player; the caller is tried first.
        PlayerEntity involvedPlayer = (entity as PlayerEntity) ?? (target as PlayerEntity);

        // Immediately halt the player's current conversation, if there is one.
        if (involvedPlayer)
        {
            if (involvedPlayer.IsConcentrating)
                involvedPlayer.Concentrate(false);
			involvedPlayer.StopTalking();
        }
        
        // Stop player from moving and begin the conversation.
        entity.IsFrozen = true;
        // The caller entity is always frozen, even when it isn't the player.
        entity.CurrentState = EntityState.Dialogue;

        // Any target present is frozen too, so the conversation partner stays put.
        if (target)
        {
            // Stop the target from moving as well
            target.IsFrozen = true;
            target.CurrentState = EntityState.Dialogue;
        }

        Debug.Log(eventDialogueId);

        // Wait for dramatic effect.
        DRADERO.Events.Fire("Logic.DialogPoppedIn");
        // Volumes are read only after this pause, so any change made during it is kept as the
        // baseline.
        yield return new WaitForSeconds(1f);

        // Tune down other noises for conversation.
        DRADERO.Audio.Mixer.GetFloat("3DVolume", out prev3DVolume);
        DRADERO.Audio.Mixer.GetFloat("2DMusicVolume", out prevMusicVolume);
        DRADERO.Audio.Mixer.GetFloat("2DSfxVolume", out prevSfxVolume);
       
        // Soft fade
        for (float f = 0; f < 1f; f += Time.deltaTime * 2f)
        {
            // The step is twice the frame time, so each fade takes about half a second and lowers
            // each group by 20 dB.
            DRADERO.Audio.Mixer.SetFloat("3DVolume", Mathf.Lerp(prev3DVolume, prev3DVolume - 20, f));
            DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", Mathf.Lerp(prevMusicVolume, prevMusicVolume - 20, f));
            DRADERO.Audio.Mixer.SetFloat("2DSfxVolume", Mathf.Lerp(prevSfxVolume, prevSfxVolume - 20, f));
            
            yield return null;
        }
        

        Vector3 playerOriginalDirection = Vector3.zero;

        if (DRADERO.KQGame.Player)
        {
            playerOriginalDirection = DRADERO.KQGame.Player.transform.forward;
        }
        else
        {
            // With no player the coroutine ends here, leaving the entities frozen and the volumes
            // lowered.
            yield break;
        }

        Vector3 desiredDirection;
        
        switch (expectedPlayerDirection)
        {
            case DialogueDirection.North:
                desiredDirection = Vector3.forward;
                break;
            case DialogueDirection.South:
                desiredDirection = Vector3.back;
                break;
            case DialogueDirection.West:
                desiredDirection = Vector3.left;
                break;
            case DialogueDirection.East:
                desiredDirection = Vector3.right;
                break;
            default:
                // Irrelevant, or any value not listed, keeps the direction the player already
                // faces.
                desiredDirection = playerOriginalDirection;
                break;
        }

        // Start conversation.
        DRADERO.Events.Fire("Logic.DialogStarted", DRADEROEventPriority.AboveNormal, new object[] { eventDialogueId, 0, isSkippable, desiredDirection, playerOriginalDirection});

        // Wait for CBF Event “Gui.DialogueDismissed”, which is fired by the GUI when the player has finished this dialog event.
        // The GUI corresponds to the “dialogue” Gui Definition.
        yield return new WaitForCBFEvent("Gui.DialogueDismissed");

        // Stop the dialogue audio.
        DRADERO.Audio.StopLocalized("DialogueSource", true);
        
        // Change music volume back to normal.
        // Soft fade
        for (float f = 0; f < 1f; f += Time.deltaTime * 2f)
        {
            // Mirrors the fade-down, raising each group by 20 dB in about half a second.
            DRADERO.Audio.Mixer.SetFloat("3DVolume", Mathf.Lerp(prev3DVolume - 20, prev3DVolume, f));
            DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", Mathf.Lerp(prevMusicVolume - 20, prevMusicVolume, f));
            DRADERO.Audio.Mixer.SetFloat("2DSfxVolume", Mathf.Lerp(prevSfxVolume - 20, prevSfxVolume, f));
            
            yield return null;
        }

        // Sets the exact saved levels, since the loop stops just short of t equal to 1.
        DRADERO.Audio.Mixer.SetFloat("3DVolume", prev3DVolume);
        DRADERO.Audio.Mixer.SetFloat("2DMusicVolume", prevMusicVolume);
        DRADERO.Audio.Mixer.SetFloat("2DSfxVolume", prevSfxVolume);
        
        // Both sides return to Idle.
        entity.IsFrozen = false;
        entity.CurrentState = EntityState.Idle;

        // Any target present is unfrozen, not only a player target.
        if (target)
        {
            target.IsFrozen = false;
            target.CurrentState = EntityState.Idle;
        }
    }
    
    /// <summary>
    /// Id of the dialogue as it appears in dialogue.xml
    /// </summary>
    public string Id { get { return eventDialogueId; } }

    /// <summary>
    /// Is this dialogue skippable?
    /// </summary>
    public bool IsSkippable { get { return isSkippable; } }
}
