using UnityEngine;
using System.Collections;

/// <summary>
/// An event that teleports an entity to the destination tile.
/// </summary>
public class Teleport : KQEvent
{
    enum Orientation
    {
        North,
        South,
        West,
        East,
    }

    /// <summary>
    /// A reference towards the destination
    /// </summary>
    [SerializeField]
    private Tile destination;

    /// <summary>
    /// The way the entity will be facing when heading towards its reference direction relative to the #{destination}
    /// </summary>
    [SerializeField]
    private Orientation orientation;

    /// <summary>
    /// The sound the entity will play when teleporting
    /// </summary>
    [SerializeField]
    private AudioClip teleportSound;
    /// <summary>
    /// Event handler. Controls the event. Coroutine.
    /// </summary>
    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        PlayerEntity player = null;
        Entity entity = args.entity;
        // Read first, so a missing destination throws before any sound or freeze.
        Vector3 dest = destination.transform.position;
        Vector3 newDir = Vector3.zero;
        // Saved so the entity goes back to its earlier frozen state after the jump.
        bool wasFrozen = entity.IsFrozen;
		
		DRADERO.Audio.Play2D(teleportSound, false, 0f, "teleportSfx", DRADERO.Audio.SfxGroup2D);
		
        // Set newDir via orientation
        switch (orientation)
        {
            case Orientation.North:
                newDir = Vector3.forward;
                break;
            case Orientation.South:
                newDir = Vector3.back;
                break;
            case Orientation.West:
                newDir = Vector3.left;
                break;
            case Orientation.East:
                newDir = Vector3.right;
                break;
        }

        entity.IsFrozen = true;

        if (entity.IsPlayer)
        {
            player = (PlayerEntity)entity;
            // For the player, the move waits until the spot has fully closed, which hides the
            // jump.
            yield return player.LightOnMove.WaitForChangeSpotSize(player.LightOnMove.LightDownTime, 0f, 0f);
        }

        // Calculate angle to rotate.
        float dotProduct = Vector3.Dot(newDir, entity.transform.forward);
        float angle = 0;
        if (dotProduct < -0.5f)
        {
            // 180 degrees.
            angle = 180;
        }
        else if (dotProduct > 0.5f)
        {
            // 0 degrees.
            angle = 0;
        }
        else
        {
            // 90 or -90 degrees.
            dotProduct = Vector3.Dot(newDir, entity.transform.right);
            // A positive dot with the right vector means the target lies to the right, which turns
            // by +90.
            angle = dotProduct > 0.5 ? 90 : -90;
        }

        // Both calls pass true and happen with the spot closed, so the change isn't seen.
        entity.Move(dest, true);
        entity.Rotate(angle, true);

        if (entity.IsPlayer)
        {
            // restore spotlight.
            yield return player.LightOnMove.WaitForChangeSpotSize(player.LightOnMove.LightUpTime, 0f,
                player.LightOnMove.StationarySize);
        }

        entity.IsFrozen = wasFrozen;
    }
    
    /// <summary>
    /// Get the destination
    /// </summary>
    public Tile Destination
    {
        get { return destination; }
        set { destination = value; }
    }
}
