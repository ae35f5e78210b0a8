/*
 * Fills a UI Text from a localized string or a literal template and lets callers fill its
 * {placeholder} tokens. InitText picks the template and splits it into literal and placeholder
 * tokens. Each token is stored as a pair: the key is the original token and the value is what is
 * shown. InitText also carries over values already given to placeholders with the same key.
 * SetParam, SetParams and ReloadText join the values into the displayed text. Unless
 * keepOriginalAlign is set, InitText mirrors left or right anchors to match the alignment of the
 * current language.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Text))]
[AddComponentMenu("UI/Localized Text")]
public sealed class LocalizedText : MonoBehaviour {

    public Text TextComponent {
        get;
        private set;
    }

    public string TextId {
        get {
            return textId;
        }
        set {
            textId = value;
            ReloadText();
        }
    }

    /// <summary>
    /// The capture group makes Split keep each brace-delimited placeholder as its own element. For
    /// example, "Hello {name}, {n} left" becomes "Hello ", "{name}", ", ", "{n}", " left". Nested
    /// braces are not matched as one placeholder.
    /// </summary>
    private static readonly Regex SPLIT_REGEX = new Regex("(\\{[^{}]*\\})");
    /// <summary>
    /// One builder is shared by every instance, so each method resets its Length to 0 before
    /// joining tokens.
    /// </summary>
    private static readonly StringBuilder STRING_BUILDER = new StringBuilder(64);

    [SerializeField]
    private string textId;

    [SerializeField]
    private bool keepOriginalAlign;

    internal string templateText;
    private TextAnchor textAlign;
    private LocalizationManager locMan;
    private List<KeyValuePair<string, string>> textTokens;
    private bool isInitialized;

    private void Awake() {
        locMan = DRADERO.Localization;
        TextComponent = GetComponent<Text>();
    }

    /// <summary>
    /// Like OnEnable, rebuilds the text from its tokens, so placeholders filled before Start or
    /// before a disable keep their values.
    /// </summary>
    private void Start() {
        isInitialized = true;
        if (!string.IsNullOrEmpty(textId)) {
            ReloadText();
        }
    }

    private void OnEnable() {
        if (isInitialized && !string.IsNullOrEmpty(textId)) {
            ReloadText();
        }
    }

    public void SetTextById(string textId, params object[] values) {
        SetTextById(textId);
        if (values != null) {
            SetParams(values);
        }
    }

    public void SetTextById(string textId) {
        this.textId = textId;
        InitText();
    }

    public void SetText(string text, params object[] values) {
        SetText(text);
        if (values != null) {
            SetParams(values);
        }
    }

    public void SetText(string text) {
        textId = string.Empty;
        TextComponent.text = text;
        templateText = text;
        InitText();
    }

    public void ClearText() {
        TextComponent.text = string.Empty;
    }

    /// <summary>
    /// Replaces every token equal to "{paramKey}" and rebuilds the text in the same pass; a null
    /// value shows as "null". Relies on textTokens already built by SetText, SetTextById or
    /// ReloadText. Returns this so calls can be chained.
    /// </summary>
    public LocalizedText SetParam(string paramKey, object text) {
        paramKey = '{' + paramKey + '}';
        STRING_BUILDER.Length = 0;
        for (int i = 0; i < textTokens.Count; i++) {
            if (textTokens[i].Key == paramKey) {
                textTokens[i] = new KeyValuePair<string, string>(paramKey, text != null ? text.ToString() : "null");
            }
            STRING_BUILDER.Append(textTokens[i].Value);
        }
        TextComponent.text = STRING_BUILDER.ToString();
        return this;
    }

    /// <summary>
    /// Fills placeholders in order of appearance, one value each, whatever their names. With "Hello
    /// {name}, {n} left", SetParams("Player", 3) shows "Hello Player, 3 left". Extra values are
    /// ignored. Unfilled placeholders keep their last value, which starts as the brace text itself.
    /// </summary>
    public void SetParams(params object[] texts) {
        int nextText = 0;
        STRING_BUILDER.Length = 0;
        for (int i = 0; i < textTokens.Count; i++) {
            string token = textTokens[i].Key;
            if (nextText < texts.Length && token.Length > 0 && token[0] == '{' && token[token.Length - 1] == '}') {
                textTokens[i] = new KeyValuePair<string, string>(token, texts[nextText] != null ? texts[nextText].ToString() : "null");
                ++nextText;
            }
            STRING_BUILDER.Append(textTokens[i].Value);
        }
        TextComponent.text = STRING_BUILDER.ToString();
    }

    internal void ReloadText() {
        // Does nothing before Start, so a TextId set earlier is applied when Start runs.
        if (!isInitialized) return;
        InitText();
        STRING_BUILDER.Length = 0;
        for (int i = 0; i < textTokens.Count; i++) {
            STRING_BUILDER.Append(textTokens[i].Value);
        }
        TextComponent.text = STRING_BUILDER.ToString();
    }

    private void InitText() {
        string text = TextComponent.text;
        // Mirrors only side anchors. For a left-aligned language UpperRight becomes UpperLeft; for
        // a right-aligned one MiddleLeft becomes MiddleRight. Centred anchors stay as they are.
        if (!keepOriginalAlign) {
            if (locMan.TextAlignment == TextAlignment.Left) {
                switch (TextComponent.alignment) {
                    case TextAnchor.MiddleRight:
                        TextComponent.alignment = TextAnchor.MiddleLeft;
                        break;
                    case TextAnchor.LowerRight:
                        TextComponent.alignment = TextAnchor.LowerLeft;
                        break;
                    case TextAnchor.UpperRight:
                        TextComponent.alignment = TextAnchor.UpperLeft;
                        break;
                }
            } else if (locMan.TextAlignment == TextAlignment.Right) {
                switch (TextComponent.alignment) {
                    case TextAnchor.MiddleLeft:
                        TextComponent.alignment = TextAnchor.MiddleRight;
                        break;
                    case TextAnchor.LowerLeft:
                        TextComponent.alignment = TextAnchor.LowerRight;
                        break;
                    case TextAnchor.UpperLeft:
                        TextComponent.alignment = TextAnchor.UpperRight;
                        break;
                }
            }
        }
        // With no id, the text already in the component (as set by SetText) serves as the
        // template.
        if (!string.IsNullOrEmpty(textId)) {
            text = locMan.GetText(textId);
        }
        string[] tokens = SPLIT_REGEX.Split(text);
        if (textTokens != null) {
            // Saves the placeholder values from the previous split so that a language change or
            // re-enable restores them into the new template by matching key. A placeholder absent
            // from the new template loses its value, and with duplicate keys the first saved value
            // wins.
            List<KeyValuePair<string, string>> bkp = textTokens.FindAll((item) => item.Key.Length > 0 && item.Key[0] == '{' && item.Key[item.Key.Length - 1] == '}');
            textTokens = new List<KeyValuePair<string, string>>(tokens.Length);
            for (int i = 0; i < tokens.Length; i++) {
                textTokens.Add(new KeyValuePair<string, string>(tokens[i], tokens[i]));
            }
            for (int i = 0; i < textTokens.Count; i++) {
                string token = textTokens[i].Key;
                if (token.Length > 0 && token[0] == '{' && token[token.Length - 1] == '}') {
                    for (int j = 0; j < bkp.Count; j++) {
                        if (bkp[j].Key == token) {
                            textTokens[i] = new KeyValuePair<string, string>(token, bkp[j].Value);
                            break;
                        }
                    }
                }
            }
        } else {
            textTokens = new List<KeyValuePair<string, string>>(tokens.Length);
            for (int i = 0; i < tokens.Length; i++) {
                textTokens.Add(new KeyValuePair<string, string>(tokens[i], tokens[i]));
            }
        }
        templateText = text;
        TextComponent.text = text;
    }

}
