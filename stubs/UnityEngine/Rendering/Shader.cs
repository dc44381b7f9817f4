// Stand-in of Unity's Shader: named placeholders (the project ships no shader code), stable property ids and global values.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly ConcurrentDictionary<string, Shader> found = new ConcurrentDictionary<string, Shader>();
        private static readonly ConcurrentDictionary<int, object> globals = new ConcurrentDictionary<int, object>();

        // Placeholders for Resources.Load take their name from the loader.
        private Shader() { }
        internal Shader(string name) { this.name = name; }

        // A placeholder stands for a shader that compiled for this platform.
        public bool isSupported => true;
        // Opaque geometry, the queue of every shader the project could have loaded by default.
        public int renderQueue => 2000;

        // The same name gives the same shader, as Unity's loaded shaders do.
        public static Shader Find(string name) => name == null ? null : found.GetOrAdd(name, n => new Shader(n));

        // Ids are handed out in order of first use and never change while the process runs.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids.Add(name, id = ids.Count + 1);
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) { globals[PropertyToID(name)] = value; }
        public static void SetGlobalTexture(string name, Texture value) { globals[PropertyToID(name)] = value; }
    }
}
