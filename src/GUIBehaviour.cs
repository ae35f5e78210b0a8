/*
 * Turns touch swipes or key presses into Logic.GuiNavigation events carrying a direction id from 0
 * to 3, but only in the MainMenu scene or while the game is paused. On every scene load it hides
 * three named children and rechecks whether the main menu is loaded.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class GUIBehaviour : MonoBehaviour {
    private bool isMainMenu;
    /// <summary>
    /// -1 means no direction has been picked for the current touch yet.
    /// </summary>
    private int directionId;
    private float movementDeadZone = .5f;

    /// <summary>
    /// Resets the swipe direction and listens for scene loads.
    /// </summary>
    private void Awake() {
        directionId = -1;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode) {
        // The sceneLoaded subscription is never removed, so after this object is destroyed the
        // handler still runs; Unity's bool check on a destroyed object returns false and stops it
        // here.
        if (!this)
            return;

        transform.Find("CompanionsManager").gameObject.SetActive(false);
        transform.Find("SubtitlesManager").gameObject.SetActive(false);
        transform.Find("GameOver").gameObject.SetActive(false);
        isMainMenu = scene.name == "MainMenu";
    }

    // Update is called once per frame
    private void Update() {
        if (!isMainMenu && !DRADERO.KQGame.IsPaused) return;

        // If mobile, runs touch control.
        if (Application.isMobilePlatform)
            InteractMobile();
        // If not, runs keyboard/mouse control.
        else
            InteractPC();
    }

    private void InteractMobile() {
        InputManager input = DRADERO.Input;

        // The direction is taken from the first frame the touch leaves the dead zone, and is kept
        // until release.
        if (directionId == -1) {
            if (input.IsTouching(0, -45, 45, movementDeadZone)) {
                directionId = 0;
            }
            else if (input.IsTouching(0, -135, -45, movementDeadZone)) {
                directionId = 1;
            }
            else if (input.IsTouching(0, 135, -135, movementDeadZone)) {
                directionId = 2;
            }
            else if (input.IsTouching(0, 45, 135, movementDeadZone)) {
                directionId = 3;
            }
        }

        // A tap that never left the dead zone sends 3, the same id as D, Right or Return on PC.
        // Resetting to -1 readies the next touch.
        if (input.IsTouchUp(0)) {
            if (directionId >= 0)
                DRADERO.Events.Fire("Logic.GuiNavigation", DRADEROEventPriority.IMMEDIATE, directionId);
            else
                DRADERO.Events.Fire("Logic.GuiNavigation", DRADEROEventPriority.IMMEDIATE, 3);

            directionId = -1;
        }
    }

    /// <summary>
    /// The else-if chain fires at most one navigation per frame; if several keys go down together,
    /// the earliest group wins, in the order 0, 1, 2, 3.
    /// </summary>
    private void InteractPC() {
        // Navigating logic
        if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow)) {
            DRADERO.Events.Fire("Logic.GuiNavigation", DRADEROEventPriority.IMMEDIATE, 0);
        }
        else if (Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.Backspace)) {
            DRADERO.Events.Fire("Logic.GuiNavigation", DRADEROEventPriority.IMMEDIATE, 1);
        }
        else if (Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow)) {
            DRADERO.Events.Fire("Logic.GuiNavigation", DRADEROEventPriority.IMMEDIATE, 2);
        }
        else if (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.Return)) {
            DRADERO.Events.Fire("Logic.GuiNavigation", DRADEROEventPriority.IMMEDIATE, 3);
        }
    }
}
