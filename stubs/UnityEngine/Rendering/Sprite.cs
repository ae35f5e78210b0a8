// Stand-in for UnityEngine.Sprite: a named part of a texture, as loaded from an image file.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, name = texture ? texture.name : "" };
        }
    }
}
