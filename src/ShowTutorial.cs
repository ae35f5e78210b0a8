using System.Collections;
using UnityEngine;

/// <summary>
/// Event that starts the game's tutorial.
/// </summary>
public class ShowTutorial : StartDialogue
{
	protected override IEnumerator KQEventHandler(KQEventsParams args)
	{
		// The suffix is appended to the field itself, once, so a second run keeps the same id.
		string suffix = Application.isMobilePlatform ? "_Mobile" : "_PC";
		if (!eventDialogueId.EndsWith(suffix)) eventDialogueId += suffix;
		// The base coroutine is returned as is, not started here.
		return base.KQEventHandler(args);
	}
}
