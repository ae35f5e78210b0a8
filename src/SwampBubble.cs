/*
 * Animates a bubble sprite through a grow-then-pop cycle and plays a random bubble sound on each
 * pop, but only while the player is near. Roughly every half second it measures the distance to
 * the player. Sound is enabled within 1.3 units and animation within 5 units.
 */
using System;
using static DRADERO;
using UnityEngine;

public class SwampBubble : MonoBehaviour
{
    [SerializeField] private Sprite explodedSprite = default;
    [SerializeField] private AudioClip[] bubbleSounds = default;
    [SerializeField] private AudioSource src = default;
    [SerializeField] private SpriteRenderer spriteRenderer = default;
    private Sprite bubbleSprite;

    private float distanceCheckDelay;
    private PlayerEntity player;
    private float lerpValue;
    private Transform trs;
    private bool exploded;
    private bool isPopEnabled;

    private void Start()
    {
        bubbleSprite = spriteRenderer.sprite;
        // A random starting offset of up to 0.5 s staggers the distance checks of bubbles that
        // start together.
        distanceCheckDelay = UnityEngine.Random.value * 0.5f;
        trs = spriteRenderer.transform;
        // bubbleSounds must hold at least one clip, or this line throws.
        src.clip = bubbleSounds[0];
        exploded = false;
        player = KQGame.Player;
        src.enabled = false;
        isPopEnabled = false;
    }

    private void Update()
    {
        Vector3 scale = trs.localScale;

        distanceCheckDelay += Time.deltaTime;

        if (isPopEnabled)
        {
            if (exploded)
            {
                if (spriteRenderer.sprite != explodedSprite)
                {
                    spriteRenderer.sprite = explodedSprite;
                }

                // Vector3.Lerp clamps at 1, so the popped sprite reaches full size after 1/8 s and
                // holds until lerpValue reaches 8, about one second. The random reset then starts
                // the next growth partway through.
                lerpValue += Time.deltaTime * 8;
                trs.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, lerpValue);
                if (lerpValue >= 8)
                {
                    exploded = false;
                    lerpValue = UnityEngine.Random.value;
                }
            }
            else
            {
                if (spriteRenderer.sprite != bubbleSprite)
                {
                    spriteRenderer.sprite = bubbleSprite;
                }

                // The bubble grows at one unit per second, reaches full size at 1, and holds until
                // 1.5, when it pops.
                lerpValue += Time.deltaTime;
                trs.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, lerpValue);
                if (lerpValue >= 1.5)
                {
                    exploded = true;
                    lerpValue = 0;
                    // A sound plays only if the last distance check put the player within 1.3
                    // units.
                    if (src.enabled)
                    {
                        src.Stop();
                        src.clip = bubbleSounds[UnityEngine.Random.Range(0, bubbleSounds.Length)];
                        src.Play();
                    }
                }
            }
        }

        // Frames between checks return here, so the distance code runs about once every 0.5 s.
        if (distanceCheckDelay > 0.5f)
        {
            distanceCheckDelay = 0f;
        }
        else
        {
            return;
        }

        bool soundNear = Vector3.Distance(player.transform.position, transform.position) < 1.3f;
        src.enabled = soundNear;

        bool scaleNear = Vector3.Distance(player.transform.position, transform.position) < 5;
        // When this is false the bubble freezes at its current scale and sprite.
        isPopEnabled = scaleNear;
    }
}
