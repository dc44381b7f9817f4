// Stand-in of UnityEngine.Rendering.VolumeProfile: the list of overrides a Volume applies.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public sealed partial class VolumeProfile : ScriptableObject
    {
        private readonly List<VolumeComponent> components = new List<VolumeComponent>();

        // Each type of override may be added once; overrides marks all its parameters as overriding.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Exists(c => c.GetType() == typeof(T))) throw new InvalidOperationException("Component already exists in the volume");
            var component = Activator.CreateInstance<T>();
            component.name = typeof(T).Name;
            if (overrides) foreach (var parameter in component.parameters) parameter.overrideState = true;
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c.GetType() == typeof(T));
            return component != null;
        }
    }
}
