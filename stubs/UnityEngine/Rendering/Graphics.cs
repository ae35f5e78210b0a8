// Stand-in for UnityEngine.Graphics: Blit as a plain copy; with no pixels there is nothing to copy.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
    }
}
