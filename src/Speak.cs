using System.Collections;
using UnityEngine;
using static DRADERO;

/// <summary>
/// Event that makes an Object speak a random sound.
/// </summary>
public class Speak : KQEvent
{
	// Encapsulation
	private enum SpeakMode { Random, Sequential }

	/// <summary>
	/// How the next speech is picked.
	/// </summary>
	[SerializeField] private SpeakMode speakMode;

	/// <summary>
	/// Clips that can be said.
	/// </summary>
	[SerializeField] private AudioClip[] speechClips;

	// Internal vars
	private int index = -1;

	// Event started
	protected override IEnumerator KQEventHandler(KQEventsParams args)
	{
		// Set speech to say and play it
		if (speechClips != null && speechClips.Length > 0)
		{
			// Pick next speech
			if (speakMode == SpeakMode.Random) index = Random.Range(0, speechClips.Length);
			else if (speakMode == SpeakMode.Sequential) index = (++index) % speechClips.Length;

			// Start saying it
			args.target.Say(speechClips[index], true);
		}

		// The event ends at once and does not wait for the clip to finish, unlike the localized
		// version.
		yield break;
	}
}
