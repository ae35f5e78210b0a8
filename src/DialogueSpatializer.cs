using UnityEngine;

/// <summary>
/// Places a dialogue's voice by where the speaker stands from the player: the angle between the way
/// the player faces and the way the dialogue expects them to face. A speaker to one side is heard on
/// that side, one behind is heard quieter.
/// </summary>
public sealed class DialogueSpatializer : MonoBehaviour
{
    private const float BEHIND_GAIN = 0.5f;

    private volatile float leftGain = 1f, rightGain = 1f;

    public Vector3 ExpectedPlayerDirection { get; set; }
    public Vector3 ActualPlayerDirection { get; set; }

    private void Update()
    {
        // Headings on the ground plane, 0 along +z and 90 along +x, so a positive angle puts the
        // speaker on the player's right.
        float expected = Mathf.Atan2(ExpectedPlayerDirection.x, ExpectedPlayerDirection.z) * Mathf.Rad2Deg;
        float actual = Mathf.Atan2(ActualPlayerDirection.x, ActualPlayerDirection.z) * Mathf.Rad2Deg;
        float angle = Mathf.DeltaAngle(actual, expected) * Mathf.Deg2Rad;

        float pan = Mathf.Sin(angle);
        float front = Mathf.Cos(angle);
        float gain = front < 0f ? Mathf.Lerp(1f, BEHIND_GAIN, -front) : 1f;
        leftGain = Mathf.Clamp01(1f - pan) * gain;
        rightGain = Mathf.Clamp01(1f + pan) * gain;
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (channels < 2)
            return;

        for (int i = 0; i < data.Length; i += channels)
        {
            data[i] *= leftGain;
            data[i + 1] *= rightGain;
        }
    }
}
