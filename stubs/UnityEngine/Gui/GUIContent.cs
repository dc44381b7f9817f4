// Stand-in of UnityEngine.GUIContent: what a control shows (text and tooltip).
namespace UnityEngine
{
    public partial class GUIContent
    {
        static readonly GUIContent s_None = new GUIContent();

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }

        /// <summary>
        /// Read-only here; in Unity, none is a writable static field.
        /// </summary>
        public static GUIContent none => s_None;
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public string tooltip { get => m_Tooltip; set => m_Tooltip = value ?? ""; }

        string m_Text = "", m_Tooltip = "";
    }
}
