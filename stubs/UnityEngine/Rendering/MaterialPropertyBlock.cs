// Stand-in of UnityEngine.MaterialPropertyBlock: per-renderer property overrides, kept by id.
namespace UnityEngine
{
    public sealed partial class MaterialPropertyBlock
    {
        internal PropertySheet sheet = new PropertySheet();

        public MaterialPropertyBlock() { }

        public void Clear() { sheet.Clear(); }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { sheet.Set(nameID, value); }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { sheet.Set(nameID, PropertySheet.FromColor(value)); }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { sheet.Set(nameID, value); }
        public void SetMatrix(int nameID, Matrix4x4 value) { sheet.Set(nameID, value); }
        public void SetTexture(string name, Texture value) { sheet.Set(Shader.PropertyToID(name), value); }
    }
}
