// Stand-in of UnityEngine.TextAsset: a text or binary file under Resources/, loaded by Resources.Load.
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public byte[] bytes => (byte[])data.Clone();
        public string text
        {
            get
            {
                // A UTF-8 byte order mark is not part of the text.
                int start = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, start, data.Length - start);
            }
        }
        public override string ToString() => text;
    }
}
