/*
 * Swaps a SpriteRenderer's sprite behind a fade: the color lerps to black, the sprite is replaced,
 * then the color lerps back to the original.
 */
using System.Collections;
using UnityEngine;

public class ChangeSprite : KQEvent
{
    [SerializeField] private SpriteRenderer target = null;
    [SerializeField] private Sprite newSprite = null;


    protected override IEnumerator KQEventHandler(KQEventsParams args)
    {
        Color originalColor = target.color;
        float f = 0f;
        while (f <= 1f)
        {
            target.color = Color.Lerp(originalColor, Color.black, f);
            yield return null;
            // Adding deltaTime times two makes each fade last about half a second.
            f += Time.deltaTime * 2f;
        }

        target.sprite = newSprite;
        f = 0f;
        while (f <= 1f)
        {
            target.color = Color.Lerp(Color.black, originalColor, f);
            yield return null;
            f += Time.deltaTime * 2f;
        }
        target.color = originalColor;
    }
}
