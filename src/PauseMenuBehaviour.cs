/*
 * Runs the in-game pause menu, made of a main list, a load-slot list and popups, shown and hidden
 * by the Logic.GamePause event. Awake caches the CanvasGroup, registers for pause and navigation
 * events and deactivates the object, so nothing shows until a pause arrives. Showing resets both
 * lists and fades in over unscaled time. Hiding fades out and then deactivates, with
 * fadeAndDeactivate holding the one fade allowed to run. Navigation events move, select or close
 * the open list or popup, and the Select and Move callbacks fire load, voice and pause events.
 */
using System.Collections;
using static DRADERO;
using UnityEngine;

public class PauseMenuBehaviour : MonoBehaviour
{
	[SerializeField]
	private CircularList mainCL;
	
	[SerializeField]
	private CircularList loadGameCL;
	
	[SerializeField]
	private PopupBehaviour popupBehaviour;
	
	/// <summary>
	/// Cached in Awake; FaderAndDeactivater drives its alpha.
	/// </summary>
	private CanvasGroup canvasGroup;
	
	#region Initialization
	
	private void Awake()
	{
		canvasGroup = GetComponent<CanvasGroup>();
		
		Events.Register("Logic.GamePause", OnGamePaused);
        Events.Register("Logic.GuiNavigation", OnGuiNavigation);

		gameObject.SetActive(false);
	}
	
	#endregion
	
	#region Logic
	
	private void OnGamePaused(object[] parameters)
	{
		var show = (bool)parameters[0];
		
		// Pause events during a cinematic are ignored in both directions, so the menu neither
		// opens nor closes then.
		if (!KQCinematics.IsPlaying)
		{
			if (show)
			{
				gameObject.SetActive(true);
				
				// The load list starts hidden; only PauseMenuSelect index 1 opens it.
				loadGameCL.gameObject.SetActive(false);
				
				// Stops a fade-out that may still be running, which would otherwise deactivate the
				// object after it reopened.
				if (fadeAndDeactivate != null) StopCoroutine(fadeAndDeactivate);
				
				mainCL.ResetToInitialState();
				loadGameCL.ResetToInitialState();
				
				mainCL.MoveIn(false, 0.0f);
				
				Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Resume", 0.6f);
				
				// Fades to 1 over 0.3 s with no delay.
				fadeAndDeactivate = StartCoroutine(FaderAndDeactivater(1.0f, 0.0f, 0.3f));
			}
			else
			{
				loadGameCL.MoveOut(false);
				
				if (fadeAndDeactivate != null) StopCoroutine(fadeAndDeactivate);

                // Unity cannot start a coroutine on an inactive object, so a hide while already
                // hidden just leaves it off.
                if (gameObject.activeInHierarchy)
                {
                    fadeAndDeactivate = StartCoroutine(FaderAndDeactivater(0.0f, 0.0f, 0.3f));
                }
			}
		}
	}
	
	private Coroutine fadeAndDeactivate;
	
	/// <summary>
	/// Waits `after` seconds, then eases toward `alpha`. The object stays active only if the target
	/// is not 0. The second loop runs to `after + time`, so the step ratio can go past 1 when
	/// `after` is above 0. It counts unscaled time, which runs on while the pause stops scaled time.
	/// </summary>
	private IEnumerator FaderAndDeactivater(float alpha, float after, float time)
	{
		for (var elapsed = 0.0f; elapsed < after; elapsed += Time.unscaledDeltaTime)
		{
			yield return new WaitForEndOfFrame();
		}
		
		for (var elapsed = 0.0f; elapsed < (after + time); elapsed += Time.unscaledDeltaTime)
		{
			// Mathf.Lerp clamps its ratio to 0..1, so each frame moves the current alpha a growing
			// share toward the target. Example: fading to 1 over 0.3 s, at elapsed 0.15 alpha
			// moves halfway from its current value; from 0.3 on it snaps to the target.
			canvasGroup.alpha = Mathf.Lerp(canvasGroup.alpha, alpha, elapsed / time);
			
			yield return new WaitForEndOfFrame();
		}
		
		canvasGroup.alpha = alpha;
		
		// Deactivation happens only after the fade ends, and only when the target is 0.
		gameObject.SetActive(alpha != 0.0f);
	}
	
	public void PauseMenuSelect(CircularList cl, GameObject go, int index)
	{
		switch (index)
		{
			//
			// Resume
			//
		case 0:
			mainCL.MoveOut(false);
			
			// This class receives its own pause event, so OnGamePaused runs its hide branch and
			// fades the menu out.
			Events.Fire("Logic.GamePause", DRADEROEventPriority.Immediate, false);
	
			break;
			//
			// Load
			//
		case 1:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Slot1");
			mainCL.MoveOut(false);
			// Reset before MoveIn so the load list opens from its initial state rather than where
			// it was last left.
			loadGameCL.ResetToInitialState();
			loadGameCL.MoveIn(true);
			break;
			//
			// Keybindings
			//
		case 2:
			mainCL.gameObject.SetActive(false);
			popupBehaviour.ShowKeyBindings(true);
			break;
        //
        // How To Play
        //
        case 3:
            mainCL.gameObject.SetActive(false);
            popupBehaviour.ShowHowToPlay(true);
            break;
            //
            // Graphics
            //
            case 4:
            Events.Fire("Gui.DisableGraphic", DRADEROEventPriority.Normal);
            break;
            //
            // Quit
            //
            case 5:
            // This dialog leads back to the main menu scene, not out of the application.
            mainCL.gameObject.SetActive(false);
            popupBehaviour.ShowQuitToMainMenuDialog(true);
            break;
        //
        // Invalid
        //
        default:
            Debug.LogWarning("Invalid menu choice: " + cl + " " + go + " " + index);
            break;
		}
		
		Events.Fire("Gui.MenuSelect", DRADEROEventPriority.Normal, cl, go, index);
	}
	
	public void LoadGameSelect(CircularList cl, GameObject go, int index)
	{
		loadGameCL.MoveOut(true);
		
		switch (index)
		{
		case 0:
			// Unlike the title screen, slots are loaded with Immediate priority.
			Events.Fire("Gui.LoadGame", DRADEROEventPriority.Immediate, 0);
			break;
		case 1:
			Events.Fire("Gui.LoadGame", DRADEROEventPriority.Immediate, 1);
			break;
		case 2:
			Events.Fire("Gui.LoadGame", DRADEROEventPriority.Immediate, 2);
			break;
		case 3:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "LoadGame");
			loadGameCL.MoveOut(true);
			mainCL.MoveIn(false);
			break;
		default:
			Debug.LogWarning("Invalid menu choice: " + cl + " " + go + " " + index);
			break;
		}
		
		Events.Fire("Gui.MenuSelect", DRADEROEventPriority.Normal, cl, go, index);
	}
	
	private void OnGuiNavigation(object[] parameters)
	{
		var direction = (int)parameters[0];
		
		// Input is ignored while the object is inactive or either list animates; move and select
		// calls go to both lists.
		if (gameObject.activeInHierarchy && !mainCL.IsMoving && !loadGameCL.IsMoving)
		{
			switch (direction)
			{
			case 0:
				loadGameCL.MoveForward();
				mainCL.MoveForward();
				break;
			case 1:
				// Popups are checked first, then the load list; with only the main list open, this
				// direction does nothing.
				if (popupBehaviour.IsKeyBindingsActive)
				{
					mainCL.MoveIn(false, 0.0f);
					
					popupBehaviour.ShowKeyBindings(false);
					
					Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Keybindings");
					Events.Fire("Gui.MenuUnSelect", DRADEROEventPriority.Normal);
				}
                else if (popupBehaviour.IsHowToPlayActive)
                {
                    mainCL.MoveIn(false, 0.0f);

                    popupBehaviour.ShowHowToPlay(false);

                    Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "HowToPlayMenu");
                    Events.Fire("Gui.MenuUnSelect", DRADEROEventPriority.Normal);
                }
				else if (popupBehaviour.IsQuitToMainMenuActive)
				{
					mainCL.MoveIn(false, 0.0f);
					
					popupBehaviour.ShowQuitToMainMenuDialog(false);
					
					Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "QuitToMainMenu");
					Events.Fire("Gui.MenuUnSelect", DRADEROEventPriority.Normal);
				}
				else if (popupBehaviour.IsEmptySlotActive)
				{
					loadGameCL.MoveIn(false, 0.0f);
					
					popupBehaviour.ShowEmptySlotDialog(false);
					
					Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, loadGameCL.SelectedSlot == 0 ? "Slot1" : (loadGameCL.SelectedSlot == 1 ? "Slot2" : "Slot3"));
					Events.Fire("Gui.MenuUnSelect", DRADEROEventPriority.Normal);
				}
				else if (loadGameCL.gameObject.activeInHierarchy)
				{
					if (!loadGameCL.IsMoving)
					{
						Events.Fire("Gui.MenuUnSelect", DRADEROEventPriority.Normal);
						Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "LoadGame");
					}
					
					loadGameCL.MoveOut(true);
					mainCL.MoveIn(false);
				}
				break;
			case 2:
				loadGameCL.MoveBackward();
				mainCL.MoveBackward();
				break;
			case 3:
				// Confirm in the quit dialog unpauses before loading the MainMenu scene; anywhere
				// else it calls Select on both lists.
				if (popupBehaviour.IsQuitToMainMenuActive)
				{
					Events.Fire("Gui.MenuSelect", DRADEROEventPriority.Normal, null, null, null);
					popupBehaviour.ShowQuitToMainMenuDialog(false);
					// The pause ends with the level, before the main menu loads.
					Events.Fire("Logic.GamePause", DRADEROEventPriority.Immediate, false);
					
					UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
				}
				else
				{
					loadGameCL.Select();
					mainCL.Select();
				}
				break;
			}
		}
	}
	
	#endregion
	
	
	public void LoadGameMove(CircularList cl, GameObject go, int index)
	{
		Events.Fire("Gui.MenuMoved", DRADEROEventPriority.Normal);
		
		switch (index)
		{
		case 0:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Slot1");
			break;
		case 1:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Slot2");
			break;
		case 2:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Slot3");
			break;
		case 3:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Back");
			break;
		default:
			Debug.LogWarning("Invalid menu choice: " + cl + " " + go + " " + index);
			break;
		}
	}
	
	public void MainMenuMove(CircularList cl, GameObject go, int index)
	{
		Events.Fire("Gui.MenuMoved", DRADEROEventPriority.Normal);
		
		// Indices are fixed here: the pause list has no Continue item, so there is no shift as on
		// the title screen.
		switch (index)
		{
		case 0:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Resume");
			break;
		case 1:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "LoadGame");
			break;
		case 2:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Keybindings");
			break;
        case 3:
            Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "HowToPlayMenu");
			break;
            case 4:
            // The label follows the graphics state read at the moment focus arrives.
            Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, KQGame.IsGraphicDisabled ? "EnableGraphic" : "DisableGraphic");
            break;
            case 5:
            Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "QuitToMainMenu");
            break;
		default:
			Debug.LogWarning("Invalid menu choice: " + cl + " " + go + " " + index);
			break;
		}
	}
}
