using System.Collections;
using UnityEngine;
using static DRADERO;

/// <summary>
/// Event that rotates an Entity so it faces its next waypoint tile and then makes
/// it walk to it, one waypoint tile at a time. 
/// </summary>
public class PathFollower : KQEvent
{
	// Attirbutes
	[SerializeField] private Entity follower;
	[SerializeField] private bool loops;
	[SerializeField] private Tile[] waypointTiles;

	// Moving the entity
	protected override IEnumerator KQEventHandler(KQEventsParams args)
	{
		// Get entity to move
		Entity entity = follower ? follower : args.entity;

		// Store current state
		bool whilePathFollowing = true;
		bool prevIsFrozen = entity.IsFrozen;

		// Do as many times as needed (while path following)
		do
		{
			// Only loops can repeat the walk, because this flag is cleared before every pass.
			whilePathFollowing = false;

			// Follow path
			for (int i = 0; i < waypointTiles.Length; ++i)
			{
				// Use the next waypoint tile
				Tile wpTile = waypointTiles[i];

				// The direction is sorted into forward, back, right or left by dot products
				// against 0.5 thresholds, so waypoints are expected to lie along the grid axes.
				Vector3 dir = (wpTile.transform.position - entity.transform.position).normalized;
				float dotWithDir = Vector3.Dot(dir, entity.transform.forward);
				float rot = 0.0f;
				if (dotWithDir < -0.5f) rot =  180.0f;
				else if (dotWithDir > 0.5f) rot = 0.0f;
				else
				{
					dotWithDir = Vector3.Dot(dir, entity.transform.right);
					rot = dotWithDir > 0.5 ? 90.0f : -90.0f;
				}

				// Rotate entity to face the waypoint
				while (!entity.IsIdle)
				{
					// Stops the coroutine if this event object was destroyed while waiting.
					if (!this) yield break;
					yield return null;
				}
				// Rotation starts only once the entity is idle, so a move or turn still in
				// progress is never cut short.
				entity.Rotate(rot, false);

				// Wait until entity finishes rotating
				while (!entity.IsIdle)
				{
					if (!this) yield break;
					yield return null;
				}

				// Move the entity
				// If the waypoint is the tile below the entity just finished a round of movement that may
				// have caused a displacement, in that case it is safe to check once more if the entity
				// is still on the waypoint, if it is don't move
				while (entity.TileBelow != wpTile)
				{
					if (!this) yield break;
					// Move is repeated each frame until the entity stands on the waypoint; if it
					// is already there, no move is made.
					entity.Move(dir, false);
					yield return null;
				}
			}
		} while (whilePathFollowing || loops);

		// Set back, the prev state of the entity according to the fields of this class
		entity.IsFrozen = prevIsFrozen;
	}
}
