/*
 * Caches each finger's latest touch and its starting touch, indexed by fingerId, and answers
 * gesture queries (hit, speed, direction, angle, distance, up/down state) from those caches.
 * Update refreshes the caches each frame. A lifted finger keeps its last touch, with phase Ended,
 * until the same fingerId touches again. Distances come out in centimetres using a cached screen
 * DPI, and angles in degrees with 0 pointing up. Each scene load refreshes the camera and
 * event-system references.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public sealed class InputManager : MonoBehaviour
{
    /// <summary>
    /// Size of every per-finger array; fingerId is used directly as the index, so queries take ids
    /// 0 to 9.
    /// </summary>
    private const int ABSOLUTE_MAX_TOUCHES = 10;
    
    [SerializeField]
    [Range(1, ABSOLUTE_MAX_TOUCHES)]
    private int maxTouches;

    private Camera mainCamera;
    /// <summary>
    /// startTouches and startTimes are written only when a finger begins, currTouches and
    /// currFrames on every frame the finger is reported, so start-relative queries compare the
    /// latest touch with the one from its Began phase.
    /// </summary>
    private Touch[] startTouches;
    private Touch[] currTouches;
    private float[] startTimes;
    private int[] currFrames;
    private float screenDpi;

    private void Awake()
    {
        startTouches = new Touch[ABSOLUTE_MAX_TOUCHES];
        currTouches  = new Touch[ABSOLUTE_MAX_TOUCHES];
        startTimes   = new float[ABSOLUTE_MAX_TOUCHES];
        currFrames   = new int[ABSOLUTE_MAX_TOUCHES];
        // Filled here so later reads skip the platform query; the property queries again while the
        // value is still 0.
        screenDpi    = ScreenDpi;

        SceneManager.sceneLoaded += OnSceneLoaded;
    }


    private void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode)
    {
        EventSystem = FindObjectOfType<EventSystem>();
        StandaloneInputModule = FindObjectOfType<StandaloneInputModule>();
        mainCamera = Camera.main;
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }
    

    private void Update()
    {
        int currFrame = Time.frameCount;
        float currTime = Time.time;

        // Only the first maxTouches touches that Unity reports each frame are recorded; the rest
        // are ignored.
        for (int i = 0; i < Math.Min(Input.touchCount, maxTouches); i++)
        {
            Touch t = Input.GetTouch(i);
            int fingerId = t.fingerId;

            currTouches[fingerId] = t;
            currFrames[fingerId] = currFrame;

            if (t.phase == TouchPhase.Began)
            {
                startTouches[fingerId] = t;
                startTimes[fingerId] = currTime;
            }
        }
    }
    

    /// <summary>
    /// Returns a default RaycastHit, whose collider is null, when there is no main camera or the
    /// ray hits nothing.
    /// </summary>
    public RaycastHit GetTouchHit(int fingerId, float raycastDistance = Mathf.Infinity, int layerMask = Physics.DefaultRaycastLayers)
    {
        RaycastHit hitInfo = new RaycastHit();
        Touch t = currTouches[fingerId];
        
        if (mainCamera)
            Physics.Raycast(mainCamera.ScreenPointToRay(t.position), out hitInfo, raycastDistance, layerMask);
        
        return hitInfo;
    }
    

    public float GetTouchStartTime(int fingerId)
    {
        return startTimes[fingerId];
    }
    

    public float GetImmediateTouchSpeed(int fingerId)
    {
        Touch currTouch = currTouches[fingerId];
        Vector2 movDir = currTouch.deltaPosition;
        // Dividing by screen size gives speed in screen fractions per second: 54 px right on a
        // 1080 px wide screen over 0.02 s gives 0.05 / 0.02 = 2.5.
        movDir = new Vector2(movDir.x / Screen.width, movDir.y / Screen.height);
        return currTouch.phase == TouchPhase.Moved ? movDir.magnitude / currTouch.deltaTime : 0;
    }


    public float GetTouchSpeed(int fingerId)
    {
        Touch start = startTouches[fingerId];
        Touch curr = currTouches[fingerId];
        // Takes the whole displacement since Began but divides it by only the latest touch's
        // deltaTime.
        Vector2 movDir = curr.position - start.position;
        movDir = new Vector2(movDir.x / Screen.width, movDir.y / Screen.height);
        return curr.phase == TouchPhase.Moved ? movDir.magnitude / curr.deltaTime : 0;
    }
    

    public Vector2 GetImmediateTouchDirection(int fingerId)
    {
        Touch currTouch = currTouches[fingerId];
        return currTouch.phase == TouchPhase.Moved ? currTouch.deltaPosition.normalized : Vector2.zero;
    }
    

    public Vector2 GetTouchDirection(int fingerId)
    {
        Touch start = startTouches[fingerId];
        Touch curr = currTouches[fingerId];
        return curr.phase != TouchPhase.Began && curr.phase != TouchPhase.Ended ? (curr.position - start.position).normalized : Vector2.zero;
    }


    public float GetImmediateTouchAngle(int fingerId)
    {
        Touch currTouch = currTouches[fingerId];
        Vector2 movDir = currTouch.deltaPosition;
        // With x passed first, Atan2 measures clockwise from up: a move of (1, 0) gives 90, (0,
        // -1) gives 180 and (-1, 0) gives -90, so results lie in -180..180.
        return currTouch.phase == TouchPhase.Moved ? (float)Math.Atan2(movDir.x, movDir.y) * Mathf.Rad2Deg : 0;
    }


    public float GetTouchAngle(int fingerId)
    {
        Touch start = startTouches[fingerId];
        Touch curr = currTouches[fingerId];
        Vector2 movDir = curr.position - start.position;
        return curr.phase != TouchPhase.Began && curr.phase != TouchPhase.Ended ? (float)Math.Atan2(movDir.x, movDir.y) * Mathf.Rad2Deg : 0;
    }


    public Touch GetTouchByFingerId(int fingerId)
    {
        return currTouches[fingerId];
    }

    public bool IsTouchDown(int fingerId)
    {
        // A default Touch also has phase Began, so a start time above 0 is needed to tell a finger
        // that has begun from an unused slot.
        return startTimes[fingerId] > 0 && currTouches[fingerId].phase == TouchPhase.Began;
    }


    public bool IsTouchUp(int fingerId)
    {
        int currFrame = Time.frameCount;
        // An Ended touch recorded at frame 100 reports true at frame 100 or 101. A call in frame
        // 100 moves the record back to 99, so frame 101 no longer reports it. If the first call
        // comes at 101, the result is true for that frame only.
        bool isUp = currFrame <= currFrames[fingerId] + 1 && currTouches[fingerId].phase == TouchPhase.Ended;

        if (currFrame == currFrames[fingerId])
            currFrames[fingerId]--;

        return isUp;
    }

    
    public bool IsTouching(int fingerId)
    {
        TouchPhase phase = currTouches[fingerId].phase;
        return startTimes[fingerId] > 0 &&
              (phase == TouchPhase.Began ||
               phase == TouchPhase.Moved ||
               phase == TouchPhase.Stationary);
    }


    public bool IsTouching(int fingerId, float startAngle, float endAngle, float deadZone)
    {
        // The touch must first have travelled more than deadZone centimetres from where it began.
        if (GetTouchDistance(fingerId) > deadZone)
        {
            float touchAngle;

            // A start above the end marks a range that crosses ±180, so all three angles move into
            // 0..360: start 135 and end -135 become 135..225, and a touch at -170 becomes 190 and
            // matches.
            if (startAngle > endAngle)
            {
                startAngle = (startAngle + 360) % 360;
                endAngle   = (endAngle   + 360) % 360;
                touchAngle = (GetTouchAngle(fingerId) + 360) % 360;
            }
            else
            {
                touchAngle = GetTouchAngle(fingerId);
            }
            TouchPhase phase = currTouches[fingerId].phase;

            return  phase != TouchPhase.Ended && startAngle <= touchAngle && touchAngle <= endAngle;
        }
        
        return false;
    }


    public bool IsTouchMoving(int fingerId, float startAngle = -180, float endAngle = 180)
    {
        float touchAngle;

        if (startAngle > endAngle)
        {
            startAngle = (startAngle + 360) % 360;
            endAngle = (endAngle + 360) % 360;
            touchAngle = (GetImmediateTouchAngle(fingerId) + 360) % 360;
        }
        else
        {
            touchAngle = GetImmediateTouchAngle(fingerId);
        }

        return currTouches[fingerId].phase == TouchPhase.Moved && startAngle <= touchAngle && touchAngle <= endAngle;
    }


    public bool IsTouchMoving(int fingerId, TouchDirection direction)
    {
        // Each direction maps to a vector whose x is the start angle and whose y is the end angle
        // of its sector.
        Vector2 touchDir = CBFConsts.TOUCH_ANGLES[(int)direction];
        return IsTouchMoving(fingerId, touchDir.x, touchDir.y);
    }


    public float GetTouchDistance(int fingerId)
    {
        Touch start = startTouches[fingerId];
        Touch curr = currTouches[fingerId];
        // Pixels over dots per inch gives inches, and times 2.54 gives centimetres: 320 px at 160
        // dpi is 2 in, or 5.08 cm.
        return ((curr.position - start.position).magnitude / ScreenDpi) * 2.54f;
    }


    public float ScreenDpi
    {
        get
        {
            if (screenDpi == 0)
            {
                if (Application.platform == RuntimePlatform.Android) // Android XDPI/YDPI bug
                {
                    AndroidJavaClass  unityPlayer    = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                    AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");

                    AndroidJavaObject metrics = new AndroidJavaObject("android.util.DisplayMetrics");
                    currentActivity.Call<AndroidJavaObject>("getWindowManager")
                                   .Call<AndroidJavaObject>("getDefaultDisplay")
                                   .Call("getMetrics", metrics);

                    // Averages the horizontal and vertical density read from Android
                    // DisplayMetrics through JNI, in place of Screen.dpi.
                    screenDpi = (metrics.Get<float>("xdpi") + metrics.Get<float>("ydpi")) * .5f;
                }
                else
                {
                    screenDpi = Screen.dpi;
                }
            }
            return screenDpi;
        }
    }


    /// <summary>
    /// Reads live Input state rather than the caches, so it ignores maxTouches.
    /// </summary>
    public bool AnyTouch { get { return Input.touchCount > 0; } }

    
    public int MaxTouches
    {
        get { return maxTouches; }
        // Kept within the same 1..10 range the inspector allows.
        set { maxTouches = Mathf.Clamp(value, 1, ABSOLUTE_MAX_TOUCHES); }
    }

    public EventSystem EventSystem { get; private set; }

    public StandaloneInputModule StandaloneInputModule { get; private set; }
}
