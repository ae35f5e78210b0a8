/*
 * Walks the Entity on this object through waypointTiles in order. For each tile it turns once
 * toward it, issues moves until the tile below matches, then advances to the next tile. After the
 * last tile it either starts over or restores the frozen flag captured in Start and disables
 * itself.
 */
using UnityEngine;

public class PathWalker : MonoBehaviour
{
    [SerializeField] Tile[] waypointTiles;
    [SerializeField] bool loops;

    Entity follower;
    bool wasFrozen;
    bool needsToRotate, needsToMove, hasReachedTile;
    int tileIndex;

    private void Start()
    {
        follower = GetComponent<Entity>();
        needsToMove = needsToRotate = true;
        wasFrozen = follower.IsFrozen;
    }

    void Update()
    {
        var e = follower;
        if (tileIndex < waypointTiles.Length)
        {
            var t = waypointTiles[tileIndex];
            var dir = (t.transform.position - e.transform.position).normalized;
            if (needsToRotate)
            {
                needsToRotate = false;

                var dot = Vector3.Dot(dir, e.transform.forward);
                float angle = 0f;

                // The direction snaps to a quarter turn. Example: dir (1,0,0) with forward (0,0,1)
                // gives dot 0, so the right vector decides, and a dot of 1 yields 90.
                if (dot < -0.5f)
                {
                    angle = 180f;
                }
                else if (dot > 0.5f)
                {
                    angle = 0f;
                }
                else
                {
                    dot = Vector3.Dot(dir, e.transform.right);
                    angle = dot > 0.5 ? 90f : -90f;
                }

                e.Rotate(angle, false);
            }
            // Waits for any move or turn in progress before checking the tile.
            if (e.IsMoving)
            {
                return;
            }

            if (needsToMove)
            {
                if (e.TileBelow != waypointTiles[tileIndex])
                {
                    e.Move(dir, false);
                    return;
                }

                needsToMove = false;
                hasReachedTile = true;
            }

            if (hasReachedTile)
            {
                hasReachedTile = false;
                needsToMove = true;
                needsToRotate = true;
                tileIndex++;
            }
        }
        else
        {
            if (loops)
            {
                tileIndex = 0;
            }
            else
            {
                e.IsFrozen = wasFrozen;
                enabled = false;
            }
        }
    }
}
