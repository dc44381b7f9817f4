// Stand-in of UnityEngine.Light: its settings kept (a new light is a white point light of range 10 and intensity 1, as in Unity).
namespace UnityEngine
{
    public sealed partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1, 1, 1, 1);
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public float spotAngle { get; set; } = 30;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1;
        public float shadowNormalBias { get; set; } = .4f;
    }
}
