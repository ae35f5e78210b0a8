/*
 * Maps keyboard and axis input to player actions on non-mobile platforms. Update skips credits and
 * loading frames. Escape is checked before the unpause delay so pausing always responds, except in
 * game over. Once the delay passes, a single else-if chain runs at most one action per frame. The
 * chain checks pause handling, then combat keys, then moving, turning, strafing, interacting and
 * the compass. Concentration is the fallback.
 */
using UnityEngine;

[RequireComponent(typeof(PlayerEntity))]
public class PCPlayerController : MonoBehaviour {
    private PlayerEntity player;
    private Transform plTrans;

    private KQGameManager gamMan;

    private float maxUnpauseTimer;
    private float unPauseTimer;

    private void Awake() {
        enabled = !Application.isMobilePlatform;
        player = GetComponent<PlayerEntity>();
        plTrans = player.transform;
        gamMan = DRADERO.KQGame;
        maxUnpauseTimer = 0.7f;
        unPauseTimer = maxUnpauseTimer;
    }

    void Update() {
        if (
            gamMan.IsCredits ||
            gamMan.IsLoading ||
            DRADERO.GameState.IsLoadingState
            ) {
            return;
        }

        // Placed before the unpause timer, so Escape can toggle pause even during the post-pause
        // delay.
        if (Input.GetKeyDown(KeyCode.Escape) && !gamMan.IsGameOver) {
            DRADERO.Events.Fire("Logic.GamePause", DRADEROEventPriority.Normal, !gamMan.IsPaused);
        }

        // Same delay as the touch controller: skipped entirely during game over, otherwise
        // touch-free frames count the 0.7 s down.
        if (
            !gamMan.IsGameOver && (unPauseTimer -= Time.deltaTime) > 0
            ) {
            return;
        }

        if (gamMan.IsPaused) {
            unPauseTimer = maxUnpauseTimer;
            // Unpause with button now if it's in GameOver.
            if (gamMan.IsGameOver && !gamMan.IsLoading && Input.anyKeyDown)
                DRADERO.Events.Fire("Logic.EndGameOver");

        } else if (player.IsInCombat) {
            // Only one action fires per frame; the else-if order gives priority to up, left,
            // right, parry, then the spells on 1, 2 and 3. The spells stay locked with the attacks
            // and the parry, which the tutorial's lessons unlock together only after the last one.
            bool canCast = player.CanAttackForward && player.CanParry;
            // A spell index is only used when SpellList has that many entries. On any frame with
            // none of these keys pressed and neither S nor Down held, StopParry runs, so releasing
            // the parry key ends the parry.
            if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow)) player.   StartAttack(DRADERO.KQCombat.EnemySlots, 1);
            else if (Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow)) player.StartAttack(DRADERO.KQCombat.EnemySlots, 0);
            else if (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow)) player.StartAttack(DRADERO.KQCombat.EnemySlots, 2);
            else if (Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow)) player.StartParry();
            else if (canCast && Input.GetKeyDown(KeyCode.Alpha1) && player.SpellList.Count > 0) player.StartCast(0, DRADERO.KQCombat.EnemySlots);
            else if (canCast && Input.GetKeyDown(KeyCode.Alpha2) && player.SpellList.Count > 1) player.StartCast(1, DRADERO.KQCombat.EnemySlots);
            else if (canCast && Input.GetKeyDown(KeyCode.Alpha3) && player.SpellList.Count > 2) player.StartCast(2, DRADERO.KQCombat.EnemySlots);
            else if (!Input.GetKey(KeyCode.S) && !Input.GetKey(KeyCode.DownArrow)) player.StopParry();

        } else if (Input.GetKey(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetAxis("Vertical") > .5f) {
            // W and the axes act on every frame they are held; the arrow keys act only on the
            // frame they are pressed.
            player.Move(plTrans.forward);

        } else if (Input.GetKey(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow) || Input.GetAxis("Vertical") < -.5f) {
            player.Move(-plTrans.forward);

        } else if (Input.GetKey(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetAxis("Horizontal") < -.5f) {
            player.Rotate(-90);

        } else if (Input.GetKey(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow) || Input.GetAxis("Horizontal") > .5f) {
            player.Rotate(90);

        } else if (Input.GetKey(KeyCode.Q)) {
            player.Move(-plTrans.right);

        } else if (Input.GetKey(KeyCode.E)) {
            player.Move(plTrans.right);

        } else if (Input.GetKeyDown(KeyCode.Space)) {
            // Same as the touch tap: skip dialogue, or interact with the centre tile and the one
            // ahead.
            if (player.CurrentState == EntityState.Dialogue) {
                DRADERO.Events.Fire("Logic.DialogSkipped", DRADEROEventPriority.High);
            } else {
                int xIncrement = Mathf.RoundToInt(plTrans.forward.x);
                int zIncrement = Mathf.RoundToInt(plTrans.forward.z);
                Tile tileFront = player.NearTiles[1 + xIncrement, 1 + zIncrement];
                player.Interact(player.NearTiles[1, 1], tileFront);
            }

        } else if (Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.RightControl) || Input.GetKeyDown(KeyCode.LeftControl)) {
            player.UseCompass();
        } else {
            // Runs only on frames with no other action, so Concentrate(false) follows as soon as
            // Shift and Keypad0 are all released.
            player.Concentrate(Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.Keypad0));
        }
    }
}
