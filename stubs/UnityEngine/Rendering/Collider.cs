// Stand-in of UnityEngine.Collider: only its enabled switch is used; there is no physics.
namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }
}
