/*
 * Plays speech clips chosen by id through the localization manager. Awake adds an AudioSource that
 * OnDestroy removes. Start loads the clip for the serialized id, and re-enabling after Start
 * reloads it when an id is set. ReloadAudio swaps in the current clip and restarts playback if it
 * was in progress. If no clip is found, it remembers whether audio was playing so the next
 * successful reload restarts it.
 */
using UnityEngine;

[AddComponentMenu("Audio/Localized Audio Source")]
public sealed class LocalizedAudio : MonoBehaviour {

    public AudioSource Source {
        get;
        private set;
    }

    public string AudioClipId {
        get {
            return audioClipId;
        }
        // An unknown id clears the clip and logs an error rather than keeping the previous clip.
        set {
            audioClipId = value;
            AudioClip clip = locMan.GetSpeech(value);
            if (clip != null) {
                Source.clip = clip;
            } else {
                Source.clip = null;
                Debug.LogError("Audio clip id not found: " + value);
            }
        }
    }

    [SerializeField]
    private string audioClipId;

    private LocalizationManager locMan;
    private bool wasPlayingBeforeNull;
    private bool isInitialized;

    private void Awake() {
        locMan = DRADERO.Localization;
        Source = gameObject.AddComponent<AudioSource>();
        Source.playOnAwake = false;
    }

    private void Start() {
        // Awake set playOnAwake to false, so this first load does not force playback by itself.
        ReloadAudio(Source.playOnAwake);
        isInitialized = true;
    }

    private void OnEnable() {
        if (isInitialized && !string.IsNullOrEmpty(audioClipId)) {
            Source.enabled = true;
            ReloadAudio(Source.playOnAwake);
        }
    }

    private void OnDisable() {
        Source.enabled = false;
    }

    private void OnDestroy() {
        Destroy(Source);
    }

    /// <summary>
    /// Stop rewinds to zero first, so playback always begins at the clip's start, delay seconds
    /// ahead on the audio DSP clock.
    /// </summary>
    public void Play(float delay = 0f) {
        Stop();
        Source.PlayScheduled(AudioSettings.dspTime + delay);
    }

    public void Play(string audioClipId, float delay = 0f) {
        Stop();
        AudioClipId = audioClipId;
        Source.PlayScheduled(AudioSettings.dspTime + delay);
    }

    public void Stop() {
        Source.Stop();
        Source.time = 0;
    }

    public void Pause() {
        Source.Pause();
    }

    public void UnPause() {
        Source.UnPause();
    }

    internal void ReloadAudio(bool isInit) {
        AudioClip clip = locMan.GetSpeech(audioClipId);
        if (clip != null) {
            // A positive time means the clip was playing or paused partway, so it restarts from
            // the beginning with the new clip.
            bool hasToRestart = isInit || Source.time > 0 || wasPlayingBeforeNull;
            if (hasToRestart) {
                Source.Stop();
            }
            Source.clip = clip;
            if (hasToRestart) {
                Source.Play();
            }
            wasPlayingBeforeNull = false;
        } else {
            wasPlayingBeforeNull = isInit || Source.isPlaying;
            Source.Stop();
            Source.clip = null;
        }
    }

}
