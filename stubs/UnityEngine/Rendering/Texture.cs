// Stand-in for UnityEngine.Texture: the base of textures, with a size in pixels and no pixels.
namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }
}
