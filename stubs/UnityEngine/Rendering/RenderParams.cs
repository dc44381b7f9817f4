// Stand-in of UnityEngine.RenderParams: the settings of one Graphics.RenderMeshInstanced call.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct RenderParams
    {
        public RenderParams(Material mat) : this()
        {
            material = mat;
            layer = 0;
            // Unity's RenderParams constructor sets shadowCastingMode to Off and receiveShadows to
            // false, but this stub turns both on.
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
        }

        public Material material { get; set; }
        public int layer { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }
}
