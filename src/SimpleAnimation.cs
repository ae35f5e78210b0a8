/*
 * Each Animate call advances the step's clock by the frame's scaled or unscaled time, turns it
 * into a fraction t of Duration, and writes the transform from the animator's initial position,
 * rotation or scale rather than its current one. Until Reset is called, IsAnimating is false and
 * Animate does nothing.
 */
using System;
using UnityEngine;

/// <summary>
/// One step of a SimpleAnimator: moves, turns or scales the animator's transform from its initial
/// values by Amount over Duration seconds.
/// </summary>
[Serializable]
public class SimpleAnimation
{
    public enum AnimationType { Move, Rotate, Scale }

    [Tooltip("Move adds Amount to the position, Rotate adds Amount as Euler angles, Scale multiplies the scale by Amount")]
    [SerializeField]
    private AnimationType type;

    [SerializeField]
    private Vector3 amount;

    [SerializeField]
    private float duration;

    private float elapsed;

    public bool IsAnimating { get; private set; }

    public void Reset()
    {
        elapsed = 0f;
        IsAnimating = true;
    }

    public void Animate(SimpleAnimator animator)
    {
        if (!IsAnimating)
            return;

        elapsed += animator.IsTimeScaleInvariant ? Time.unscaledDeltaTime : Time.deltaTime;
        // A Duration of zero or less gives t = 1 at once, so the step ends in one frame; Duration
        // 2 after 0.5 s gives t = 0.25.
        float t = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
        Transform trs = animator.transform;
        switch (type)
        {
            case AnimationType.Move:
                trs.localPosition = animator.InitialPos + amount * t;
                break;
            case AnimationType.Rotate:
                trs.localRotation = animator.InitialRot * Quaternion.Euler(amount * t);
                break;
            case AnimationType.Scale:
                // Amount (2,2,2) on an initial scale of (1,1,1) at t = 0.5 gives 1.5 on each axis.
                trs.localScale = Vector3.Lerp(animator.InitialScl, Vector3.Scale(animator.InitialScl, amount), t);
                break;
        }
        // Clears in the same call that writes the final value.
        IsAnimating = t < 1f;
    }
}
