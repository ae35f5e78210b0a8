/*
 * Holds shared constants (resource folders for localized text, subtitles and speech, save-file
 * extensions and format version, and a table of angle ranges) and declares a serializable pairing
 * of a walk type with its sound clips.
 */
using Gartelin.BullRoarer.Runtime;
using UnityEngine;

public static class CBFConsts {

    public const string LOCALIZED_TEXT_FOLDER = "Text/LocalizedText/";
    public const string LOCALIZED_SUBS_FOLDER = "Text/LocalizedSubs/";
    public const string LOCALIZED_AUDIO_FOLDER = "Audio/Speech/Localized/";
    public const string SUBTITLES_GUI_PATH = "GartelinFramework/CBF_ForegroundGui/CBF_Subtitles";

    public const string GAME_STATE_DATA_EXT = ".csf";
    public const string GAME_STATE_META_EXT = ".cmf";
    public const int GAME_STATE_SAVE_VER = 10;

    /// <summary>
    /// Each entry is a (from, to) pair in degrees. The first eight are 45-degree sectors centred on
    /// 0, 45, 90 and so on round to -45. The next four are half circles, and the last spans the
    /// whole circle. Where from is greater than to, as in (157.5, -157.5), the range wraps across
    /// ±180.
    /// </summary>
    public static readonly Vector2[] TOUCH_ANGLES = new Vector2[]{
        new Vector2(-22.5f, 22.5f),
        new Vector2(22.5f, 67.5f),
        new Vector2(67.5f, 112.5f),
        new Vector2(112.5f, 157.5f),
        new Vector2(157.5f, -157.5f),
        new Vector2(-157.5f, -112.5f),
        new Vector2(-112.5f, -67.5f),
        new Vector2(-67.5f, -22.5f),
        new Vector2(-90.0f, 90.0f),
        new Vector2(90.0f, -90.0f),
        new Vector2(-180.0f, 0.0f),
        new Vector2(0.0f, 180.0f),
        new Vector2(-180.0f, 180.0f)
    };

};

[System.Serializable]
public sealed class WalkSound {

    public EntityWalkType walkType;
    public AudioClip[] clips;

    public WalkSound(EntityWalkType walkType, AudioClip[] clips) {
        this.walkType = walkType;
        this.clips = clips;
    }

}
