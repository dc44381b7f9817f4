// Stand-in of UnityEngine.Gradient: colour and alpha keys blended linearly over time in [0, 1].
using System;

namespace UnityEngine
{
    public partial class Gradient
    {
        GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public Gradient() { }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(this.colorKeys, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(this.alphaKeys, (p, q) => p.time.CompareTo(q.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (colorKeys.Length > 0)
            {
                int i = Segment(colorKeys.Length, k => colorKeys[k].time, time, out float t);
                c = Color.Lerp(colorKeys[i].color, colorKeys[Math.Min(i + 1, colorKeys.Length - 1)].color, t);
            }
            float alpha = 1f;
            if (alphaKeys.Length > 0)
            {
                int i = Segment(alphaKeys.Length, k => alphaKeys[k].time, time, out float t);
                alpha = Mathf.Lerp(alphaKeys[i].alpha, alphaKeys[Math.Min(i + 1, alphaKeys.Length - 1)].alpha, t);
            }
            return new Color(c.r, c.g, c.b, alpha);
        }

        // The key that starts the segment holding time, and how far along it time lies.
        static int Segment(int count, Func<int, float> timeOf, float time, out float t)
        {
            t = 0f;
            if (time <= timeOf(0)) return 0;
            for (int i = 0; i < count - 1; i++)
                if (time <= timeOf(i + 1))
                {
                    float span = timeOf(i + 1) - timeOf(i);
                    t = span > 0f ? (time - timeOf(i)) / span : 1f;
                    return i;
                }
            return count - 1;
        }
    }
}
