// Stand-in of UnityEngine.Object: instance ids, names, the null-equality of destroyed objects, Destroy, DontDestroyOnLoad, Instantiate and the Find functions.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public partial class Object
    {
        static int lastInstanceId;
        // As in Unity, objects made at run time get negative ids.
        int instanceId = Interlocked.Decrement(ref lastInstanceId);
        string objectName = "";
        internal bool destroyed;   // Destroy took effect: the object compares equal to null
        internal bool destroying;  // Destroy was called; it takes effect at the end of the frame

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) { objectName = value ?? ""; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, other as Object);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool CompareBaseObjects(Object left, Object right)
        {
            bool leftNull = (object)left == null, rightNull = (object)right == null;
            if (leftNull && rightNull) return true;
            if (rightNull) return left.destroyed;
            if (leftNull) return right.destroyed;
            return ReferenceEquals(left, right);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => (object)exists != null && !exists.destroyed;

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.destroyed) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if ((object)go == null || go.isAsset) return;
            if ((object)go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.sceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var found in Live<T>()) return found;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>(Live<T>());
            // Later objects have lower (more negative) ids.
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.instanceId.CompareTo(b.instanceId));
            return list.ToArray();
        }

        /// <summary>
        /// Loaded objects of type T on active GameObjects of the scenes, in creation order.
        /// </summary>
        static IEnumerable<T> Live<T>() where T : Object
        {
            bool wantsObjects = typeof(T).IsAssignableFrom(typeof(GameObject));
            var all = GameObject.All;
            for (int i = 0; i < all.Count; i++)
            {
                var go = all[i];
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (wantsObjects && go is T self) yield return self;
                for (int j = 0; j < go.components.Count; j++)
                    if (!go.components[j].destroyed && go.components[j] is T match) yield return match;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays);

        static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if ((object)original == null || original.destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go)
                return GameObject.CloneHierarchy(go, parent, worldPositionStays, out _);
            if (original is Component component)
            {
                GameObject.CloneHierarchy(component.gameObject, parent, worldPositionStays, out var map);
                return map[component];
            }
            // An asset (a ScriptableObject, a material, a mesh...) is copied member by member.
            var copy = (Object)original.MemberwiseClone();
            copy.ResetIdentity();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// Gives a memberwise copy its own identity: a new id and not destroyed.
        /// </summary>
        void ResetIdentity()
        {
            instanceId = Interlocked.Decrement(ref lastInstanceId);
            destroyed = destroying = false;
        }
    }
}
