/*
 * Runs a list of SimpleAnimation entries in parallel on this object's transform from one
 * coroutine. Start records the initial local position, rotation and scale, which Play can restore,
 * and optionally starts playing. On each unpaused frame, the coroutine calls Animate on every
 * entry and continues while any reports IsAnimating. When all finish, it clears the started flag
 * and, if restartOnAnimationsOver is set, plays again with the transform reset.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class SimpleAnimator : MonoBehaviour {

    public Quaternion InitialRot {
        get;
        private set;
    }

    public Vector3 InitialPos {
        get;
        private set;
    }

    public Vector3 InitialScl {
        get;
        private set;
    }

    public bool IsTimeScaleInvariant {
        get {
            return isTimeScaleInvariant;
        }
    }

    public bool RestartOnAnimationsOver {
        get {
            return restartOnAnimationsOver;
        }
    }

    [Tooltip("Should the animation start when the object is instantiated?")]
    [SerializeField]
    private bool startOnAwake;

    [Tooltip("Set this boolean to true if animations speed are not affected by time scale")]
    [SerializeField]
    private bool isTimeScaleInvariant;

    [Tooltip("Reset the object as before the animations and starts again")]
    [SerializeField]
    private bool restartOnAnimationsOver;

    [Tooltip("List of animations executed in parallel")]
    [SerializeField]
    private List<SimpleAnimation> animations;

    private Coroutine coroutine;
    private bool isPaused;
    private bool isStarted;

    private void Start() {
        InitialPos = transform.localPosition;
        InitialRot = transform.localRotation;
        InitialScl = transform.localScale;
        if (startOnAwake) {
            Play();
        }
    }

    /// <summary>
    /// Starts only when not already running; otherwise it just clears the pause flag and returns
    /// the running coroutine so callers can yield on it. Every animation is Reset before a new run
    /// starts.
    /// </summary>
    public Coroutine Play(bool resetTransform = false) {
        isPaused = false;
        if (!isStarted) {
            isStarted = true;
            if (resetTransform) {
                transform.localPosition = InitialPos;
                transform.localRotation = InitialRot;
                transform.localScale = InitialScl;
            }
            for (int i = animations.Count - 1; i >= 0; --i) {
                animations[i].Reset();
            }
            coroutine = StartCoroutine(AnimCoroutine());
        }
        return coroutine;
    }

    public void Pause() {
        isPaused = true;
    }

    public void Stop() {
        if (coroutine != null) {
            isPaused = false;
            isStarted = false;
            StopCoroutine(coroutine);
        }
    }

    private IEnumerator AnimCoroutine() {
        bool running = true;
        while (running) {
            // While paused, running keeps its previous value, so the loop keeps yielding without
            // animating. An empty list ends the loop on the first unpaused frame.
            if (!isPaused) {
                running = false;
                for (int i = animations.Count - 1; i >= 0; --i) {
                    SimpleAnimation anim = animations[i];
                    anim.Animate(this);
                    running |= anim.IsAnimating;
                }
            }
            yield return null;
        }
        isStarted = false;
        if (restartOnAnimationsOver) {
            Play(true);
        }
    }

}
