/*
 * Shows or hides a popup about disabled graphics, following the game's IsGraphicDisabled flag on
 * two events; it starts hidden.
 */
using UnityEngine;

public class DisabledGraphicBehaviour : MonoBehaviour {
    /// <summary>
    /// Registers CBF events in gui scene.
    /// </summary>
    private void Awake() {
        DRADERO.Events.Register("Gui.DisableGraphic", OnScreenDisabled);
        DRADERO.Events.Register("Logic.GameSceneLoaded", OnGameSceneLoaded);
        // Disables the UI at the beginning.
        gameObject.SetActive(false);
    }

    private void OnScreenDisabled(params object[] parameters) {
        // Voice and visibility both follow the flag as it reads now: false voices
        // DisabledGraphicPopup and shows the popup, true voices EnabledGraphicPopup and hides it.
        DRADERO.Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.IMMEDIATE,
            (!DRADERO.KQGame.IsGraphicDisabled) ? "DisabledGraphicPopup" : "EnabledGraphicPopup");
        gameObject.SetActive(!DRADERO.KQGame.IsGraphicDisabled);
    }

    private void OnGameSceneLoaded(params object[] parameters) {
        gameObject.SetActive(DRADERO.KQGame.IsGraphicDisabled);
    }
}
