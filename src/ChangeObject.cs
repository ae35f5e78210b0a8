/*
 * When the triggering entity's inventory maps the required item to true, puts an active copy of
 * the new object in the target's place, can consume the item, can cross-fade their sprites, then
 * hides the target. The end is reported with that inventory check's result.
 */
using System.Collections;
using UnityEngine;

public class ChangeObject :  KQEvent
{
	#region FIELDS
	[SerializeField]
	private string requiredInventoryObject;

	[SerializeField]
	private bool removeObjectAfterUse = false;

	[SerializeField]
	private GameObject targetObject;

	[SerializeField]
	private GameObject newObject;

	[SerializeField]
	private bool fadeBetweenObjects;


	#endregion

	protected override IEnumerator KQEventHandler (KQEvent.KQEventsParams args)
	{
		Entity entity = args.entity;
		bool valutation;
		// A missing key and a false value both fail the check and leave the scene untouched;
		// TryGetValue sets valutation to false for a missing key, so false is reported.
		if (entity.Inventory.TryGetValue (requiredInventoryObject, out valutation) && valutation) {
			if (removeObjectAfterUse)
				entity.Inventory.Remove (requiredInventoryObject);
			Vector3 position = targetObject.transform.position;
			Quaternion rotation = targetObject.transform.rotation;
			Transform localParent = targetObject.transform.parent;
			// Instantiate with a parent takes the world pose, so the new object takes the target's
			// place under the same parent.
			GameObject go = Instantiate (newObject, position, rotation, localParent);
			go.SetActive (true);
			if (fadeBetweenObjects) {
				SpriteRenderer sr0 = targetObject.GetComponentInChildren<SpriteRenderer> ();
				SpriteRenderer sr1 = go.GetComponentInChildren<SpriteRenderer> ();
				if (sr0 && sr1) {
					Color c0 = sr0.color;
					Color c1 = sr1.color;
					Color c2 = new Color (0, 0, 0, 0);
					float t = 0;
					// t grows by frame time, so the fade takes about one second: the old sprite
					// fades to transparent black while the new one rises from it to its own
					// colour.
					while (t <= 1) {
						sr0.color = Color.Lerp (c0, c2, t);
						sr1.color = Color.Lerp (c2, c1, t);
						t += Time.deltaTime;
						yield return null;
					}

				}
			}
			targetObject.SetActive (false);
		}
		NotifyEnd (valutation);
	}
}
