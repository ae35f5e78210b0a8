/*
 * Plays a door crossing: the entity is frozen while one or two door sprites swing 90 degrees open
 * with a sound, then the doors become walkable and the entity steps forward twice. After that the
 * doors turn unwalkable and swing shut with a second sound, and one-shot crossings may give them
 * sound-sensing ids. Any other CrossArea found on a door is notified as ended. A temporary
 * AudioSource plays both sounds and is removed at the end.
 */
using System.Collections;
using UnityEngine;

public class CrossArea : KQEvent
{
    [SerializeField] private float doorRotationSpeed = 45f;
    [SerializeField] private LargeObject doorSx = null;
    [SerializeField] private LargeObject doorDx = null;
    [SerializeField] private AudioClip openDoorSound = null;
    [SerializeField] private AudioClip closeDoorSound = null;
    [SerializeField] private string[] barrierSensingIds = null;
    private Transform doorSpriteSx;
    private Transform doorSpriteDx;


    private void Awake()
    {
        // Only the door's first child is rotated, while the LargeObject itself keeps its
        // transform.
        doorSpriteSx = doorSx != null ? doorSx.transform.GetChild(0) : null;
        doorSpriteDx = doorDx != null ? doorDx.transform.GetChild(0) : null;
    }

    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        Entity entity = args.entity;
        AudioSource doorSound = gameObject.AddComponent<AudioSource>();
        doorSound.spatialBlend = 1f;
        entity.IsFrozen = true;
        if (entity.IsPlayer)
        {
            ((PlayerEntity)entity).CanConcentrate = false;
        }

        doorSound.clip = openDoorSound;
        // Pitch stretches the clip to match the swing: at 45 degrees per second a 90-degree swing
        // takes 2 s, so a 1 s clip plays at pitch 0.5.
        doorSound.pitch = doorSound.clip.length / (90f / doorRotationSpeed);
        doorSound.Play();
        float f = 0f;
        while (f < 90f)
        {
            if (doorSx)
            {
                doorSpriteSx.Rotate(Vector3.forward, Time.deltaTime * doorRotationSpeed, Space.Self);
            }

            if (doorDx)
            {
                doorSpriteDx.Rotate(Vector3.forward, -Time.deltaTime * doorRotationSpeed, Space.Self);
            }

            yield return null;
            // The angle is not clamped, so the last frame can turn the sprite slightly past 90
            // degrees.
            f += Mathf.Abs(Time.deltaTime * doorRotationSpeed);
        }

        if (doorSx)
        {
            doorSx.IsWalkable = true;
        }

        if (doorDx)
        {
            doorDx.IsWalkable = true;
        }

        entity.IsFrozen = false;
        // Two steps along the entity's facing carry it through the doorway, and each step waits
        // until the move finishes.
        for (var i = 0; i < 2; i++)
        {
            entity.Move(entity.transform.forward);
            while (entity.IsMoving)
                yield return null;
        }

        entity.IsFrozen = true;
        if (doorSx)
        {
            CrossArea ca;
            // A CrossArea on the door itself is ended with success unless it is this event.
            if ((ca = doorSx.GetComponent<CrossArea>()) && ca != this)
            {
                ca.NotifyEnd(true);
            }

            doorSx.IsWalkable = false;
        }

        if (doorDx)
        {
            CrossArea ca;
            if ((ca = doorDx.GetComponent<CrossArea>()) && ca != this)
            {
                ca.NotifyEnd(true);
            }

            doorDx.IsWalkable = false;
        }

        doorSound.clip = closeDoorSound;
        doorSound.pitch = doorSound.clip.length / (90f / doorRotationSpeed);
        doorSound.Play();

        f = 0f;
        while (f < 90f)
        {
            if (doorSx)
            {
                doorSpriteSx.Rotate(Vector3.forward, -Time.deltaTime * doorRotationSpeed, Space.Self);
            }

            if (doorDx)
            {
                doorSpriteDx.Rotate(Vector3.forward, Time.deltaTime * doorRotationSpeed, Space.Self);
            }

            yield return null;
            f += Mathf.Abs(Time.deltaTime * doorRotationSpeed);
        }

        // Only non-reusable crossings give the ids to the doors, and barrierSensingIds must not be
        // null when this line runs.
        if (!IsReusable && barrierSensingIds.Length > 0)
        {
            if (doorSx)
            {
                doorSx.SenseSoundIds = barrierSensingIds;
            }

            if (doorDx)
            {
                doorDx.SenseSoundIds = barrierSensingIds;
            }
        }

        if (entity.IsPlayer)
        {
            ((PlayerEntity)entity).CanConcentrate = true;
        }

        entity.IsFrozen = false;
        Destroy(doorSound);

        yield break;
    }
}
