/*
 * Plays and tracks non-spatial audio by string id in two registries: plain AudioSource components
 * that all sit on one child object, and LocalizedAudio components that each get their own child
 * object. Play2D and PlayLocalized2D reuse a live entry for an id or create a new one, and the
 * pause, unpause and stop methods find entries by that same id. Awake must run before any other
 * call, because it builds the dictionaries, the child objects and the mixer group references. On
 * every scene unload, all entries are stopped but kept registered. AudioChanger and VolumeLerper
 * are coroutines that fade a source's volume, so the caller must run them, for example with
 * StartCoroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

#pragma warning disable CS0618
public sealed class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Must be assigned in the Inspector, because Awake dereferences it at once.
    /// </summary>
    [SerializeField]
    private AudioMixer mixer;

    /// <summary>
    /// Shared parent for every plain 2D AudioSource, so several sources live as components on this
    /// one object.
    /// </summary>
    private GameObject audioObject;
    /// <summary>
    /// Parent under which each localized entry gets its own child GameObject named after its id.
    /// </summary>
    private GameObject localizedObject;

    /// <summary>
    /// Entries can point at components that were destroyed elsewhere, so every lookup also tests
    /// Unity's overloaded bool and treats a destroyed component as missing.
    /// </summary>
    private Dictionary<string, AudioSource> audioSources2D;
    private Dictionary<string, LocalizedAudio> localizedAudio2D;

    public AudioMixer Mixer => mixer;

    public AudioMixerGroup MasterGroup { get; private set; }
    public AudioMixerGroup MusicGroup2D { get; private set; }
    public AudioMixerGroup SfxGroup2D { get; private set; }
    public AudioMixerGroup SpeechGroup2D { get; private set; }
    public AudioMixerGroup MusicGroup3D { get; private set; }
    public AudioMixerGroup SfxGroup3D { get; private set; }
    public AudioMixerGroup SpeechGroup3D { get; private set; }
    public AudioMixerGroup Bypass { get; private set; }
    public AudioMixerGroup Concentration { get; private set; }

    private void Awake()
    {
        audioObject = new GameObject("Audio2D");
        localizedObject = new GameObject("Localized2D");
        audioObject.transform.SetParent(gameObject.transform);
        localizedObject.transform.SetParent(gameObject.transform);

        audioSources2D = new Dictionary<string, AudioSource>();
        localizedAudio2D = new Dictionary<string, LocalizedAudio>();

        // Indexing [0] takes the first match and throws if the mixer has no group at that path, so
        // the mixer asset needs every path listed here.
        MasterGroup = mixer.FindMatchingGroups("Master")[0];
        MusicGroup2D = mixer.FindMatchingGroups("Master/2D/Music")[0];
        SfxGroup2D = mixer.FindMatchingGroups("Master/2D/Sfx")[0];
        SpeechGroup2D = mixer.FindMatchingGroups("Master/2D/Speech")[0];
        MusicGroup3D = mixer.FindMatchingGroups("Master/3D/Music")[0];
        SfxGroup3D = mixer.FindMatchingGroups("Master/3D/Sfx")[0];
        SpeechGroup3D = mixer.FindMatchingGroups("Master/3D/Speech")[0];
        Bypass = mixer.FindMatchingGroups("Master/Bypass")[0];
        Concentration = mixer.FindMatchingGroups("Master/3D/Sfx/Concentration")[0];

        // Paired with the unsubscribe in OnDestroy, so a destroyed manager is not called on later
        // unloads.
        UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    private void OnDestroy()
    {
        UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
    }

    private void OnSceneUnloaded(UnityEngine.SceneManagement.Scene scene)
    {
        // Loops over a copy of the keys so it does not depend on live dictionary enumeration.
        // Because destroy is false, entries stay registered and are only stopped.
        List<string> keysCopy = new List<string>(audioSources2D.Keys);
        for (int i = 0; i < keysCopy.Count; i++)
        {
            Stop(keysCopy[i], false);
        }

        keysCopy = new List<string>(localizedAudio2D.Keys);
        for (int i = 0; i < keysCopy.Count; i++)
        {
            StopLocalized(keysCopy[i], false);
        }
    }

    public AudioSource GetAudioSource(string id)
    {
        AudioSource source;

        // If the id is missing or its component was destroyed, the stale key is dropped below.
        // Remove is a no-op for an absent id.
        if (audioSources2D.TryGetValue(id, out source) && source)
        {
            return source;
        }
        audioSources2D.Remove(id);

        return null;
    }

    public LocalizedAudio GetLocalizedSource(string id)
    {
        LocalizedAudio source;

        if (localizedAudio2D.TryGetValue(id, out source) && source)
        {
            return source;
        }
        localizedAudio2D.Remove(id);

        return null;
    }

    public AudioSource Play2D(AudioClip clip, bool loop = false, float delay = 0f, string id = null, UnityEngine.Audio.AudioMixerGroup mixerGroup = null)
    {
        // With no id given, the clip name is the key, so playing the same clip twice without an id
        // reuses one source.
        id = id ?? clip.name;
        AudioSource audioSource;

        if (audioSources2D.TryGetValue(id, out audioSource) && audioSource)
        {
            // If the id now has a different clip, it restarts with that clip. The same clip that
            // is still playing is left alone, so repeated calls do not restart it. The same clip
            // that has stopped is replayed. In all three cases, loop and the mixer group are
            // updated afterwards.
            if (audioSource.clip != clip)
            {
                audioSource.Stop();
                audioSource.clip = clip;

                // A delay of exactly 0 plays at once; any other value goes to PlayDelayed, in
                // seconds.
                if (delay == 0f)
                {
                    audioSource.Play();
                }
                else
                {
                    audioSource.PlayDelayed(delay);
                }
            }
            else if (!audioSource.isPlaying)
            {
                if (delay == 0f)
                {
                    audioSource.Play();
                }
                else
                {
                    audioSource.PlayDelayed(delay);
                }
            }
            audioSource.loop = loop;
            // A null group falls back to the 2D Music group, even for effects, so callers must
            // pass a group to route the sound anywhere else.
            audioSource.outputAudioMixerGroup = mixerGroup == null ? MusicGroup2D : mixerGroup;

            return audioSource;
        }

        audioSource = audioObject.AddComponent<AudioSource>();
        audioSource.loop = loop;
        audioSource.clip = clip;
        // A spatial blend of 0 keeps the source fully 2D, unaffected by listener position.
        audioSource.spatialBlend = 0f;
        audioSource.outputAudioMixerGroup = mixerGroup == null ? MusicGroup2D : mixerGroup;
        audioSources2D[id] = audioSource;

        if (delay == 0f)
        {
            audioSource.Play();
        }
        else
        {
            audioSource.PlayDelayed(delay);
        }

        return audioSource;
    }

    public LocalizedAudio PlayLocalized2D(string localizedClipName, bool loop = false, float delay = 0f, string id = null, UnityEngine.Audio.AudioMixerGroup mixerGroup = null)
    {
        id = id ?? localizedClipName;
        LocalizedAudio audioSource;

        if (localizedAudio2D.TryGetValue(id, out audioSource) && audioSource)
        {
            // The entry is switched only when the requested clip name differs from the one it
            // holds. Otherwise it is replayed only if stopped.
            if (audioSource.AudioClipId != localizedClipName)
            {
                audioSource.Stop();
                audioSource.Play(localizedClipName, delay);
            }
            else if (!audioSource.Source.isPlaying)
            {
                audioSource.Play(delay);
            }
            audioSource.Source.loop = loop;
            // Localized entries default to the 2D Speech group instead of Music.
            audioSource.Source.outputAudioMixerGroup = mixerGroup == null ? SpeechGroup2D : mixerGroup;
            return audioSource;
        }

        // Each entry gets its own object, which is why StopLocalized destroys the whole GameObject
        // while Stop destroys only the component.
        GameObject go = new GameObject { name = id };
        go.transform.parent = localizedObject.transform;
        audioSource = go.AddComponent<LocalizedAudio>();
        audioSource.Source.loop = loop;
        audioSource.Source.spatialBlend = 0f;
        audioSource.Source.outputAudioMixerGroup = mixerGroup == null ? SpeechGroup2D : mixerGroup;
        localizedAudio2D[id] = audioSource;
        audioSource.Play(localizedClipName, delay);

        return audioSource;
    }

    /// <summary>
    /// Unknown or destroyed ids are ignored silently, here and in the other pause, unpause and stop
    /// methods.
    /// </summary>
    public void Pause(string id)
    {
        AudioSource audioSource;

        if (audioSources2D.TryGetValue(id, out audioSource) && audioSource)
        {
            audioSource.Pause();
        }
    }

    public void PauseLocalized(string id)
    {
        LocalizedAudio audioSource;

        if (localizedAudio2D.TryGetValue(id, out audioSource) && audioSource)
        {
            audioSource.Pause();
        }
    }

    public void UnPause(string id)
    {
        AudioSource audioSource;

        if (audioSources2D.TryGetValue(id, out audioSource) && audioSource)
        {
            audioSource.UnPause();
        }
    }

    public void UnPauseLocalized(string id)
    {
        LocalizedAudio audioSource;

        if (localizedAudio2D.TryGetValue(id, out audioSource) && audioSource)
        {
            audioSource.UnPause();
        }
    }

    public void Stop(string id, bool destroy = false)
    {
        AudioSource audioSource;

        if (audioSources2D.TryGetValue(id, out audioSource) && audioSource)
        {
            audioSource.Stop();
            // Without destroy, the stopped source stays registered, and a later Play2D with the
            // same id reuses it. With destroy, only the component is destroyed, because
            // audioObject is shared.
            if (destroy)
            {
                audioSources2D.Remove(id);
                Destroy(audioSource);
            }
        }
    }

    public void StopLocalized(string id, bool destroy = false)
    {
        LocalizedAudio audioSource;

        if (localizedAudio2D.TryGetValue(id, out audioSource) && audioSource)
        {
            audioSource.Stop();
            if (destroy)
            {
                localizedAudio2D.Remove(id);
                Destroy(audioSource.gameObject);
            }
        }
    }

    public void StopAll(bool destroy = false)
    {
        // Keys are collected and removed after the foreach, because removing from a Dictionary
        // during enumeration throws.
        List<string> toRemove = new List<string>(audioSources2D.Count);
        foreach (KeyValuePair<string, AudioSource> source in audioSources2D)
        {
            source.Value.Stop();
            if (destroy)
            {
                toRemove.Add(source.Key);
                Destroy(source.Value);
            }
        }

        for (int i = toRemove.Count - 1; i >= 0; i--)
        {
            audioSources2D.Remove(toRemove[i]);
        }
    }

    public void StopAllLocalized(bool destroy = false)
    {
        List<string> toRemove = new List<string>(localizedAudio2D.Count);
        foreach (KeyValuePair<string, LocalizedAudio> source in localizedAudio2D)
        {
            source.Value.Stop();
            if (destroy)
            {
                toRemove.Add(source.Key);
                Destroy(source.Value.gameObject);
            }
        }

        for (int i = toRemove.Count - 1; i >= 0; i--)
        {
            localizedAudio2D.Remove(toRemove[i]);
        }
    }

    public IEnumerator AudioChanger(AudioSource source, AudioClip newClip, float fadeOutTime, float fadeInTime)
    {
        // Does nothing if the source already holds newClip. For example, at volume 0.8 with a 1 s
        // fade out, the volume goes 0.8 to 0, the clip is swapped, then it goes 0 to 0.8 over
        // fadeInTime.
        if (source.clip != newClip)
        {
            float originalVolume = source.volume;
            yield return VolumeLerper(source, 0f, fadeOutTime);
            source.Stop();
            source.clip = newClip;
            source.Play();
            yield return VolumeLerper(source, originalVolume, fadeInTime);
        }
    }

    public IEnumerator AudioChanger(string clipId, AudioClip newClip, float fadeOutTime, float fadeInTime)
    {
        // This is not an iterator, so the id lookup happens when this method is called, while the
        // fade runs only when the returned coroutine is iterated.
        return AudioChanger(GetAudioSource(clipId), newClip, fadeOutTime, fadeInTime);
    }

    public IEnumerator VolumeLerper(AudioSource source, float endValue, float lerpTime)
    {
        // The start value is read when this is called, not when the coroutine first runs. A volume
        // change in between is overwritten by the first frame of the fade.
        return VolumeLerper(source, source.volume, endValue, lerpTime);
    }

    public IEnumerator VolumeLerper(AudioSource source, float startValue, float endValue, float lerpTime)
    {
        // Each frame, i advances by that frame's share of lerpTime. For example, with lerpTime 2
        // at 60 fps it gains about 0.0083 per frame, roughly 120 frames. With lerpTime 0 the step
        // is infinite, so the loop ends after one frame. With a time scale of 0, deltaTime is 0, i
        // never advances, and the fade stalls.
        for (float i = 0; i <= 1; i += Time.deltaTime / lerpTime)
        {
            source.volume = Mathf.Lerp(startValue, endValue, i);
            yield return null;
        }
        // i rarely lands exactly on 1, so the loop usually exits short of the target. This sets
        // the exact end value.
        source.volume = endValue;
    }
}
#pragma warning restore CS0618
