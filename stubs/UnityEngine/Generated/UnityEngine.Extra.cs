// Generated skeleton: types reached only through signatures.
using System;
namespace UnityEngine.Networking { internal static class NamespaceAnchor { } }
namespace UnityEngine.Audio { internal static class NamespaceAnchor { } }
namespace UnityEngine
{
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
}
