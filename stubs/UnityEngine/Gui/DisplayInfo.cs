// Stand-in of UnityEngine.DisplayInfo: the display the window is on.
using System;

namespace UnityEngine
{
    public partial struct DisplayInfo : IEquatable<DisplayInfo>
    {
        public string name;
        public int width;
        public int height;
        public RefreshRate refreshRate;

        public bool Equals(DisplayInfo other) => name == other.name && width == other.width
            && height == other.height && refreshRate.Equals(other.refreshRate);
    }
}
