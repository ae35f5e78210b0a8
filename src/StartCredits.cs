using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;

/// <summary>
/// Ends the gameplay to begin the credits.
/// </summary>
public class StartCredits : KQEvent
{
    /// <summary>
    /// Event handler. Coroutine.
    /// </summary>
    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        // The cast assumes the triggering entity is the player; any other entity throws here.
        PlayerEntity player = (PlayerEntity)args.entity;

        // Fade out.
        player.LightOnMove.ChangeSpotSize(0f, 0f, 0f);

        // Begin credits.
        // Enable game camera.
        DRADERO.KQGame.SetCreditsActive();

        // Enable canvas camera.
        DRADERO.KQGame.GUIContainer.GetComponentInChildren<AudioListener>(true).enabled = true;

        // Credits roll-in.
        DRADERO.Events.Fire("Logic.CreditsRollIn", 1f);

        // Wait for CBF Event “Gui.CreditsDismissed”, which is fired by the GUI when the credits have finished.
        yield return new WaitForCBFEvent("Gui.CreditsDismissed");

        // Return to menu.
        DRADERO.KQGame.GUIContainer.GetComponentInChildren<AudioListener>(true).enabled = false;

        // Loaded only after the GUI reports dismissal, which ends this scene and the coroutine.
        SceneManager.LoadScene("MainMenu");
    }
}
