// Stand-in of UnityEngine.GradientAlphaKey: an alpha at a time in [0, 1] of a Gradient.
namespace UnityEngine
{
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
}
