/*
 * Holds two test flags that are set in the inspector and read-only at run time; both default to
 * false, so an untouched root plays normally.
 */
using UnityEngine;

/// <summary>
/// Test switches on the framework root.
/// </summary>
public sealed class KQTestManager : MonoBehaviour
{
    [SerializeField]
    [Tooltip("Lets every dialogue be skipped.")]
    private bool isTestSkipDialogue = false;

    [SerializeField]
    [Tooltip("Turns the tutorial fight into a normal fight.")]
    private bool forceSkipTutorial = false;

    public bool IsTestSkipDialogue { get { return isTestSkipDialogue; } }
    public bool ForceSkipTutorial { get { return forceSkipTutorial; } }
}
