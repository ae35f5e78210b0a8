using System.Collections;
using UnityEngine;

/// <summary>
/// Event that starts the game's tutorial.
/// </summary>
public class ShowTutorial : StartDialogue
{
	protected override IEnumerator KQEventHandler(KQEventsParams args)
	{
		// The suffix is appended to the field itself, so each run adds another suffix to the id.
		eventDialogueId += Application.isMobilePlatform ? "_Mobile" : "_PC";
		// The base coroutine is returned as is, not started here.
		return base.KQEventHandler(args);
	}
}
