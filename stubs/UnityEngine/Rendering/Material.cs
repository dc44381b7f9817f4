// Stand-in of UnityEngine.Material: a shader plus property values, keywords, queue and pass switches, all kept and read back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
        // URP's main colour and map: color and mainTexture, and the built-in names _Color and
        // _MainTex, reach the same values.
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor"), ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap"), MainTexId = Shader.PropertyToID("_MainTex");

        private readonly PropertySheet properties;
        private readonly List<string> keywords;
        private readonly HashSet<string> disabledPasses;
        private int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
            properties = new PropertySheet();
            keywords = new List<string>();
            disabledPasses = new HashSet<string>();
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            properties = new PropertySheet(source.properties);
            keywords = new List<string>(source.keywords);
            disabledPasses = new HashSet<string>(source.disabledPasses);
            queue = source.queue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        // -1 stands for the shader's own queue, as in Unity.
        public int renderQueue
        {
            get => queue >= 0 ? queue : shader.renderQueue;
            set => queue = value;
        }

        public Color color
        {
            get => GetColor(BaseColorId);
            set => SetColor(BaseColorId, value);
        }

        public Texture mainTexture
        {
            get => properties.GetTexture(BaseMapId);
            set => properties.Set(BaseMapId, value);
        }

        public string[] shaderKeywords => keywords.ToArray();
        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled) disabledPasses.Remove(passName.ToUpperInvariant()); else disabledPasses.Add(passName.ToUpperInvariant());
        }
        public bool GetShaderPassEnabled(string passName) => !disabledPasses.Contains(passName.ToUpperInvariant());

        /// <summary>
        /// This stub also gives true for a property that was only set on the material, even one its
        /// shader does not declare; Unity's HasProperty checks the shader's properties.
        /// </summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        // A property the material was given, or one its shader declares.
        public bool HasProperty(int nameID) => properties.Has(Key(nameID)) || shader.declared.Contains(Key(nameID));

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { properties.Set(Key(nameID), value); }
        public float GetFloat(string name) => properties.GetFloat(Key(Shader.PropertyToID(name)));

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { properties.Set(Key(nameID), PropertySheet.FromColor(value)); }
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID)
        {
            int id = Key(nameID);
            // The main colour of an untouched material is white, the default of URP's shaders.
            if (properties.TryGetVector(id, out var value)) return PropertySheet.ToColor(value);
            // Other unset properties read back as zero here, not as the shader's declared defaults
            // as in Unity.
            return id == BaseColorId ? new Color(1, 1, 1, 1) : default;
        }

        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { properties.Set(Key(nameID), value); }
        public Vector4 GetVector(string name) { properties.TryGetVector(Key(Shader.PropertyToID(name)), out var value); return value; }

        public void SetTexture(string name, Texture value) { properties.Set(Key(Shader.PropertyToID(name)), value); }
        public Texture GetTexture(string name) => properties.GetTexture(Key(Shader.PropertyToID(name)));

        public void SetTextureScale(string name, Vector2 value)
        {
            int id = TextureTransform(name);
            var st = properties.TryGetVector(id, out var old) ? old : new Vector4(1, 1, 0, 0);
            properties.Set(id, new Vector4(value.x, value.y, st.z, st.w));
        }
        public Vector2 GetTextureScale(string name)
        {
            var st = properties.TryGetVector(TextureTransform(name), out var value) ? value : new Vector4(1, 1, 0, 0);
            return new Vector2(st.x, st.y);
        }

        private static int TextureTransform(string name) =>
            Shader.PropertyToID((Key(Shader.PropertyToID(name)) == BaseMapId ? "_BaseMap" : name) + "_ST");

        /// <summary>
        /// Unity keeps _Color and _BaseColor, and _MainTex and _BaseMap, as separate values; this
        /// stub merges each pair into one.
        /// </summary>
        private static int Key(int id) => id == ColorId ? BaseColorId : id == MainTexId ? BaseMapId : id;
    }
}
