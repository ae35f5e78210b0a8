// Stand-in for UnityEngine.UI.Text: a UI graphic holding a string and its alignment; the screen reports a text that
// shows or changes while active.
namespace UnityEngine.UI
{
    public class Text : Graphic
    {
        private string m_Text = "";
        private TextAnchor m_Alignment = TextAnchor.UpperLeft;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                string old = m_Text;
                m_Text = value ?? "";
                if (m_Text != old && isActiveAndEnabled) Show();
            }
        }
        public TextAnchor alignment { get { return m_Alignment; } set { m_Alignment = value; } }

        private void OnEnable() { Show(); }

        private void Show()
        {
            if (m_Text.Length > 0) Engine.Report?.Invoke("TEXT " + name + ": " + m_Text.Replace("\n", " / "));
        }
    }
}
