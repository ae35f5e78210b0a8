using System.Collections;
using UnityEngine;

/// <summary>
/// Event that starts the player's psychedelic camera effect.
/// </summary>
public class SetPsychedelicCameraEffect : KQEvent
{
	/// <summary>
	/// New psychedelic values for the player's SwingingColor defaults.
	/// </summary>
	[SerializeField] private float newSwingValue;
	[SerializeField] private float newHue;
	[SerializeField] private float newSaturation;

	/// <summary>
	/// Time it takes to change the values.
	/// </summary>
	[SerializeField] private float lerpTime;

	// The end of the event is notified manually
	protected override void Start()
	{
		base.Start();
		// The end is reported by hand so the event can finish before the slow colour change
		// completes.
		autoNotifyEnd = false;
	}

	// Change values
	protected override IEnumerator KQEventHandler(KQEventsParams args)
	{
		// Get a reference to the player's SwingingColor component
		PlayerEntity player = args.target as PlayerEntity ?? args.entity as PlayerEntity;

		if (player)
		{
			// Success is reported before the lerp, so later events run while the colours shift.
			NotifyEnd(true);
			SwingingColor swingingColor = player.Camera.GetComponent<SwingingColor>();
			swingingColor.enabled = true;

			// Lerp swingColor's default values to the new ones
			for (float t = 0.0f; t <= 1.0f; t += Time.deltaTime / lerpTime)
			{
				swingingColor.SwingHue = Mathf.Lerp(0.0f, newSwingValue, t);
				swingingColor.Hue = Mathf.Lerp(1.0f, newHue, t);
				swingingColor.Saturation = Mathf.Lerp(1.0f, newSaturation, t);
				yield return null;
			}
		}
		else
		{
			// With no player the event still ends, reporting failure.
			NotifyEnd(false);
			yield return null;
		}
	}
}
