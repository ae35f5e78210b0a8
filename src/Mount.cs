using UnityEngine;
using System.Collections;

/// <summary>
/// Place the mount image on top of arrow.
/// </summary>
public class Mount : KQEvent
{
    [SerializeField] private Sprite mountSprite;
    [SerializeField] private Entity rider;
    [SerializeField] private bool hasToMount;
    private AudioClip mountClip;

    protected override void Start()
    {
        base.Start();
        mountClip = Resources.Load<AudioClip>("Audio/Sfx/LargeObjects/Interaction/HorseMount");
    }

    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        // The inspector rider wins over the caller's entity.
        Entity entity = rider ? rider : args.entity;
        Transform entityTransform = entity.transform;
        // The mount sprite hangs under the entity's child named "Arrow"; mounting and dismounting
        // both expect that child to exist.
        Transform arrow = entityTransform.Find("Arrow");

        entity.FrontHandsAudioSrc.Stop();
        entity.FrontHandsAudioSrc.clip = mountClip;
        entity.FrontHandsAudioSrc.Play();

        if (hasToMount)
        {
            // Create horse game object
            GameObject mount = new GameObject("Mount");

            // Add a sprite renderer and set its image to the mount sprite and put it on top of the arrow
            SpriteRenderer spriteRenderer = mount.AddComponent<SpriteRenderer>();
            Transform mountTransform = mount.transform;
            mountTransform.SetParent(arrow);
            mountTransform.localPosition = Vector3.zero;
            // The -90 degree roll lines the sprite up with the arrow, and sorting order 2 draws it
            // above the arrow.
            mountTransform.localRotation = Quaternion.Euler(0.0f, 0.0f, -90.0f);
            spriteRenderer.sprite = mountSprite;
            spriteRenderer.sortingOrder = 2;

            //Set the walk type of entity to riding
            entity.WalkType = EntityWalkType.Horse;
        }
        else
        {
            //Destroy the mount image game object if there is one
            var prevMount = arrow.childCount > 0 ? arrow.GetChild(0) : null;
            // Dismounting removes only the arrow's first child, taken to be the mount; mounting
            // twice leaves an older mount image behind.
            if (prevMount) Destroy(prevMount.gameObject);

            //Make the walk type normal
            entity.WalkType = EntityWalkType.Humanoid;
        }

        yield break;
    }
}
