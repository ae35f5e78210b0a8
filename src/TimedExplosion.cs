using UnityEngine;
using System.Collections;

/// <summary>
/// A timed explosion that can activate or deactivate objects. If the player is close to the explosion when it goes off,
/// he dies.
/// </summary>
public class TimedExplosion : KQEvent
{
    /// <summary>
    /// Objects to activate when the explosion goes off.
    /// </summary>
    [SerializeField]
    private GameObject[] objectsToActivate;

    /// <summary>
    /// Objects to deactivate when the explosion goes off.
    /// </summary>
    [SerializeField]
    private GameObject[] objectsToDeactivate;

    /// <summary>
    /// If the player is within this radius of the explosion when it goes off, he dies.
    /// </summary>
    [SerializeField]
    private float explosionRadius;

    /// <summary>
    /// Time between the explosion's activation and the actual explosion. Rounded to the nearest frame.
    /// </summary>
    [SerializeField]
    private float fuseTime;

    /// <summary>
    /// Sound the fuse makes while it's burning.
    /// </summary>
    [SerializeField]
    private AudioClip fuseSound;

    /// <summary>
    /// Sound the explosion makes when it goes off.
    /// </summary>
    [SerializeField]
    private AudioClip explosionSound;

    /// <summary>
    /// Event handler. Coroutine.
    /// </summary>
    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        AudioSource source = GetComponent<AudioSource>();
        Transform entityTransform = args.entity.transform;
        Transform transform = this.transform;

        // Start fuse.
        source.Stop();
        source.clip = fuseSound;
        source.loop = true;
        source.Play();
        // The fuse burns only while the entity stays inside the radius; leaving it ends the wait
        // early, so the objects switch at once and the fuse goes out with no blast.
        for (float fuseTime = this.fuseTime; fuseTime > 0 && Vector3.Distance(entityTransform.position, transform.position) < explosionRadius; fuseTime -= Time.deltaTime)
        {
            yield return null;
        }

        // Activate objects.
        for (int i = 0; i < objectsToActivate.Length; i++)
        {
            // The activate and deactivate lists are always applied, whether or not the entity is
            // hit.
            objectsToActivate[i].SetActive(true);
        }

        // Deactivate objects.
        for (int i = 0; i < objectsToDeactivate.Length; i++)
        {
            objectsToDeactivate[i].SetActive(false);
        }

        // Explode if needed.
        if (Vector3.Distance(entityTransform.position, transform.position) < explosionRadius)
        {
            // Set up and play explosion sound.
            source.Stop();
            // Effects are bypassed and the blend set to 2D so the blast plays at full volume,
            // wherever the listener is.
            source.bypassEffects = true;
            source.spatialBlend = 0;
            source.clip = explosionSound;
            source.loop = false;
            source.Play();

            // Make damage.
            args.entity.TakeDamage(9999);

            // Wait for explosion sound.
            yield return new WaitForSeconds(0.5f);

            // false reports the entity died; true above means it escaped.
            NotifyEnd(false);
        }
        else
        {
            source.Stop();
            NotifyEnd(true);
        }
    }
}
