/*
 * Plays the explosion clip as 2D sound on this object's AudioSource, cutting off whatever was
 * playing, then kills the triggering entity with a silent death.
 */
using UnityEngine;
using System.Collections;
using static DRADERO;

public class BubbleExplosion : KQEvent
{
	#region FIELDS
	
	/// <summary>
	/// The bubble explosion clip.
	/// </summary>
	[SerializeField]
	private AudioClip bubbleExplosion;
	
	#endregion
	protected override IEnumerator KQEventHandler(KQEvent.KQEventsParams args)
	{
		AudioSource audio = GetComponent<AudioSource> ();
		audio.Stop ();
		audio.spatialBlend = 0;
		audio.clip = bubbleExplosion;
		audio.loop = false;
		audio.Play ();
		args.entity.Die (true);
		yield break;
	}
}
