using System.Collections;
using UnityEngine;

/// <summary>
/// Event that rotates a door at a given pivot.
/// </summary>
public class OpenCloseDoor : KQEvent
{
	// Attributes
	[SerializeField] protected GameObject obstacle;
	[SerializeField] private bool setWalkable;
	[SerializeField] private float anglesPerSecond;
	[SerializeField] private Vector3 rotationPivot;

	// Animate door
	protected override IEnumerator KQEventHandler(KQEventsParams args)
	{
		// Obstacle walkability
		LargeObject largeObjectComp;
		Wall wallComp;
		if ((largeObjectComp = obstacle.GetComponent<LargeObject>()))
			largeObjectComp.IsWalkable = setWalkable;
		else if ((wallComp = obstacle.GetComponent<Wall>()))
			wallComp.IsWalkable = setWalkable;

		// Play SFX for the door closing or opening
		AudioSource objectSFX;
		if ((objectSFX = obstacle.GetComponent<AudioSource>()))
			objectSFX.Play();

		// Rotate 90 degrees in an exact amount of seconds
		float duration = 90.0f / Mathf.Abs(anglesPerSecond);
		float time = 0.0f;
		while (time < duration)
		{
			// Rotation happens around a fixed world point on the Y axis; a negative
			// anglesPerSecond swings the door the other way in the same time. The last step is
			// cut short so the door stops at exactly 90 degrees.
			float step = Mathf.Clamp(Time.deltaTime, 0f, duration - time);
			obstacle.transform.RotateAround(rotationPivot, Vector3.up, step * anglesPerSecond);
			yield return null;
			time += step;
		}
	}
}
