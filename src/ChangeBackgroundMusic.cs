/*
 * Hands the clip and its id to the audio system's changer coroutine, passing lerpTime for both
 * timing arguments, and waits until it finishes.
 */
using UnityEngine;
using System.Collections;
using static DRADERO;

public class ChangeBackgroundMusic : KQEvent
{
	#region FIELDS
	[SerializeField]
	private AudioClip clip;

	[SerializeField]
	private string audioClipId;

	[SerializeField]
	private float lerpTime;

	#endregion

	protected override IEnumerator KQEventHandler (KQEvent.KQEventsParams args)
	{
		yield return Audio.StartCoroutine(Audio.AudioChanger(audioClipId, clip, lerpTime, lerpTime));
	}

}
