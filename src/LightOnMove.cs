/*
 * Resizes the LightCone on this object as the player starts and stops moving, easing ConeSize
 * toward MovingSize or StationarySize. ChangeSpotSize stores a transition made of a delay, a
 * duration, a target and the size at the moment of the call. Update counts down the delay and then
 * lerps toward the target each frame. WaitForChangeSpotSize starts the same kind of transition
 * from a coroutine and suspends the movement-driven changes until it completes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

public class LightOnMove : MonoBehaviour
{

    [SerializeField] private PlayerEntity player;

    public float LightDownDelay
    {
        get { return lightDownDelay; }
        set { lightDownDelay = value; }
    }

    [SerializeField] float stationarySize;

    public float StationarySize
    {
        get { return stationarySize; }
        set { stationarySize = value; }
    }



    [SerializeField] float movingSize;

    public float MovingSize
    {
        get { return movingSize; }
        set { movingSize = value; }
    }


    [SerializeField] private float lightUpTime;

    public float LightDownTime
    {
        get { return lightDownTime; }
        set { lightDownTime = value; }
    }


    [SerializeField] private float lightDownTime;

    public float LightUpTime
    {
        get { return lightUpTime; }
        set { lightUpTime = value; }
    }


    [SerializeField] private float lightDownDelay;

    private LightCone spotLight;
    public LightCone SpotLight
    {
        get
        {
            // Looks up the LightCone once on first access and reuses it afterwards.
            spotLight = spotLight ?? GetComponent<LightCone>();
            return spotLight;
        }
    }

    float time;
    float delay;

    float finalSize;
    float initialSize;
    float lerpValue;

    bool wasPrevFrameMoving = false;

    bool changeByCoroutine = false;

    void Start()
    {

        changeByCoroutine = false;
        // Snaps the cone to zero first so the next call captures 0 as its starting size and the
        // light grows in over LightDownTime.
        ChangeSpotSize(0f, 0f, 0f);
        if (player.IsInCombat)
        {
            ChangeSpotSize(LightDownTime,0, MovingSize);
        } else
        {

            ChangeSpotSize(LightDownTime, 0, StationarySize);
        }

    }

    void Update()
    {
        // lerpValue only advances after the delay runs out. With time 0.5 at 60 fps it gains about
        // 0.033 per frame and reaches 1 in about 30 frames. Mathf.Lerp clamps beyond 1, so
        // ConeSize then stays at finalSize and is rewritten every frame.
        if (delay <= 0 && time > 0)
        {
            SpotLight.ConeSize = Mathf.Lerp(initialSize, finalSize, lerpValue);
            lerpValue += Time.deltaTime / time;
        } else
        {
            delay -= Time.deltaTime;
        }

        if (!changeByCoroutine)
        {
            // Reacts only to changes in IsMoving between frames. wasPrevFrameMoving is still
            // updated during a coroutine change, so a start or stop that happens then triggers
            // nothing afterwards.
            if (wasPrevFrameMoving && !player.IsMoving)
            {
                ChangeSpotSize(LightDownTime, 0, StationarySize);
            }
            else if (player.IsMoving && !wasPrevFrameMoving)
            {
                ChangeSpotSize(LightUpTime, 0, MovingSize);
            }
        }

        wasPrevFrameMoving = player.IsMoving;
    }

    public void ChangeSpotSize(float time, float delay, float finalSize)
    {
        // A zero duration applies the size at once and ends any running transition, so Update
        // leaves the size alone and a wait for the transition ends.
        if (time == 0)
        {
            SpotLight.ConeSize = finalSize;
            this.time = 0;
            lerpValue = 1;
        } else
        {

            this.delay = delay;
            this.finalSize = finalSize;
            this.initialSize = SpotLight.ConeSize;
            lerpValue = 0;
            this.time = time;
        }
    }

    public IEnumerator WaitForChangeSpotSize(float time, float delay = 0f, float finalSize = 0f)
    {
        changeByCoroutine = true;
        if (time == 0)
        {
            SpotLight.ConeSize = finalSize;
            this.time = 0;
            lerpValue = 1;
        }
        else
        {

            this.delay = delay;
            this.finalSize = finalSize;
            this.initialSize = SpotLight.ConeSize;
            lerpValue = 0;
            this.time = time;
        }

        // Waits until Update has driven lerpValue to 1; with a zero time it is 1 already, so the
        // wait ends at once.
        while (lerpValue < 1)
        {
            yield return null;
        }
        changeByCoroutine = false;
    }
}
