/*
 * Serves localized UI text, subtitles and speech clips from Resources folders named after the
 * current text and speech languages. Text comes from one JSON asset per language, and speech clips
 * are loaded into a name-keyed cache on every scene load. Subtitles are parsed from SubRip-like
 * text, either all up front or on first request. Both languages follow the system language unless
 * overridden in the inspector, and each falls back to English when its assets are missing. Setting
 * TextLanguage or SpeechLanguage reloads the matching data and asks scene components to refresh.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Text;
using Josie;

public sealed class LocalizationManager : MonoBehaviour
{
    [SerializeField]
    private bool overrideTextLanguage   = false,
                 overrideSpeechLanguage = false,
                 preloadSubtitles       = false,
                 preloadLocalizedAudio  = false;
    
    [SerializeField]
    private SystemLanguage textLanguage,
                           speechLanguage;
    
    private JObject text                 = null;
    private Dictionary<string, Subtitle[]>  subtitles   = null;
    private Dictionary<string, AudioClip> speechClips = null;
    

    private void Awake()
    {
        // Without the override flag, the inspector value is replaced by
        // Application.systemLanguage.
        textLanguage   = overrideTextLanguage   ? textLanguage   : Application.systemLanguage;
        speechLanguage = overrideSpeechLanguage ? speechLanguage : Application.systemLanguage;
        
        subtitles   = new Dictionary<string, Subtitle[]> (256);
        speechClips = new Dictionary<string, AudioClip>  (256);

        // Audio is reloaded on every scene load anyway; this flag only makes it ready from Awake.
        if (preloadLocalizedAudio)
            InitLocalizedAudio();

        if (preloadSubtitles)
            InitLocalizedSubs();

        SceneManager.sceneLoaded += OnSceneLoaded;
    }


    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }


    private void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode)
    {
        InitLocalizedText();
        InitLocalizedAudio();
    }


    public AudioClip GetSpeech(string id)
    {
        AudioClip speech;
        if (speechClips.TryGetValue(id, out speech))
            return speech;

        // A missing clip is cached as null too, so later calls for the same id skip
        // Resources.Load.
        speech = Resources.Load<AudioClip>("Audio/Speech/Localized/" + speechLanguage + "/" + id);
        speechClips.Add(id, speech);

        return speech;
    }



    public Subtitle[] GetSubtitles(string id)
    {
        Subtitle[] subtitleList;
        if (subtitles.TryGetValue(id, out subtitleList))
            return subtitleList;

        TextAsset subsRes = Resources.Load<TextAsset>("Text/LocalizedSubs/" + textLanguage + "/" + id);
        // Only a found asset is cached; a missing id returns null and is looked up again on the
        // next call, while a file that fails to parse caches null.
        if (subsRes)
        {
            subtitleList = LoadAndParseSubs(subsRes.text);
            subtitles.Add(id, subtitleList);
            Resources.UnloadAsset(subsRes);
        }
        return subtitleList;
    }


    public string GetText(string id)
    {
        JNode node;
        // text is set by InitLocalizedText, which runs on each scene load and on a TextLanguage
        // change.
        text.TryGetValue(id, out node);
        return (string)node;
    }


    private void InitLocalizedText()
    {
        TextAsset textRes = Resources.Load<TextAsset>("Text/LocalizedText/" + textLanguage);

        if (textRes == null)
        {
            // The warning names the requested language because textLanguage is replaced only after
            // it.
            Debug.LogWarning("Unable to load localized text for language \"" + TextLanguage + "\", defaulting to English.");

            textRes = Resources.Load<TextAsset>("Text/LocalizedText/" + SystemLanguage.English);
            textLanguage = SystemLanguage.English;
        }

        if (textRes != null)
        {
            JObject json = new JObject(textRes.text);
            // The JSON holds a textAlign string, compared with "right" ignoring case, and a text
            // object of id-to-string entries that GetText reads.
            TextAlignment = json["textAlign"].ToString().ToLower() == "right" ? TextAlignment.Right : TextAlignment.Left;
            text = (JObject)json["text"];
            Resources.UnloadAsset(textRes);
        }
        else
        {
            Debug.LogError("Unable to load localized text for language \"" + TextLanguage + "\".");
        }
    }


    private void InitLocalizedSubs()
    {
        TextAsset[] subsRes = Resources.LoadAll<TextAsset>("Text/LocalizedSubs/" + textLanguage);

        subtitles.Clear();
        for (int i = 0; i < subsRes.Length; i++)
        {
            // Keys are asset names, so GetSubtitles finds preloaded entries under the same ids it
            // would use to load them one by one.
            subtitles.Add(subsRes[i].name, LoadAndParseSubs(subsRes[i].text));
            Resources.UnloadAsset(subsRes[i]);
        }
    }


    private void InitLocalizedAudio()
    {
        AudioClip[] clipsRes = Resources.LoadAll<AudioClip>("Audio/Speech/Localized/" + speechLanguage);

        // Falls back to English as the text does, and records it as the current speech language.
        if (clipsRes.Length == 0)
        {
            Debug.LogWarning("Unable to load localized speech for language \"" + SpeechLanguage + "\", defaulting to English.");

            clipsRes = Resources.LoadAll<AudioClip>("Audio/Speech/Localized/" + SystemLanguage.English);
            speechLanguage = SystemLanguage.English;
        }

        speechClips.Clear();
        for (int i = 0; i < clipsRes.Length; i++)
            speechClips.Add(clipsRes[i].name, clipsRes[i]);
    }


    private void ReloadLocalizedText()
    {
        LocalizedText[] localizedTexts = DRADERO.Resources.GetAllComponentsOfType<LocalizedText>();
        for (int i = 0; i < localizedTexts.Length; i++)
            localizedTexts[i].ReloadText();
    }


    private void ReloadLocalizedSubs()
    {
        if (preloadSubtitles)
            InitLocalizedSubs();
        else
            subtitles.Clear();
    }


    private void ReloadLocalizedAudio()
    {
        // Every cached clip is unloaded before the cache is cleared or refilled for the new
        // language.
        foreach (KeyValuePair<string, AudioClip> kvp in speechClips)
            Resources.UnloadAsset(kvp.Value);

        if (preloadLocalizedAudio)
            InitLocalizedAudio();
        else
            speechClips.Clear();


        LocalizedAudio[] localAudios = DRADERO.Resources.GetAllComponentsOfType<LocalizedAudio>();

        for (int i = 0; i < localAudios.Length; i++)
            localAudios[i].ReloadAudio(false);
    }


    private Subtitle[] LoadAndParseSubs(string subText)
    {
        // "\r\n" comes before "\r" so a Windows line break counts as one break.
        string[] lines = subText.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        StringBuilder sb = new StringBuilder(128);
        List<Subtitle> subList = new List<Subtitle>(16);

        string[] splitter = new string[] { "-->" };
        string[] start_end;
        int itemNumber, i = 0;
        float start, end;
        string subTitle, subContent;

        try
        {
            while (i < lines.Length)
            {
                if (lines[i] == string.Empty)
                {
                    i++;
                }
                else
                {
                    // Each entry is an index line, a "start --> end" line, a title line, then
                    // content lines up to a blank line; content lines are joined with no
                    // separator.
                    itemNumber = int.Parse(lines[i++]);
                    start_end  = lines[i++].Split(splitter, StringSplitOptions.None);
                    // Commas become dots before TimeSpan parsing, so 00:01:02,500 becomes
                    // 00:01:02.500, which is 62.5 seconds.
                    start      = (float)TimeSpan.Parse(start_end[0].Replace(',', '.')).TotalSeconds;
                    end        = (float)TimeSpan.Parse(start_end[1].Replace(',', '.')).TotalSeconds;

                    subTitle = lines[i++];
                    while (i < lines.Length && lines[i] != string.Empty)
                        sb.Append(lines[i++]);

                    subContent = sb.ToString();
                    sb.Length = 0;
                    subList.Add(new Subtitle(itemNumber, start, end, subTitle, subContent));

                    i++; // Skip empty line
                }
            }

            return subList.ToArray();
        }
        catch (Exception e)
        {
            // Any malformed entry, such as a non-numeric index or a missing end time, abandons the
            // whole file; i shows how far parsing got.
            Debug.LogError("Subtitles parsing error at line: " + i + "\n" + e.Message + "\n");
            return null;
        }
    }

    //  Properties:
    public TextAlignment TextAlignment { get; private set; }

    public SystemLanguage TextLanguage
    {
        get { return textLanguage; }
        set
        {
            // The new text table is loaded before LocalizedText components are told to reload, and
            // subtitles are reparsed or dropped so later requests read the new language folder.
            textLanguage = value; 
            InitLocalizedText();
            ReloadLocalizedText();
            ReloadLocalizedSubs();
        }
    }

    public SystemLanguage SpeechLanguage
    {
        get { return speechLanguage; }
        set
        {
            speechLanguage = value;
            ReloadLocalizedAudio();
        }
    }
}
