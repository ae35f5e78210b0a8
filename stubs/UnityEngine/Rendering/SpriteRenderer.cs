// Stand-in for UnityEngine.SpriteRenderer: the sprite, tint and sorting order of a 2D renderer.
namespace UnityEngine
{
    public sealed class SpriteRenderer : Component
    {
        private Sprite m_Sprite;
        private Color m_Color = new Color(1f, 1f, 1f, 1f);
        private int m_SortingOrder;

        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
        public Color color { get { return m_Color; } set { m_Color = value; } }
        public int sortingOrder { get { return m_SortingOrder; } set { m_SortingOrder = value; } }
    }
}
