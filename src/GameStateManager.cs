/*
 * Saves and restores the state of StatefulMonoBehaviour components, keyed by their Id128 StateId.
 * A save gathers each component's OnSaveState result into a dictionary, serializes it into memory
 * on the main thread, and hands the meta and data file writes to a thread-pool thread. A load
 * deserializes the data file on a pool thread while a coroutine polls for the result, then loads
 * the saved scene; OnSceneLoaded registers that scene's components and starts
 * SceneStateInitializer, which applies the loaded states. The volatile isLoadingState and
 * isSavingState flags are shared by both threads and keep loads and saves from overlapping.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

using System.Collections;
using System.Collections.Generic;

using System.Runtime.Serialization;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

public sealed class GameStateManager : MonoBehaviour
{
    [System.Serializable]
    private struct GOState
    {
        /// <summary>
        /// Holds either a Resources path used to re-create the object, or DELETED_SMB_STATE to mark
        /// a component that was destroyed before saving.
        /// </summary>
        public readonly string prefabPath;
        public readonly object state;

        public GOState(string prefabPath, object state)
        {
            this.prefabPath = prefabPath;
            this.state = state;
        }
    }

    /// <summary>
    /// Admits only the types that the game's save files hold, so that a save file can't have the
    /// formatter build any other.
    /// </summary>
    private sealed class SavedTypesBinder : SerializationBinder
    {
        private static readonly HashSet<System.Type> SAVED_TYPES = new HashSet<System.Type>
        {
            typeof(GameStateMeta), typeof(KeyValuePair<string, object>),
            typeof(Dictionary<Id128, GOState>), typeof(KeyValuePair<Id128, GOState>), EqualityComparer<Id128>.Default.GetType(),
            typeof(Id128), typeof(GOState), typeof(EntityWalkType),
            typeof(List<string>), typeof(Dictionary<string, bool>), typeof(KeyValuePair<string, bool>),
            // The comparer a string-keyed dictionary is written with.
            System.Type.GetType("System.Collections.Generic.GenericEqualityComparer`1[[System.String]]"),
            typeof(Vector2), typeof(Vector3), typeof(Vector4), typeof(Quaternion), typeof(Color), typeof(Color32),
            typeof(LargeObject).GetNestedType("LargeObjectState", System.Reflection.BindingFlags.NonPublic),
            typeof(WaypointBehaviour).GetNestedType("WaypointBehaviourState", System.Reflection.BindingFlags.NonPublic)
        };

        public override System.Type BindToType(string assemblyName, string typeName)
        {
            // Every type named in the stream passes through here, so an unknown or unlisted type
            // throws and the whole deserialization fails; the load methods catch and log this.
            System.Type type = System.Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !SAVED_TYPES.Contains(type))
                throw new SerializationException("A save file can't hold the type " + typeName + ".");

            return type;
        }
    }

    public const string DELETED_SMB_STATE = "DELETED_SMB";

    /// <summary>
    /// One formatter is shared by main-thread saves and pool-thread loads.
    /// </summary>
    public static readonly BinaryFormatter BINARY_FORMATTER;

    static GameStateManager()
    {
        BINARY_FORMATTER = new BinaryFormatter();

        // The surrogates control how these Unity value types are written and read; they are also
        // listed in SAVED_TYPES so the binder admits them on load.
        var surrogateSelector = new SurrogateSelector();
        surrogateSelector.AddSurrogate(typeof(Vector2), new StreamingContext(StreamingContextStates.All), new Vector2Serializer());
        surrogateSelector.AddSurrogate(typeof(Vector3), new StreamingContext(StreamingContextStates.All), new Vector3Serializer());
        surrogateSelector.AddSurrogate(typeof(Vector4), new StreamingContext(StreamingContextStates.All), new Vector4Serializer());
        surrogateSelector.AddSurrogate(typeof(Quaternion), new StreamingContext(StreamingContextStates.All), new QuaternionSerializer());
        surrogateSelector.AddSurrogate(typeof(Color), new StreamingContext(StreamingContextStates.All), new ColorSerializer());
        surrogateSelector.AddSurrogate(typeof(Color32), new StreamingContext(StreamingContextStates.All), new Color32Serializer());
        BINARY_FORMATTER.SurrogateSelector = surrogateSelector;
        BINARY_FORMATTER.Binder = new SavedTypesBinder();
    }

    /// <summary>
    /// Rebuilt from the scene on each scene load and extended by SaveState; entries can refer to
    /// components that have since been destroyed.
    /// </summary>
    private readonly Dictionary<Id128, StatefulMonoBehaviour> statefulBehaviours = new Dictionary<Id128, StatefulMonoBehaviour>(256);

    /// <summary>
    /// Volatile because these are read and written from thread-pool workers as well as the main
    /// thread.
    /// </summary>
    private volatile string statePath;
    private volatile Dictionary<Id128, GOState> loadedState;

    private volatile bool isLoadingState;
    private volatile bool isSavingState;


    private void Awake()
    {
        // Read once here on the main thread so the pool-thread workers can build file paths from
        // it.
        statePath = Application.persistentDataPath;

        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode)
    {
        StatefulMonoBehaviour[] smbsInScene = DRADERO.Resources.GetAllComponentsOfType<StatefulMonoBehaviour>();

        statefulBehaviours.Clear();
        foreach (StatefulMonoBehaviour smb in smbsInScene)
        {
            // A component found during a load is marked as loaded before SceneStateInitializer
            // gives it its saved state.
            smb.IsStateLoaded = isLoadingState;
            statefulBehaviours[smb.StateId] = smb;
        }

        if (isLoadingState)
        {
            StartCoroutine(SceneStateInitializer());
        }
    }


    public GameStateMeta[] LoadStateMetas()
    {
        string[] filePaths = Directory.GetFiles(statePath, "*" + CBFConsts.GAME_STATE_META_EXT);
        GameStateMeta[] saveInfos = new GameStateMeta[filePaths.Length];

        for (int i = 0; i < saveInfos.Length; i++)
            saveInfos[i] = GameStateMeta.LoadFromFile(filePaths[i]);

        return saveInfos;
    }

    public GameStateMeta LoadStateMeta(string fileName)
    {
        return GameStateMeta.LoadFromFile(statePath + '/' + fileName + CBFConsts.GAME_STATE_META_EXT);
    }

    public Coroutine LoadState(GameStateMeta gsm, bool unloadUnusedAssets = false)
    {
        // While busy this returns null instead of a coroutine.
        if (isLoadingState || isSavingState)
            return null;

        // Stops coroutines on every MonoBehaviour found, this manager included, before the loader
        // starts.
        var loopingBehaviours = DRADERO.Resources.GetAllComponentsOfType<MonoBehaviour>();
        for (int i = loopingBehaviours.Length - 1; i >= 0; i--)
            loopingBehaviours[i].StopAllCoroutines();

        return StartCoroutine(GameStateLoader(gsm, unloadUnusedAssets));
    }

    public void SaveState(string stateName, string fileName, params KeyValuePair<string, object>[] metaDataParams)
    {
        if (isSavingState || isLoadingState)
            return;

        isSavingState = true;

        StatefulMonoBehaviour[] smbsInScene = DRADERO.Resources.GetAllComponentsOfType<StatefulMonoBehaviour>();
        Dictionary<Id128, GOState> smbDict = new Dictionary<Id128, GOState>(statefulBehaviours.Count * 2);

        var meta = new GameStateMeta(stateName, fileName, SceneManager.GetActiveScene().buildIndex, metaDataParams);
        
        // The dictionary is serialized here on the main thread; the pool thread only copies these
        // bytes to disk.
        var ms = new MemoryStream(1024 * 64);


        for (int i = 0; i < smbsInScene.Length; i++)
        {
            StatefulMonoBehaviour smb = smbsInScene[i];

            if (smb.gameObject.isStatic)
                continue;
           
            // Components without an id get an all-negatives id, which the save loop below treats
            // as created at runtime.
            if (smb.StateId == Id128.Invalid)
            {
                Debug.Log(smb.name);
                smb.StateId = Id128.GenerateIdAllNegatives();
            }

            statefulBehaviours[smb.StateId] = smb;          
        }

        foreach (KeyValuePair<Id128, StatefulMonoBehaviour> pair in statefulBehaviours)
        {
            StatefulMonoBehaviour smb = pair.Value;    

            // Unity's bool conversion is false for destroyed components.
            if (smb)
            {
                smbDict[smb.StateId] = new GOState(smb.PrefabPath, smb.OnSaveState());
            }
            else
            {
                // A destroyed component with a regular id is marked deleted so a load destroys its
                // scene copy; one with a generated id is left out, so a load neither destroys nor
                // re-creates it.
                if (!pair.Key.IsAllNegatives)
                {
                    smbDict[pair.Key] = new GOState( DELETED_SMB_STATE, null);
                }
                else
                {
                    smbDict.Remove(pair.Key);
                }
            }
        }
        
        BINARY_FORMATTER.Serialize(ms, smbDict);

        ms.Position = 0;

        // StateSaver unpacks this array by index, so the order fileName, meta, stream must stay
        // the same.
        ThreadPool.QueueUserWorkItem(StateSaver, new object[] { fileName, meta, ms });
    }

    /// <summary>
    /// Reads the whole data file synchronously and applies only the entry for this component;
    /// returns true when the entry exists, even if applying it destroys the object, and false when
    /// it is missing or reading fails.
    /// </summary>
    public bool LoadObjectState(StatefulMonoBehaviour smb, string fileName)
    {
        try
        {
            using (FileStream file = File.OpenRead(statePath + '/' + fileName + CBFConsts.GAME_STATE_DATA_EXT))
            {
                var loadedSmbsDict = (Dictionary<Id128, GOState>)BINARY_FORMATTER.Deserialize(file);

                GOState smbInfo;
                if (loadedSmbsDict.TryGetValue(smb.StateId, out smbInfo))
                {
                    if (smbInfo.prefabPath == DELETED_SMB_STATE)
                    {
                        Destroy(smb.gameObject);
                    }
                    else
                    {
                        smb.OnLoadState(smbInfo.state);
                    }

                    return true;
                }

                return false;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Failed to load state: " + e.Message);
            return false;
        }
    }

    public bool SaveObjectState(StatefulMonoBehaviour smb, string fileName)
    {
        if (smb.StateId == Id128.Invalid)
            return false;

        try
        {
            // FileMode.Create with the regular data extension replaces any full save of the same
            // name with a file holding this one entry.
            using (FileStream file = new FileStream(statePath + '/' + fileName + CBFConsts.GAME_STATE_DATA_EXT, FileMode.Create, FileAccess.Write))
            {
                var smbDict = new Dictionary<Id128, GOState>();
                smbDict.Add(smb.StateId, new GOState(smb.PrefabPath, smb.OnSaveState()));

                BINARY_FORMATTER.Serialize(file, smbDict);
            }

            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError("Failed to save state: " + e.Message);
            return false;
        }
    }

    public bool IsGameStateExisting(string fileName)
    {
        // Only the data file is checked, not the meta file.
        return File.Exists(statePath + '/' + fileName + CBFConsts.GAME_STATE_DATA_EXT);
    }


    private IEnumerator GameStateLoader(GameStateMeta gsm, bool unloadUnusedAssets)
    {
        if (isLoadingState || isSavingState)
            yield break;

        isLoadingState = true;
        ThreadPool.QueueUserWorkItem(StateLoader, gsm.FileName);
        // Polls once per frame until the pool thread sets loadedState, or clears isLoadingState
        // after a failure.
        while (loadedState == null && isLoadingState)
            yield return null;

        if (!isLoadingState)
            yield break;

        // This scene load runs OnSceneLoaded, which sees isLoadingState still true and starts
        // SceneStateInitializer; that coroutine clears the flag.
        yield return SceneManager.LoadSceneAsync(gsm.SceneIndex);

        if (unloadUnusedAssets)
            yield return Resources.UnloadUnusedAssets();
    }

    private IEnumerator SceneStateInitializer()
    {
        var currentScene = SceneManager.GetActiveScene().name;
        // If another scene became active during this wait, no state is applied, but the flags
        // below are still cleared.
        yield return new WaitForFixedUpdate();

        if (SceneManager.GetActiveScene().name == currentScene)
        {
            if (SceneManager.GetActiveScene().isLoaded && loadedState != null)
            {
                StatefulMonoBehaviour statefulB;
                foreach (KeyValuePair<Id128, GOState> pair in loadedState)
                {
                    if (statefulBehaviours.TryGetValue(pair.Key, out statefulB))
                    {
                        if (pair.Value.prefabPath == DELETED_SMB_STATE)
                        {
                            Destroy(statefulB.gameObject);
                        }
                        else
                        {
                            statefulB.OnLoadState(pair.Value.state);
                        }
                    }
                    else
                    {
                        // An id with no component in the scene is re-created from its prefab path
                        // and given its saved id, so a later save writes it back under the same
                        // key.
                        var go = Resources.Load<GameObject>(pair.Value.prefabPath);

                        if (go)
                        {
                            statefulB = Instantiate(go).GetComponent<StatefulMonoBehaviour>();
                            statefulB.StateId = pair.Key;

                            statefulBehaviours[statefulB.StateId] = statefulB;

                            statefulB.OnLoadState(pair.Value.state);
                        }
                        else
                        {
                            Debug.LogWarning("Prefab not found: \"" + pair.Value.prefabPath + "\". Maybe loading from an obsolete game state?");
                        }
                    }

                }
                System.GC.Collect();
               
            }
            
        }

        // Cleared on every path through this coroutine so the next load or save can start.
        loadedState = null;
        isLoadingState = false;
    }

    private void StateLoader(object saveInfo)
    {
        string fileName = (string)saveInfo;
        try
        {
            using (FileStream file = new FileStream(statePath + '/' + fileName + CBFConsts.GAME_STATE_DATA_EXT, FileMode.Open, FileAccess.Read))
                loadedState = (Dictionary<Id128, GOState>)BINARY_FORMATTER.Deserialize(file);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Failed to load state: " + e.Message);
            // Clearing the flag ends the wait loop in GameStateLoader, which then returns without
            // loading a scene.
            isLoadingState = false;
        }
    }

    private void StateSaver(object saveInfo)
    {
        string fileName = (string)((object[])saveInfo)[0];
        GameStateMeta meta = (GameStateMeta)((object[])saveInfo)[1];
        MemoryStream ms = (MemoryStream)((object[])saveInfo)[2];

        // The data file is written only if the meta file was saved; isSavingState is cleared in
        // either case.
        bool hasMetaSucceeded = meta.SaveToFile(statePath + '/' + fileName + CBFConsts.GAME_STATE_META_EXT);
        if (hasMetaSucceeded)
        {
            try
            {
                using (FileStream file = new FileStream(statePath + '/' + fileName + CBFConsts.GAME_STATE_DATA_EXT, FileMode.Create, FileAccess.Write))
                {
                    ms.WriteTo(file);
                    ms.Dispose();
                    file.Close();
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError("Failed to save state: " + e.Message);
            }
        }

        isSavingState = false;
        System.GC.Collect();
    }

    public bool IsLoadingState { get { return isLoadingState; } }
    public bool IsSavingState { get { return isSavingState; } }
}
