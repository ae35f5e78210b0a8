/*
 * Activates or deactivates each listed GameObject as its entry says, skipping empty entries, and
 * finishes in the same frame.
 */
using UnityEngine;
using System.Collections;
using static DRADERO;

public class ChangeObjectsState :  KQEvent
{
	#region FIELDS
	[SerializeField]
	private ObjectActivationState[] objectsState = null;

	#endregion

	protected override IEnumerator KQEventHandler (KQEvent.KQEventsParams args)
	{
		// Walking from the end means that, when two entries name one object, the earlier entry's
		// setting is applied last and wins.
		for (int i = objectsState.Length - 1; i >= 0; --i) {
			ObjectActivationState s = objectsState [i];
			if (s.gameObject) {
				s.gameObject.SetActive (s.needsToEnable);
			}
		}
		yield break;
	}

	#region STRUCTS

	/// <summary>
	/// Inspector-editable pair of a GameObject and the active state it is given.
	/// </summary>
	[System.Serializable]
	private struct ObjectActivationState
	{
		public GameObject gameObject;
		public bool needsToEnable;
		public ObjectActivationState(GameObject obj, bool needsToEnable)
		{
			gameObject = obj;
			this.needsToEnable = needsToEnable;
		}
	}
	#endregion
}
