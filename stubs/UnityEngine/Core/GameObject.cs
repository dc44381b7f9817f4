// Stand-in of UnityEngine.GameObject: a named, layered, tagged object of a scene carrying a Transform and components; AddComponent wakes them, SetActive enables and disables them, Instantiate clones whole hierarchies.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        /// <summary>
        /// Every scene object not yet destroyed, in creation order (EngineLoop drops destroyed ones
        /// at the end of each frame).
        /// </summary>
        internal static readonly List<GameObject> All = new List<GameObject>();

        /// <summary>
        /// The GameObject a component under construction belongs to, so that a component's own
        /// constructor can already reach its gameObject.
        /// </summary>
        [ThreadStatic] static GameObject constructing;

        internal readonly List<Component> components = new List<Component>();
        /// <summary>
        /// A loaded prefab: outside every scene, never awake, found by no search.
        /// </summary>
        internal readonly bool isAsset;
        internal int sceneHandle;
        bool active = true;
        readonly Transform transformValue;

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var type in components) AddComponent(type);
        }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            transformValue = (Transform)Construct(typeof(Transform));
            components.Add(transformValue);
            if (asset) return;
            sceneHandle = SceneManager.ActiveHandle;
            All.Add(this);
        }

        public Transform transform => transformValue;

        /// <summary>
        /// Any int is kept here, whereas Unity only takes layers 0 to 31.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag in this stub, whereas Unity throws when the tag is not
        /// defined in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => active;

        /// <summary>
        /// Active itself and under active parents, and part of a scene.
        /// </summary>
        public bool activeInHierarchy => !isAsset && !destroyed && ActiveChain;

        /// <summary>
        /// This object and every parent are active (prefab assets included).
        /// </summary>
        internal bool ActiveChain
        {
            get
            {
                for (var t = transformValue; (object)t != null; t = t.parentTransform)
                    if (!t.gameObject.active) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (activeInHierarchy != was) EngineLoop.ActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType)
                || componentType.IsAbstract || componentType == typeof(Transform))
            {
                Debug.LogError("AddComponent: '" + componentType + "' can't be added to '" + name + "'.");
                return null;
            }
            foreach (RequireComponent need in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var required in new[] { need.m_Type0, need.m_Type1, need.m_Type2 })
                    if (required != null && !Has(required)) AddComponent(required);
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), false) && Has(componentType))
            {
                Debug.LogError("Can't add component '" + componentType.Name + "' to " + name
                    + " because such a component is already added to the game object!");
                return null;
            }
            var component = Construct(componentType);
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.Register(behaviour);
                if (activeInHierarchy) behaviour.Activate();
            }
            else EngineAwake(component);
            return component;
        }

        /// <summary>
        /// An engine component (a stand-in, not a script) may declare a parameterless Awake to
        /// finish setting itself up once it is attached, as a native component does (a
        /// ParticleSystem adds its renderer).
        /// </summary>
        static void EngineAwake(Component component)
        {
            var type = component.GetType();
            if (type.Assembly != typeof(GameObject).Assembly) return;
            var awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            awake?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        bool Has(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return true;
            return false;
        }

        Component Construct(Type type)
        {
            var previous = constructing;
            constructing = this;
            try { return (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally { constructing = previous; }
        }

        internal static GameObject Constructing => constructing;

        /// <summary>
        /// The list is searched even after this object is destroyed, whereas Unity throws
        /// MissingReferenceException for a call on a destroyed GameObject.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T found) return found;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            if (includeInactive || ActiveChain) Collect(transformValue, found, includeInactive, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            if (includeInactive || ActiveChain) Collect(transformValue, found, includeInactive, false);
            return found.ToArray();
        }

        /// <summary>
        /// Depth first, this object before its children, skipping inactive objects unless asked.
        /// </summary>
        static bool Collect<T>(Transform node, List<T> found, bool includeInactive, bool firstOnly)
        {
            foreach (var c in node.gameObject.components)
                if (c is T match)
                {
                    found.Add(match);
                    if (firstOnly) return true;
                }
            foreach (var child in node.children.ToArray())
                if ((includeInactive || child.gameObject.active) && Collect(child, found, includeInactive, firstOnly))
                    return true;
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transformValue; (object)t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.gameObject.ActiveChain) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// The first active object of that name; a name with '/' is a path from a root object.
        /// </summary>
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            string[] path = name.TrimStart('/').Split('/');
            foreach (var go in All.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy || go.name != path[0]) continue;
                if (name.IndexOf('/') < 0) return go;
                if ((object)go.transformValue.parentTransform != null) continue;
                var found = go.transformValue.Find(string.Join("/", path, 1, path.Length - 1));
                if ((object)found != null && found.gameObject.activeInHierarchy) return found.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Instantiate of a GameObject: copies the hierarchy and its components, points references
        /// into the original hierarchy at their copies, places the copy, then wakes it.
        /// </summary>
        internal static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldPositionStays,
            out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CopyStructure(original, map);
            foreach (var pair in map)
                if (pair.Key is Component source) Serialization.CopyFields(source, (Component)pair.Value, map);
            copy.name = original.name + "(Clone)";
            var from = original.transformValue;
            var to = copy.transformValue;
            if ((object)parent != null)
            {
                to.Attach(parent);
                copy.sceneHandle = parent.root.gameObject.sceneHandle;
            }
            if (worldPositionStays && !original.isAsset)
            {
                to.SetPositionAndRotation(from.position, from.rotation);
                to.localScale = Transform.Divide(from.lossyScale, (object)parent != null ? parent.lossyScale : Transform.One);
            }
            else if (worldPositionStays && (object)parent != null)
            {
                // An asset's pose is its world pose.
                to.SetPositionAndRotation(from.localPosition, from.localRotation);
                to.localScale = Transform.Divide(from.localScale, parent.lossyScale);
            }
            foreach (var made in map.Values)
                if (made is MonoBehaviour behaviour) EngineLoop.Register(behaviour);
            if (copy.activeInHierarchy) EngineLoop.ActivationChanged(copy, true);
            return copy;
        }

        static GameObject CopyStructure(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            copy.active = source.active;
            map[source] = copy;
            map[source.transformValue] = copy.transformValue;
            copy.transformValue.CopyLocalPose(source.transformValue);
            foreach (var component in source.components)
            {
                if (component is Transform) continue;
                var made = copy.Construct(component.GetType());
                copy.components.Add(made);
                map[component] = made;
            }
            foreach (var child in source.transformValue.children)
                CopyStructure(child.gameObject, map).transformValue.Attach(copy.transformValue);
            return copy;
        }
    }
}
