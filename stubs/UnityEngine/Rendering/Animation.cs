// Stand-in of UnityEngine.Animation (legacy): clip states by name with their time, speed, weight and wrap mode; clips carry no curves here, so sampling moves nothing.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Motion : Object { }

    public class AnimationClip : Motion
    {
        public float length { get; internal set; }
    }

    public sealed partial class Animation : Behaviour, IEnumerable
    {
        private List<AnimationState> states = new List<AnimationState>();

        public bool playAutomatically { get; set; } = true;
        public AnimationCullingType cullingType { get; set; }

        // null when no clip has that name, as in Unity.
        public AnimationState this[string name] => states.Find(s => s.name == name);

        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();

        // The way a loaded model brings its clips: each gets a state named after it.
        internal void AddClip(AnimationClip clip, string newName)
        {
            states = new List<AnimationState>(states) { new AnimationState(clip, newName) };
        }

        public void Stop()
        {
            foreach (var state in states) { state.enabled = false; state.time = 0; }
        }

        // Applies the enabled states at their times; without curves there is nothing to apply.
        public void Sample() { }
    }

    public sealed partial class AnimationState : TrackedReference
    {
        internal AnimationState(AnimationClip clip, string name) { this.clip = clip; this.name = name; }

        public AnimationClip clip { get; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1;
        public float time { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip != null ? clip.length : 0;

        // Time as a fraction of the clip's length.
        public float normalizedTime
        {
            get => length > 0 ? time / length : 0;
            set => time = value * length;
        }
    }
}
