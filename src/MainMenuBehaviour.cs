/*
 * Drives the title screen's three circular lists (main, new-game slots, load slots) and its popups
 * from global events, and voices each item as it gets focus. Awake registers for scene-load,
 * credits-dismissed and navigation events. A main-menu scene load shows the object, slides the
 * main list in and starts a coroutine that fades the canvas in and then announces the first item.
 * Navigation events move, select or back out of whichever list or popup is open. The Select and
 * Move callbacks, called with a list, item and index, fire load, new-game and voice events, and
 * newGameSlot carries the chosen slot from NewGameSelect to the overwrite confirmation.
 */
using System.Collections;
using static DRADERO;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuBehaviour : MonoBehaviour
{
	[SerializeField]
	private CircularList mainCL;
	
	[SerializeField]
	private CircularList newGameCL;
	
	[SerializeField]
	private CircularList loadGameCL;
	
	[SerializeField]
	private PopupBehaviour popupBehaviour;
	
	[SerializeField]
	private CanvasGroup menuCanvasGroup;
	
	/// <summary>
	/// Slot picked in NewGameSelect; the overwrite confirmation in OnGuiNavigation re-sends it with
	/// the second argument true.
	/// </summary>
	private int newGameSlot;
	
	#region Initialization
	
	private void Awake()
	{
		Events.Register("Logic.GameSceneLoaded", OnSceneLoaded);
		Events.Register("Gui.CreditsDismissed", OnCreditsDismissed);
        Events.Register("Logic.GuiNavigation", OnGuiNavigation);
		
        // Starts hidden; MainMenuFirstVoice fades it in after the main-menu scene loads, and any
        // navigation input forces it to 1.
        menuCanvasGroup.alpha = 0.0f;
	}
	
	private void OnSceneLoaded(object[] parameters)
	{
		// parameters[0] must be the scene name as a string; the cast throws on any other type.
		var name = (string)parameters[0];
		
        if (name == "MainMenu")
        {
            gameObject.SetActive(true);
            // The Continue item only shows when the current slot holds a save.
            mainCL.SetItemActive(0, KQGame.IsCurrentSaveExisting);
            mainCL.MoveIn(false);
            firstVoice = StartCoroutine(MainMenuFirstVoice());
        }
        else
        {
            gameObject.SetActive(false);
        }
	}
	
	#endregion
	
	#region Menu callbacks
	
	public void MainMenuSelect(CircularList cl, GameObject go, int index)
	{
		// When no save exists the Continue item is hidden, so the list's indices sit one below the
		// case numbers and this shift restores the mapping. Example: with no save, visible index 0
		// (New game) becomes 1. The shifted index is also what Gui.MenuSelect receives at the end.
		if (!KQGame.IsCurrentSaveExisting) index += 1;
		
		switch (index)
		{
			//
			// Continue
			//
		case 0:
			mainCL.MoveOut();
			
			// Loads the current slot directly, without opening the load list.
			Events.Fire("Gui.LoadGame", DRADEROEventPriority.Normal, KQGame.CurrentSaveStateIndex);
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Loading");
			break;
			//
			// New game
			//
		case 1:
			mainCL.MoveOut();
			// The new-game list is reset to position 0, which matches the Slot1 voice line fired
			// next.
			newGameCL.MoveIn(true, 1.0f);
			newGameCL.SetListPosition(0);
			
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Slot1");
			break;
			//
			// Load game
			//
		case 2:
			mainCL.MoveOut();
			loadGameCL.MoveIn(true, 1.0f);
			loadGameCL.SetListPosition(0);
			
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Slot1");
			break;
			//
			// Keybindings
			//
		case 3:
			// Hiding the main list leaves the popup alone on screen; the back branch of
			// OnGuiNavigation restores the list and closes the popup.
			mainCL.gameObject.SetActive(false);
			popupBehaviour.ShowKeyBindings(true);
			break;

            //
            // How To Play
            //
        case 4:
            mainCL.gameObject.SetActive(false);
            popupBehaviour.ShowHowToPlay(true);
            break;

        //
        // Graphics
        //
        case 5:
            // No list change here; MainMenuMove picks this item's voice line from
            // KQGame.IsGraphicDisabled.
            Events.Fire("Gui.DisableGraphic", DRADEROEventPriority.Normal);
            break;
			//
			// Credits
			//
        case 6:
                mainCL.gameObject.SetActive(false);
                // The main list stays hidden while the credits roll; OnCreditsDismissed brings it
                // back.
                Events.Fire("Logic.CreditsRollIn", DRADEROEventPriority.Normal, 1.0f, 0.0f);
            break;
			//
			// Quit
			//
        case 7:
                mainCL.gameObject.SetActive(false);
                popupBehaviour.ShowQuitDialog(true);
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
	
	public void NewGameSelect(CircularList cl, GameObject go, int index)
	{	
        // The slot list slides out for every index, including Back and unknown values.
        newGameCL.MoveOut(true);
		
		switch (index)
		{
		case 0:
			newGameSlot = 0;
			// The second argument is false here; OnGuiNavigation re-fires this event with true
			// once the overwrite dialog is confirmed.
			Events.Fire("Gui.NewGame", DRADEROEventPriority.Normal, newGameSlot, false);
            break;
		case 1:
			newGameSlot = 1;
			Events.Fire("Gui.NewGame", DRADEROEventPriority.Normal, newGameSlot, false);
			break;
		case 2:
			newGameSlot = 2;
			Events.Fire("Gui.NewGame", DRADEROEventPriority.Normal, newGameSlot, false);
			break;
        // Index 3 is the Back item: voice the New game entry again and return to the main list.
        case 3:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "NewGame");
			mainCL.MoveIn(false);
			break;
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
			// Indices 0 to 2 are passed straight through as the save slot number.
			Events.Fire("Gui.LoadGame", DRADEROEventPriority.Normal, 0);
			break;
		case 1:
			Events.Fire("Gui.LoadGame", DRADEROEventPriority.Normal, 1);
			break;
		case 2:
			Events.Fire("Gui.LoadGame", DRADEROEventPriority.Normal, 2);
			break;
		case 3:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "LoadGame");
			mainCL.MoveIn(false);
			break;
		default:
			Debug.LogWarning("Invalid menu choice: " + cl + " " + go + " " + index);
			break;
		}
		
		Events.Fire("Gui.MenuSelect", DRADEROEventPriority.Normal, cl, go, index);
	}
	
	public void MainMenuMove(CircularList cl, GameObject go, int index)
	{
		Events.Fire("Gui.MenuMoved", DRADEROEventPriority.Normal);
		
		// Same shift as MainMenuSelect, so voice lines stay aligned when Continue is hidden.
		if (!KQGame.IsCurrentSaveExisting) index += 1;
		
		switch (index)
		{
		case 0:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Continue");
			break;
		case 1:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "NewGame");
			break;
		case 2:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "LoadGame");
			break;
		case 3:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Keybindings");
			break;
            case 4:
                Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "HowToPlayMenu");
                break;
            case 5:
            // The label follows the graphics state read at the moment focus arrives.
            Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, KQGame.IsGraphicDisabled ? "EnableGraphic" : "DisableGraphic");
            break;
		case 6:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Credits");
			break;
		case 7:
			Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Quit");
			break;
		default:
			Debug.LogWarning("Invalid menu choice: " + cl + " " + go + " " + index);
			break;
		}
	}
	
	public void NewGameMove(CircularList cl, GameObject go, int index)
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
	
	#endregion
	
	#region Navigation
	
	/// <summary>
	/// Handle of the running MainMenuFirstVoice, kept so OnGuiNavigation can stop it.
	/// </summary>
	private Coroutine firstVoice;
	
	private IEnumerator MainMenuFirstVoice()
	{
        // Waits one frame after the scene-load event before reading save state and playing the
        // intro line.
        yield return null;
		var hasSave = KQGame.IsCurrentSaveExisting;
		Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.IMMEDIATE, "EFLSMainMenu");
        // The wait is the UI source's current clip length plus one second, read right after the
        // immediate voice event. For a 3 s clip the first item is voiced about 4 s after the fade
        // ends.
        var time = Audio.GetLocalizedSource("UISource").Source.clip.length + 1.0f;
        Debug.Log(time);
		
		// Alpha rises by twice the frame time, so the fade lasts about half a second; the loop
		// stops just below 1, hence the explicit 1 afterwards.
		for (var alpha = 0.0f; alpha < 1.0f; alpha += Time.deltaTime * 2.0f)
		{
			menuCanvasGroup.alpha = alpha;
			
			yield return null;
		}
		
		menuCanvasGroup.alpha = 1.0f;
		
		// The countdown starts only after the fade, so the total delay is fade plus clip plus one
		// second.
		while (time > 0.0f)
		{
			time -= Time.deltaTime;
			
			yield return null;
		}
		
		// hasSave was sampled before the waits, so a save appearing during them does not change
		// which item is voiced.
		Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, hasSave ? "Continue" : "NewGame");
	}
	
	private void OnGuiNavigation(object[] parameters)
	{
		// Direction codes: 0 and 2 step the lists forward and backward, 1 closes the open popup or
		// submenu, 3 confirms.
		var direction = (int)parameters[0];
		
		// Any input cancels the pending first-item announcement, so it never speaks over the
		// player's own navigation. The fade-in it may still be running ends at once.
		if (firstVoice != null)
		{
			StopCoroutine(firstVoice);
			menuCanvasGroup.alpha = 1.0f;
		}
		
		// Input is ignored while the object is inactive or any list is still animating. Each move
		// or select call goes to all three lists at once.
		if (gameObject.activeInHierarchy && !mainCL.IsMoving && !newGameCL.IsMoving && !loadGameCL.IsMoving)
		{
			switch (direction)
			{
			case 0:
				mainCL.MoveForward();
				newGameCL.MoveForward();
				loadGameCL.MoveForward();
				break;
			case 1:
				// Popups are checked before submenus; each branch brings back the list it hid with
				// an instant MoveIn and re-voices the item that opened it.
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
                else if (popupBehaviour.IsQuitActive)
                    {
                        mainCL.MoveIn(false, 0.0f);

                        popupBehaviour.ShowQuitDialog(false);

                        Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Quit");
                        Events.Fire("Gui.MenuUnSelect", DRADEROEventPriority.Normal);
                }
				else if (popupBehaviour.IsOverwriteActive)
				{
					newGameCL.MoveIn(false, 0.0f);
					
					popupBehaviour.ShowOverwriteDialog(false);
					
					// SelectedSlot maps 0 to Slot1, 1 to Slot2 and any other value to Slot3.
					Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, newGameCL.SelectedSlot == 0 ? "Slot1" : (newGameCL.SelectedSlot == 1 ? "Slot2" : "Slot3"));
					Events.Fire("Gui.MenuUnSelect", DRADEROEventPriority.Normal);
				}
				else if (popupBehaviour.IsEmptySlotActive)
				{
					loadGameCL.MoveIn(false, 0.0f);
					
					popupBehaviour.ShowEmptySlotDialog(false);
					
					Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, loadGameCL.SelectedSlot == 0 ? "Slot1" : (loadGameCL.SelectedSlot == 1 ? "Slot2" : "Slot3"));
					Events.Fire("Gui.MenuUnSelect", DRADEROEventPriority.Normal);
				}
				else if (newGameCL.gameObject.activeInHierarchy)
				{
					if (!newGameCL.IsMoving)
					{
						Events.Fire("Gui.MenuUnSelect", DRADEROEventPriority.Normal);
						Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "NewGame");
					}
					
					newGameCL.MoveOut(true);
					mainCL.MoveIn(false);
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
				mainCL.MoveBackward();
				newGameCL.MoveBackward();
				loadGameCL.MoveBackward();
				break;
			case 3:
				// In the quit dialog confirm closes the application; in the overwrite dialog it
				// re-fires Gui.NewGame for newGameSlot with true.
				if (popupBehaviour.IsQuitActive)
				{
					Debug.Log("GG Quitto");
					Events.Fire("Gui.MenuSelect", DRADEROEventPriority.Normal, null, null, null);
					Application.Quit();
				}
				else if (popupBehaviour.IsOverwriteActive)
				{
					popupBehaviour.ShowOverwriteDialog(false);
					
					Events.Fire("Gui.MenuSelect", DRADEROEventPriority.Normal, null, null, null);
					Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Loading");
					Events.Fire("Gui.NewGame", DRADEROEventPriority.Normal, newGameSlot, true);
				}
				else
				{
					mainCL.Select();
					newGameCL.Select();
					loadGameCL.Select();
				}
				break;
			}
		}
	}

    #endregion

    private void OnCreditsDismissed(object[] parameters)
    {
        mainCL.MoveIn(false);
        // The credits item is voiced only when the main list's SelectedSlot is above 1; at 0 or 1
        // no line plays.
        if (mainCL.SelectedSlot > 1)
        {
            Events.Fire("Gui.VoiceMenu", DRADEROEventPriority.Normal, "Credits");
        }
    }
}
