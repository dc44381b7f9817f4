// Stand-in of UnityEngine.Font: a named font with a size; no glyphs are loaded.
namespace UnityEngine
{
    public sealed partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        public int fontSize { get; private set; }
        public bool dynamic { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            string first = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "";
            return new Font(first) { fontSize = size, dynamic = true };
        }
    }
}
