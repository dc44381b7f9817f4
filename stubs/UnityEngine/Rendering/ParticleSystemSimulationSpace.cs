// Stand-in of Unity's ParticleSystemSimulationSpace, in Unity's order (a new system simulates in local space).
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
}
