// Stand-in of UnityEngine.ParticleSystemSimulationSpace, in Unity's order (a new system simulates in local space).
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
}
