/*
 * Plays an optional sound on the triggering entity, fades the target's first child sprite to
 * transparent over fadeOutTime, then deactivates the target rather than destroying it.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Event that removes a given object.
/// </summary>
public class RemoveObject : KQEvent
{
    // Attributes
    [SerializeField] private GameObject target;
    [SerializeField] private AudioClip soundEffect;
    [SerializeField] private float fadeOutTime;

    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        // Play any sound effect, if any
        if (soundEffect)
        {
            args.entity.FrontHandsAudioSrc.clip = soundEffect;
            args.entity.FrontHandsAudioSrc.Play();
        }

        // Fade out
        if (fadeOutTime > 0.0f)
        {
            SpriteRenderer spriteRenderer = target.GetComponentInChildren<SpriteRenderer>();
            Color startColor = spriteRenderer.color;
            Color endColor = new Color(startColor.r, startColor.g, startColor.b, 0.0f);
            // t advances by frame time divided by fadeOutTime; with fadeOutTime 2 at 60 fps each
            // frame adds about 0.008, so the fade takes roughly 120 frames.
            for (float t = 0.0f; t < 1.0f; t += Time.deltaTime / fadeOutTime)
            {
                spriteRenderer.color = Color.Lerp(startColor, endColor, t);
                yield return null;
            }
        }

        // Destroy object
        target.SetActive(false);
    }
}
