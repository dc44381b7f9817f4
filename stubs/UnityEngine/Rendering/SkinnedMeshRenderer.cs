// Stand-in of UnityEngine.SkinnedMeshRenderer: mesh, bones and blend-shape weights kept; BakeMesh skins on the CPU.
namespace UnityEngine
{
    public partial class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = new Transform[0];
        private float[] weights = new float[0];
        // Weights change in place, so a copied renderer takes its own array on its first write.
        private SkinnedMeshRenderer weightsOwner;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])boneList.Clone();
            set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (weightsOwner != this) { weights = (float[])weights.Clone(); weightsOwner = this; }
            if (index >= weights.Length) System.Array.Resize(ref weights, index + 1);
            weights[index] = value;
        }

        public float GetBlendShapeWeight(int index) => index < weights.Length ? weights[index] : 0;

        // Skins sharedMesh with the bones' current poses into mesh, in this renderer's position
        // and rotation (its scale is left in, as Unity's BakeMesh does by default).
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh == null) { mesh.Clear(); return; }
            var matrices = new Matrix4x4[boneList.Length];
            for (int i = 0; i < boneList.Length; i++) matrices[i] = boneList[i] != null ? boneList[i].localToWorldMatrix : Matrix4x4.identity;
            sharedMesh.SkinInto(mesh, matrices, Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1, 1, 1)).inverse);
        }

        // The mesh's bounds, unless localBounds was set, placed at the root bone.
        internal override Bounds SourceBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds();
        internal override Matrix4x4 BoundsSpace => (rootBone != null ? rootBone : transform).localToWorldMatrix;
    }
}
