using UnityEngine;

/// <summary>
/// "Loading" notice. It is shown on fast loading and hidden as soon as the game scene finishes
/// loading.
/// </summary>
public class FastLoadingBehaviour : MonoBehaviour {

    /// <summary>
    /// Registers CBF events in gui scene.
    /// </summary>
    private void Awake() {
        DRADERO.Events.Register("Logic.FastLoading", OnFastLoading);
        DRADERO.Events.Register("Logic.GameSceneLoaded", OnSceneLoaded);
        // Disables the UI at the beginning.
        gameObject.SetActive(false);
    }

    private void OnFastLoading(params object[] parameters) {
        // Announced by voice before the notice becomes visible.
        DRADERO.Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.IMMEDIATE, "Loading");
        gameObject.SetActive(true);
    }

    private void OnSceneLoaded(params object[] parameters) {
        gameObject.SetActive(false);
    }
}
