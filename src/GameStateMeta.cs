using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// What a save file is: its name, its data file, the scene it was saved in and the saver's metadata.
/// It records CBFConsts.GAME_STATE_SAVE_VER, so a file written with an older layout is not read back.
/// </summary>
[Serializable]
public sealed class GameStateMeta
{
    private readonly int version;
    private readonly string stateName;
    private readonly string fileName;
    private readonly int sceneIndex;
    private readonly KeyValuePair<string, object>[] meta;

    public GameStateMeta(string stateName, string fileName, int sceneBuildIndex, KeyValuePair<string, object>[] meta)
    {
        version = CBFConsts.GAME_STATE_SAVE_VER;
        this.stateName = stateName;
        this.fileName = fileName;
        sceneIndex = sceneBuildIndex;
        this.meta = meta;
    }

    /// <summary>
    /// Null when the file can't be read or was written with an older layout.
    /// </summary>
    public static GameStateMeta LoadFromFile(string path)
    {
        try
        {
            GameStateMeta gsm;
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read))
                gsm = (GameStateMeta)GameStateManager.BINARY_FORMATTER.Deserialize(file);

            if (gsm.version == CBFConsts.GAME_STATE_SAVE_VER)
                return gsm;

            Debug.LogWarning("Save file " + path + " has the old version " + gsm.version + ".");
        }
        catch (Exception e)
        {
            Debug.LogWarning("Unable to read save file " + path + ": " + e.Message);
        }
        return null;
    }

    /// <summary>
    /// Runs on the saver's worker thread, so a failure is reported rather than thrown.
    /// </summary>
    public bool SaveToFile(string path)
    {
        try
        {
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
                GameStateManager.BINARY_FORMATTER.Serialize(file, this);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to save state meta: " + e.Message);
            return false;
        }
    }

    public string StateName { get { return stateName; } }
    public string FileName { get { return fileName; } }
    public int SceneIndex { get { return sceneIndex; } }
}
