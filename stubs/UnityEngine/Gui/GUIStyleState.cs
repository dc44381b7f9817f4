// Stand-in of UnityEngine.GUIStyleState: a style's background and text colour in one state.
namespace UnityEngine
{
    public sealed partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }
}
