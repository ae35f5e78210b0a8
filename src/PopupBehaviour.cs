/*
 * Wraps six serialized popup objects, each with a Show setter and an Is getter. Show only switches
 * that GameObject's active flag, and the getter reads activeSelf, so a popup counts as open even
 * when an inactive parent keeps it hidden.
 */
using UnityEngine;

/// <summary>
/// Shows and hides the menus' popups; the menus' navigation reads which one is open.
/// </summary>
public class PopupBehaviour : MonoBehaviour
{
    /// <summary>
    /// Each of these must be assigned in the inspector, or calling its Show or Is member throws.
    /// </summary>
    [SerializeField] private GameObject keyBindingsPopup;
    [SerializeField] private GameObject howToPlayPopup;
    [SerializeField] private GameObject quitDialog;
    [SerializeField] private GameObject overwriteDialog;
    [SerializeField] private GameObject emptySlotDialog;
    [SerializeField] private GameObject quitToMainMenuDialog;

    /// <summary>
    /// Showing one popup hides no other, so several can be active at once.
    /// </summary>
    public void ShowKeyBindings(bool show) { keyBindingsPopup.SetActive(show); }
    public void ShowHowToPlay(bool show) { howToPlayPopup.SetActive(show); }
    public void ShowQuitDialog(bool show) { quitDialog.SetActive(show); }
    public void ShowOverwriteDialog(bool show) { overwriteDialog.SetActive(show); }
    public void ShowEmptySlotDialog(bool show) { emptySlotDialog.SetActive(show); }
    public void ShowQuitToMainMenuDialog(bool show) { quitToMainMenuDialog.SetActive(show); }

    public bool IsKeyBindingsActive { get { return keyBindingsPopup.activeSelf; } }
    public bool IsHowToPlayActive { get { return howToPlayPopup.activeSelf; } }
    public bool IsQuitActive { get { return quitDialog.activeSelf; } }
    public bool IsOverwriteActive { get { return overwriteDialog.activeSelf; } }
    public bool IsEmptySlotActive { get { return emptySlotDialog.activeSelf; } }
    public bool IsQuitToMainMenuActive { get { return quitToMainMenuDialog.activeSelf; } }
}
