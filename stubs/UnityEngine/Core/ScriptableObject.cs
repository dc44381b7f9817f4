// Stand-in of UnityEngine.ScriptableObject: a data object outside any scene.
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            // Only the constructor runs here; Unity's CreateInstance also calls the new object's
            // Awake and OnEnable.
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }
    }
}
