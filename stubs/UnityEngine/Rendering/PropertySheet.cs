// Stand-in part shared by Material and MaterialPropertyBlock: shader property values by id (floats, colours and vectors, textures, matrices).
using System.Collections.Generic;

namespace UnityEngine
{
    internal sealed class PropertySheet
    {
        // Colours and vectors share one slot per id, as in Unity; a texture's scale and offset
        // live in the vector "<name>_ST".
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public PropertySheet() { }
        public PropertySheet(PropertySheet source) { values = new Dictionary<int, object>(source.values); }

        public int Count => values.Count;
        public bool Has(int id) => values.ContainsKey(id);
        public void Clear() { values.Clear(); }

        public void Set(int id, object value) { values[id] = value; }

        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0;

        public bool TryGetVector(int id, out Vector4 vector)
        {
            vector = default;
            if (!values.TryGetValue(id, out var v) || !(v is Vector4)) return false;
            vector = (Vector4)v;
            return true;
        }

        public Texture GetTexture(int id) => values.TryGetValue(id, out var v) ? v as Texture : null;
        public Matrix4x4 GetMatrix(int id) => values.TryGetValue(id, out var v) && v is Matrix4x4 m ? m : default;

        public static Vector4 FromColor(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static Color ToColor(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }
}
