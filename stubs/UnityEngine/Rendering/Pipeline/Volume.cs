// Stand-in of UnityEngine.Rendering.Volume: a global or local set of post-processing overrides.
namespace UnityEngine.Rendering
{
    public sealed partial class Volume : MonoBehaviour
    {
        private VolumeProfile own;

        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }

        // Reading profile gives this volume its own profile, made on first use, as in Unity.
        public VolumeProfile profile
        {
            get => own != null ? own : own = new VolumeProfile { name = name + " Profile" };
            set => own = value;
        }
    }
}
