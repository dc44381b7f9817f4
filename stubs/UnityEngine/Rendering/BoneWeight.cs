// Stand-in of UnityEngine.BoneWeight: up to three bone influences of one vertex.
namespace UnityEngine
{
    public partial struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
    }
}
