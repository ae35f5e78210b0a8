// Stand-in for UnityEngine.RenderTexture: a render target of a given size (no pixels are drawn).
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }
}
