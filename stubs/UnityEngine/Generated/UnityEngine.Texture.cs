// Generated skeleton of the Unity API stand-in (from survey/unity-api-used.md): replace with real behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) { }
        public int anisoLevel { get; set; }
        public FilterMode filterMode { get; set; }
        public virtual int height { get; set; }
        public int mipmapCount { get; set; }
        public virtual int width { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
    }
}
