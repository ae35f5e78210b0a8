using UnityEngine;

/// <summary>
/// When this sciprt awakes it will remove its whole game object.
/// </summary>
public sealed class RemoveOnAwake : MonoBehaviour {
    private void Awake() {
        // Deactivates the object instead of destroying it.
        gameObject.SetActive(false);
    }
}
