// Stand-in for UnityEngine.UI.Text: a UI graphic holding a string and its alignment.
namespace UnityEngine.UI
{
    public class Text : Graphic
    {
        private string m_Text = "";
        private TextAnchor m_Alignment = TextAnchor.UpperLeft;

        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public TextAnchor alignment { get { return m_Alignment; } set { m_Alignment = value; } }
    }
}
