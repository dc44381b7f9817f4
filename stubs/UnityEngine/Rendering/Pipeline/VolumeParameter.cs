// Stand-in of UnityEngine.Rendering.VolumeParameter and the float parameter kinds: a value and whether it overrides.
using System;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        // As in Unity, Override stores the value as given and marks it overriding.
        public void Override(T x)
        {
            overrideState = true;
            m_Value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        /// <summary>
        /// NaN stays NaN with Math.Max; Unity's Mathf.Max returns min.
        /// </summary>
        public override float value { get => m_Value; set => m_Value = Math.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        /// <summary>
        /// Math.Clamp throws when min exceeds max; Unity's Mathf.Clamp never throws.
        /// </summary>
        public override float value { get => m_Value; set => m_Value = Math.Clamp(value, min, max); }
    }
}
