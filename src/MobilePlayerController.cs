/*
 * Turns raw touches into player actions once per frame. Update first skips frames during credits
 * or loading, and for a short delay after a pause ends. It then picks one branch in order. A
 * paused game only handles the game-over touch. In combat, a swipe arms an attack that fires when
 * the finger lifts, and a still hold parries. Two fingers strafe, concentrate or use the compass.
 * One finger drives a virtual joystick locked to one axis. Lifted taps pause or interact.
 * attackDirection, isTwoFingerz, virtualJoystickStatus and firstTouchTime carry each gesture
 * across frames.
 */
using UnityEngine;

[RequireComponent(typeof(PlayerEntity))]
public class MobilePlayerController : MonoBehaviour {
    /// <summary>
    /// Angular sectors, in degrees within -180..180, that count as each swipe direction; they are
    /// passed as start and end angles to the input manager's touch queries.
    /// </summary>
    [SerializeField] [Range(-180, 180)] private float upStartAngle;
    [SerializeField] [Range(-180, 180)] private float upEndAngle;

    [SerializeField] [Range(-180, 180)] private float downStartAngle;
    [SerializeField] [Range(-180, 180)] private float downEndAngle;

    [SerializeField] [Range(-180, 180)] private float leftStartAngle;
    [SerializeField] [Range(-180, 180)] private float leftEndAngle;

    [SerializeField] [Range(-180, 180)] private float rightStartAngle;
    [SerializeField] [Range(-180, 180)] private float rightEndAngle;

    [SerializeField] [Range(0, 2)] private float pauseSwipeDeadZone;
    /// <summary>
    /// Distances are compared with GetTouchDistance or passed as dead zones; the time ranges are
    /// seconds added to a touch's start time and compared with Time.time.
    /// </summary>
    [SerializeField] [Range(0, 2)] private float movementDeadZone;
    [SerializeField] [Range(0, 2)] private float attackDeadZone;
    [SerializeField] [Range(0, 2)] private float compassTapRange;
    [SerializeField] [Range(0, 2)] private float interactionTapRange;
    [SerializeField] [Range(0, 2)] private float parryTapRange;
    [SerializeField] [Range(0, 2)] private float interactionTimeRange;
    [SerializeField] [Range(0, 2)] private float concentrationTimeRange;
    [SerializeField] [Range(0, 2)] private float parryTimeRange;

    private PlayerEntity player;
    private Transform plTrans;

    private KQGameManager gamMan;

    /// <summary>
    /// Determines whether two fingerz are touching or not.
    /// </summary>
    private bool isTwoFingerz;

    /// <summary>
    /// Virtual joystick status to lock direction while moving.
    /// 0 = Not Locked;
    /// 1 = Any direction;
    /// 3 = Up/Down;
    /// 5 = Left/Right;
    /// </summary>
    private int virtualJoystickStatus;

    /// <summary>
    /// Attack direction.
    /// </summary>
    private int attackDirection;

    /// <summary>
    /// First time a finger is pressed on screen.
    /// </summary>
    private float firstTouchTime;

    /// <summary>
    /// While paused, unPauseTimer is held at 0.7; once play resumes it counts down, and touches are
    /// ignored until it drops below zero (about 42 frames at 60 fps).
    /// </summary>
    private float maxUnpauseTimer;
    private float unPauseTimer;

    private void Awake() {
        // In the editor, isMobilePlatform is false, so this controller and PCPlayerController both
        // run there.
        enabled = Application.isMobilePlatform || Application.isEditor;
        player = GetComponent<PlayerEntity>();
        plTrans = player.transform;
        // 0, 1 and 2 are left, up and right as passed to StartAttack; -1 means nothing is armed.
        attackDirection = -1; // No attack.
        gamMan = DRADERO.KQGame;
        maxUnpauseTimer = 0.7f;
        unPauseTimer = maxUnpauseTimer;
    }

    private void Update() {
        // During game over this whole check is false, so input is always processed. Otherwise the
        // timer is only decremented on frames without credits or loading, because ||
        // short-circuits.
        if (
            !gamMan.IsGameOver && (
            gamMan.IsCredits ||
            gamMan.IsLoading ||
            DRADERO.GameState.IsLoadingState ||
            (unPauseTimer -= Time.deltaTime) > 0)
            ) {
            return;
        }

        InputManager im = DRADERO.Input;

        // Snapshot of the first two touch slots, read once so every branch below sees the same
        // frame's state.
        float frstTouchTime     = im.GetTouchStartTime(0);
        float scndTouchTime     = im.GetTouchStartTime(1);
        bool  frstTouchIsDown   = im.IsTouching(0);
        bool  scndTouchIsDown   = im.IsTouching(1);
        bool  frstTouchIsUp     = im.IsTouchUp(0);
        bool  scndTouchIsUp     = im.IsTouchUp(1);

        // Lifting the finger clears the axis lock, so the next drag picks a fresh axis.
        if (!frstTouchIsDown) {
            virtualJoystickStatus = 0; // Virtual joystic not required.
        }

        if (gamMan.IsPaused) {
            unPauseTimer = maxUnpauseTimer;
            // Unpause with button now if it's in GameOver.
            if (gamMan.IsGameOver && !gamMan.IsLoading && im.AnyTouch)
                DRADERO.Events.Fire("Logic.EndGameOver");

        } else if (player.IsInCombat) {
            // A direction is chosen only while nothing is armed, so the first matching swipe
            // sticks until the lift at 134. No swipe maps to down here.
            if (attackDirection == -1 && im.IsTouching(0, upStartAngle, upEndAngle, attackDeadZone)) {
                attackDirection = 1;
            } else if (attackDirection == -1 && im.IsTouching(0, leftStartAngle, leftEndAngle, attackDeadZone)) {
                attackDirection = 0;
            } else if (attackDirection == -1 && im.IsTouching(0, rightStartAngle, rightEndAngle, attackDeadZone)) {
                attackDirection = 2;
            } else if (attackDirection == -1 && frstTouchIsDown && frstTouchTime + parryTimeRange < Time.time && im.GetTouchDistance(0) < parryTapRange) {
                player.StartParry();
            } else if (frstTouchIsUp) {
                // On lift, a parry in progress takes precedence over an armed attack; the armed
                // attack is released and then disarmed.
                if (player.CurrentState == EntityState.CombatDefense || player.CurrentState == EntityState.CombatPreparingDefense) {
                    player.StopParry();
                } else if (attackDirection != -1) {
                    player.StartAttack(DRADERO.KQCombat.EnemySlots, attackDirection);
                    attackDirection = -1;
                }
            }

            // A short lift records its start time; a later tap with a different start time is the
            // second tap of a double tap and toggles pause. The record is cleared once
            // interactionTimeRange seconds pass with no second tap.
            if (firstTouchTime > 0 || (!scndTouchIsDown && !scndTouchIsUp && frstTouchIsUp && im.GetTouchDistance(0) < interactionTapRange)) {
                if (firstTouchTime == 0) {
                    firstTouchTime = frstTouchTime;
                } else {
                    if (frstTouchTime - firstTouchTime > Mathf.Epsilon) {
                        DRADERO.Events.Fire("Logic.GamePause", DRADEROEventPriority.Normal, !gamMan.IsPaused);
                        firstTouchTime = 0;
                    } else if (frstTouchTime - firstTouchTime <= Mathf.Epsilon && Time.time - firstTouchTime > interactionTimeRange) {
                        firstTouchTime = 0;
                    }
                }

            }
        } else if (isTwoFingerz || (frstTouchIsDown && scndTouchIsDown)) {
            // Latched so the branch keeps running after one finger lifts, until a lift is handled
            // at 168.
            isTwoFingerz = true; // Lock movement.
            if (im.IsTouching(0, 0, 180, movementDeadZone)) {
                player.Move(plTrans.right);
            } else if (im.IsTouching(0, -180, 0, movementDeadZone)) {
                player.Move(-plTrans.right);
            } else if (frstTouchIsDown && scndTouchIsDown && frstTouchTime + concentrationTimeRange < Time.time && scndTouchTime + concentrationTimeRange < Time.time) {
                player.Concentrate(true);
            } else if (frstTouchIsUp || scndTouchIsUp) {
                isTwoFingerz = false;
                if (player.IsConcentrating) {
                    player.Concentrate(false);
                } else if (frstTouchIsUp && im.GetTouchDistance(0) < compassTapRange || scndTouchIsUp && im.GetTouchDistance(1) < compassTapRange) {
                    player.UseCompass();
                }
            }
        } else if (frstTouchIsDown && !scndTouchIsDown) {
            // An unlocked joystick does nothing until touch 0 actually moves.
            if (virtualJoystickStatus == 0 && !im.IsTouchMoving(0, -180, 180)) {
                // Do nothnig, cause there's no movement.
            } else {
                // Bit 1 marks "locked, any axis". The first up/down movement sets 3 and left/right
                // sets 5. Because 3|1 = 3 and 5|1 = 5, the lock survives later frames until the
                // finger lifts. Example: drag up from 0 gives 1, which then becomes 3.
                virtualJoystickStatus |= 1;
                // Lock Up/Down.
                if (virtualJoystickStatus == 1 && (im.IsTouchMoving(0, upStartAngle, upEndAngle) || im.IsTouchMoving(0, downStartAngle, downEndAngle)) || // Any dir.
                    virtualJoystickStatus == 3) {
                    virtualJoystickStatus = 3;
                    // With the up/down lock, touch 0's angle in -90..90 moves forward and the
                    // other range moves back.
                    if (im.IsTouching(0, -90, 90, movementDeadZone)) {
                        player.Move(plTrans.forward);
                    } else if (im.IsTouching(0, 90, -90, movementDeadZone)) {
                        player.Move(-plTrans.forward);
                    }
                } else if (virtualJoystickStatus == 1 && (im.IsTouchMoving(0, leftStartAngle, leftEndAngle) || im.IsTouchMoving(0, rightStartAngle, rightEndAngle)) ||
                    virtualJoystickStatus == 5) { // Any dir.
                    virtualJoystickStatus = 5;
                    // Lock Left/Right.
                    if (im.IsTouching(0, 0, 180, movementDeadZone)) {
                        // With the left/right lock, the sign of the angle turns the player 90
                        // degrees either way.
                        player.Rotate(90);
                    } else if (im.IsTouching(0, -180, 0, movementDeadZone)) {
                        player.Rotate(-90);
                    }
                }
            }
        } else if (firstTouchTime > 0 || (!scndTouchIsDown && !scndTouchIsUp && frstTouchIsUp && im.GetTouchDistance(0) < interactionTapRange)) {
            if (firstTouchTime == 0) {
                firstTouchTime = frstTouchTime;
            } else {
                if (frstTouchTime - firstTouchTime > Mathf.Epsilon) {
                    DRADERO.Events.Fire("Logic.GamePause", DRADEROEventPriority.Normal, !gamMan.IsPaused);
                    firstTouchTime = 0;
                } else if (frstTouchTime - firstTouchTime <= Mathf.Epsilon && Time.time - firstTouchTime > interactionTimeRange) {
                    if (player.CurrentState == EntityState.Dialogue) {
                        DRADERO.Events.Fire("Logic.DialogSkipped", DRADEROEventPriority.High);
                    } else {
                        // For an axis-aligned facing, rounding forward gives offsets of -1, 0 or
                        // 1. Facing +z gives (0, 1), which picks NearTiles[1,2], the cell ahead of
                        // the centre [1,1].
                        int xIncrement = Mathf.RoundToInt(plTrans.forward.x);
                        int zIncrement = Mathf.RoundToInt(plTrans.forward.z);
                        Tile tileFront = player.NearTiles[1 + xIncrement, 1 + zIncrement];
                        player.Interact(player.NearTiles[1, 1], tileFront);
                    }
                    firstTouchTime = 0;
                }
            }
        }
    }
}
