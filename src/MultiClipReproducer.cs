/*
 * Plays an AudioSource through a list of clips, either in order or at random, with a random pause
 * after each clip, and stops once as many clips as the list holds have played unless the source
 * loops. Update acts as a small state machine: it counts down the current clip, then the pause,
 * then picks the next clip or disables itself. Combat on the parent Entity stops it at once, and a
 * non-idle entity ends the run unless keepPlayingWhenNotIdle is set.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class MultiClipReproducer : MonoBehaviour
{
    [SerializeField] AudioClip[] clips;
    [SerializeField] ClipReproductionMode reproductionMode;
    [SerializeField] bool keepPlayingWhenNotIdle;
    [SerializeField] float minDelay, maxDelay;

    int totalPlayedClips;
    AudioSource src;
    Entity entity;
    Coroutine coroutine;
    float remainingLength, randomDelay;

    #region MonoBehaviour
    void Start()
    {
        src = GetComponent<AudioSource>();
        entity = GetComponentInParent<Entity>();
        PlayedClipIndex = -1;

        // Only a playOnAwake source with clips starts here; otherwise the component stays disabled
        // until Play is called.
        if (src.playOnAwake && (clips.Length > 0))
        {
            Play();
        }
        else
        {
            enabled = false;
        }
    }

    void Update()
    {
        if (entity && entity.IsInCombat)
        {
            Stop();
            return;
        }

        // The pause is drawn when a clip starts but only counts down after remainingLength reaches
        // zero, and the source is stopped first.
        if (remainingLength > 0f)
        {
            if (!IsPaused)
            {
                remainingLength -= Time.deltaTime;
            }
            return;
        }

        if (randomDelay > 0f)
        {
            if (src.isPlaying)
            {
                src.Stop();
            }
            randomDelay -= Time.deltaTime;
            return;
        }

        // Example with 3 sequential clips and no loop: indices 0, 1 and 2 play, then
        // totalPlayedClips is 3, so the component disables itself and resets the count.
        if (src.loop || ((totalPlayedClips < clips.Length) && (!entity || entity.IsIdle || keepPlayingWhenNotIdle)))
        {
            PlayedClipIndex = (reproductionMode == ClipReproductionMode.Sequential) ? (PlayedClipIndex + 1) % clips.Length : Random.Range(0, clips.Length);
            src.clip = clips[PlayedClipIndex];
            remainingLength = src.clip.length;
            randomDelay = Random.Range(minDelay, maxDelay);
            totalPlayedClips++;
            src.Play();
        }
        else
        {
            enabled = false;
            totalPlayedClips = 0;
        }
    }
    #endregion

    public void Play()
    {
        enabled = true;
        if (IsPaused)
        {
            // Resumes a clip paused midway, whose countdown is frozen until then.
            src.UnPause();
        }
        IsPaused = false;
    }

    public void PlayAtIndex(int index)
    {
        Stop();
        // The next sequential step advances the index by one, so it is set one before the
        // requested clip.
        PlayedClipIndex = index % clips.Length - 1;
        Play();
    }

    public void Stop()
    {
        // As in Start, -1 makes the next sequential step land on index 0.
        PlayedClipIndex = -1;
        totalPlayedClips = 0;
        enabled = false;
        src.Stop();
    }

    public void Pause()
    {
        IsPaused = true;
        src.Pause();
    }

    #region Properties
    public bool IsPaused { get; private set; }
    public int PlayedClipIndex { get; private set; }
    public float MinDelay { get { return minDelay; } set { minDelay = value; } }
    public float MaxDelay { get { return maxDelay; } set { maxDelay = value; } }
    #endregion

    enum ClipReproductionMode
    {
        Sequential,
        Random
    }
}
