/*
 * Fires either the add-companion or the remove-companion logic event with the configured avatar
 * ids, chosen by the add flag, then ends at once.
 */
using UnityEngine;
using System.Collections;
using static DRADERO;

public class AddRemoveCompanions : KQEvent
{
	#region FIELDS
	[SerializeField]
	private string[] avatarIds;

	[SerializeField]
	private bool add;
	#endregion
	protected override IEnumerator KQEventHandler (KQEvent.KQEventsParams args)
	{
		if (add) {
			Events.Fire ("Logic.AddCompanion", avatarIds);
		} else {
			Events.Fire ("Logic.RemoveCompanion", avatarIds);
		}
		yield break;
	}
}
