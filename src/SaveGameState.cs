using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static DRADERO;

/// <summary>
/// Event that starts the saving the game state.
/// </summary>
public class SaveGameState : KQEvent
{
	protected override IEnumerator KQEventHandler(KQEventsParams args)
	{
		// Saving is skipped with a warning when the game is not in a valid state.
		if (KQGame.KQOK)
		{
			// Try to save game state
			IsEnded = true;
			// The payload carries a readable time and date stamp plus seconds since startup as
			// time played.
			Events.Fire("Logic.SaveGame", DRADEROEventPriority.LOW, new KeyValuePair<string, object>[] {
										  new KeyValuePair<string, object>("timestamp", System.DateTime.Now.ToShortTimeString() + " | " + System.DateTime.Now.ToShortDateString()),
										  new KeyValuePair<string, object>("timePlayed", Time.time) });
			Debug.Log("Game State Saved!");
		}
		else Debug.LogWarning("Game State NOT Saved!");

		yield return null;
	}
}
