// Stand-in of UnityEngine.Shader: named placeholders (the project ships no shader code), stable property ids and global values.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly ConcurrentDictionary<string, Shader> found = new ConcurrentDictionary<string, Shader>();
        private static readonly ConcurrentDictionary<int, object> globals = new ConcurrentDictionary<int, object>();

        // URP's Lit shader comes with the pipeline, so the properties it declares are known; the
        // project's own shaders are blank placeholders that declare none.
        private static readonly string[] LitProperties =
        {
            "_BaseMap", "_BaseColor", "_Cutoff", "_Smoothness", "_Metallic", "_MetallicGlossMap", "_SpecColor", "_BumpScale", "_BumpMap",
            "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_Cull", "_SrcBlend", "_DstBlend", "_ZWrite"
        };
        internal readonly HashSet<int> declared = new HashSet<int>();

        // Placeholders for Resources.Load take their name from the loader.
        private Shader() { }

        internal Shader(string name)
        {
            this.name = name;
            if (name == "Universal Render Pipeline/Lit") foreach (var property in LitProperties) declared.Add(PropertyToID(property));
        }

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
