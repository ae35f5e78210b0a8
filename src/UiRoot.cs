using UnityEngine;

/// <summary>
/// A GUI canvas, giving its named descendants' components, inactive ones included.
/// </summary>
public sealed class UiRoot
{
    public UiRoot(GameObject canvas)
    {
        Canvas = canvas;
    }

    public GameObject Canvas { get; private set; }

    public T GetComponent<T>(string childName)
    {
        foreach (Transform t in Canvas.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == childName)
            {
                return t.GetComponent<T>();
            }
        }
        return default(T);
    }
}
