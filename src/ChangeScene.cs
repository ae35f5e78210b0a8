/*
 * Event that loads the scene named in sceneToLoad; when the player triggers it, the player is
 * frozen while their light shrinks before the load.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

public class ChangeScene : KQEvent
{
    [SerializeField] private string sceneToLoad = null;

    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        if (args.entity.IsPlayer)
        {
            PlayerEntity player = (PlayerEntity)args.entity;
            player.IsFrozen = true;
            yield return null;
            yield return player.LightOnMove.WaitForChangeSpotSize(player.LightOnMove.LightDownTime);
            player.IsFrozen = false;
        }

        // This runs for any entity, and a trigger by anything other than the player loads the
        // scene at once without waiting.
        SceneManager.LoadScene(sceneToLoad);
    }
    
    public string SceneToLoad
    {
        get { return sceneToLoad; }
        set { sceneToLoad = value; }
    }
}
