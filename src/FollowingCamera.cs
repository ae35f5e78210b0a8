/*
 * Turns the camera to look straight down when it starts and, if lockRotation is set, puts that
 * rotation back in LateUpdate each frame, after Update has run.
 */
using UnityEngine;

public class FollowingCamera : MonoBehaviour
{

    [SerializeField] bool lockRotation;

    Quaternion startingRotation;

    // Use this for initialization
    void Start()
    {
        transform.rotation = Quaternion.Euler(90, 0, 0);
        startingRotation = transform.rotation;
    }

    void LateUpdate()
    {
        if (lockRotation)
        {
            transform.rotation = startingRotation;
        }
    }

    public void Zoom(float distance, bool lerpToTarget = false)
    {

    }

    public void Follow(GameObject target, bool lerpToTarget = false)
    {

    }
}
