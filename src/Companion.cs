/*
 * Shows one companion portrait. Init records the sprite name, which the manager matches and saves,
 * and loads that sprite from Resources into the Image.
 */
using UnityEngine;
using UnityEngine.UI;

public class Companion : MonoBehaviour
{
    public string companionSpriteName;

    [SerializeField]
    private Image companionPortrait;
    
    public void Init(string companionSprite)
    {
        companionSpriteName = companionSprite;
        companionPortrait.sprite = Resources.Load<Sprite>("Images/Sprites/Entities/" + companionSpriteName);
    }
}
