// Stand-in of UnityEngine.GradientColorKey: a colour at a time in [0, 1] of a Gradient.
namespace UnityEngine
{
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
}
