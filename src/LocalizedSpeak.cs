using System.Collections;
using UnityEngine;
using static DRADERO;

/// <summary>
/// Event that makes an Object speak a random sound.
/// </summary>
public class LocalizedSpeak : KQEvent
{
    // Encapsulation
    private enum SpeakMode { Random, Sequential }

    /// <summary>
    /// Object to be affected by this Event.
    /// </summary>
    [SerializeField] private Entity alternateEntity;

    /// <summary>
    /// How the next speech is picked.
    /// </summary>
    [SerializeField] private SpeakMode speakMode;

    /// <summary>
    /// 'Say' sound code string.
    /// </summary>
    [SerializeField] private string[] speechIds;

    // Internal vars
    private int index = -1;

    // Event started
    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        // The inspector entity overrides the caller, so a scene can make someone other than the
        // event's entity speak.
        Entity entity = alternateEntity ? alternateEntity : args.entity;

        // Set speech to say and play it
        if (speechIds != null && speechIds.Length > 0)
        {
            // Pick next speech id
            if (speakMode == SpeakMode.Random) index = Random.Range(0, speechIds.Length);
            else if (speakMode == SpeakMode.Sequential) index = (++index) % speechIds.Length;

            // Start saying it
            entity.Say(speechIds[index], false);

            // Wait for speech time
            AudioClip voice = entity.VoiceAudioSrc.clip;
			// A missing clip is taken to mean no localized line exists for the id, so the event
			// ends at once instead of waiting.
			if (voice)
			{
				float time = voice.length;
				// Counting down by frame time keeps the event running for the clip's length, so
				// later events start only after the line ends; a clip of 0 seconds still waits one
				// frame.
				while (time >= 0.0f)
				{
					yield return null;
					time -= Time.deltaTime;
				}
			}
			else Debug.LogWarning("No Localized speak found for ID: " + speechIds[index]);
        }
    }
}
