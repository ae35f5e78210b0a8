/*
 * Enables or disables each listed component as its entry says, skipping entries whose component is
 * missing, and finishes in the same frame.
 */
using UnityEngine;
using System.Collections;
using static DRADERO;

public class ChangeBehaviourState :  KQEvent
{
	#region FIELDS
	[SerializeField]
	private BehaviourActivationState[] objectsState = null;
	#endregion

	protected override IEnumerator KQEventHandler (KQEvent.KQEventsParams args)
	{
		// Walking from the end means that, when two entries name one component, the earlier
		// entry's setting is applied last and wins.
		for (int i = objectsState.Length - 1; i >= 0; --i) {
			BehaviourActivationState s = objectsState [i];
			if (s.behaviour) {
				s.behaviour.enabled = s.needsToEnable;
			}
		}
		yield break;
	}

	#region STRUCTS

	/// <summary>
	/// Inspector-editable pair of a component and the enabled state it is given.
	/// </summary>
	[System.Serializable]
	private struct BehaviourActivationState
	{
		public Behaviour behaviour;
		public bool needsToEnable;
		public BehaviourActivationState(Behaviour behaviour, bool needsToEnable)
		{
			this.behaviour = behaviour;
			this.needsToEnable = needsToEnable;
		}
	}
	#endregion
}
