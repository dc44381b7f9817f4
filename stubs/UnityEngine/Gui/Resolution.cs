// Stand-in of UnityEngine.Resolution: a display mode (size and refresh rate).
namespace UnityEngine
{
    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio + "Hz";
    }
}
