// Stand-in of UnityEngine.Rendering.VolumeComponent: one post-processing override with its parameters.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public partial class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        // The VolumeParameter fields the override declares, as Unity collects them.
        internal IEnumerable<VolumeParameter> parameters
        {
            get
            {
                foreach (var member in GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (typeof(VolumeParameter).IsAssignableFrom(member.FieldType) && member.GetValue(this) is VolumeParameter parameter) yield return parameter;
            }
        }
    }
}
