using UnityEngine;

/// <summary>
/// The save system matches each object to its stored data through StateId. PrefabPath is
/// used when the object has to be recreated.
/// </summary>
public abstract class StatefulMonoBehaviour : MonoBehaviour {

    public Id128 StateId {
        get {
            return stateId;
        }
        set {
            stateId = value;
        }
    }

    public string PrefabPath {
        get {
            return prefabPath;
        }
        set {
            prefabPath = value;
        }
    }

    public bool IsStateLoaded {
        get;
        set;
    }

    [SerializeField]
    private string prefabPath;

    [SerializeField]
    private Id128 stateId;

    /// <summary>
    /// The returned object is what is saved. The same object comes back to OnLoadState as oldState.
    /// </summary>
    public abstract object OnSaveState();

    public abstract void OnLoadState(object oldState);

}
