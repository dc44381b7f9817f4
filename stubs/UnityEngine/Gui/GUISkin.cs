// Stand-in of UnityEngine.GUISkin: the standard styles the controls fall back on.
namespace UnityEngine
{
    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();

        /// Unity's built-in skin, as far as measuring text needs it.
        internal static GUISkin CreateDefault()
        {
            // Styles here set padding, alignment and wrapping only; Unity's built-in skin also
            // gives them backgrounds and text colours.
            var skin = new GUISkin { name = "GameSkin" };
            skin.box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4) };
            skin.button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), alignment = TextAnchor.MiddleCenter };
            skin.label = new GUIStyle { padding = new RectOffset(2, 2, 1, 2), wordWrap = true };
            skin.textField = new GUIStyle { padding = new RectOffset(3, 3, 1, 2), clipping = TextClipping.Clip };
            skin.textArea = new GUIStyle { padding = new RectOffset(3, 3, 1, 2), wordWrap = true };
            return skin;
        }
    }
}
