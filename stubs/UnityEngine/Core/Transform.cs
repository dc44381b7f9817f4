// Stand-in of UnityEngine.Transform: the parent/child hierarchy and the local and world pose, computed on every read from the local values up the parent chain.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPositionValue;
        Quaternion localRotationValue = Identity;
        Vector3 localScaleValue = One;

        internal static readonly Vector3 One = V(1, 1, 1);
        static readonly Quaternion Identity = new Quaternion { w = 1 };

        protected Transform() { }

        public Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set => localRotationValue = Normalize(value);
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set => localScaleValue = value;
        }

        public Vector3 position
        {
            get => (object)parentTransform == null ? localPositionValue : parentTransform.TransformPoint(localPositionValue);
            set => localPositionValue = (object)parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => (object)parentTransform == null ? localRotationValue : Multiply(parentTransform.rotation, localRotationValue);
            set => localRotation = (object)parentTransform == null ? value : Multiply(Conjugate(parentTransform.rotation), Normalize(value));
        }

        /// <summary>
        /// The world scale as the product of the local scales up the chain (exact unless a
        /// rotated parent is scaled unevenly).
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                var scale = localScaleValue;
                for (var t = parentTransform; (object)t != null; t = t.parentTransform) scale = Scale(t.localScaleValue, scale);
                return scale;
            }
        }

        public Vector3 forward
        {
            get => Rotate(rotation, V(0, 0, 1));
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => Rotate(rotation, V(1, 0, 0));
            set => rotation = Quaternion.FromToRotation(V(1, 0, 0), value);
        }

        public Vector3 up
        {
            get => Rotate(rotation, V(0, 1, 0));
            set => rotation = Quaternion.FromToRotation(V(0, 1, 0), value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return (object)parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position)
        {
            for (var t = this; (object)t != null; t = t.parentTransform)
                position = Add(Rotate(t.localRotationValue, Scale(t.localScaleValue, position)), t.localPositionValue);
            return position;
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(V(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            foreach (var t in ChainFromRoot())
                position = Divide(Rotate(Conjugate(t.localRotationValue), Subtract(position, t.localPositionValue)), t.localScaleValue);
            return position;
        }

        public Vector3 TransformDirection(Vector3 direction) => Rotate(rotation, direction);

        public Vector3 InverseTransformDirection(Vector3 direction) => Rotate(Conjugate(rotation), direction);

        public Vector3 TransformVector(Vector3 vector)
        {
            for (var t = this; (object)t != null; t = t.parentTransform)
                vector = Rotate(t.localRotationValue, Scale(t.localScaleValue, vector));
            return vector;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            foreach (var t in ChainFromRoot())
                vector = Divide(Rotate(Conjugate(t.localRotationValue), vector), t.localScaleValue);
            return vector;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>
        /// Turns about an axis given in this transform's own space.
        /// </summary>
        public void Rotate(Vector3 axis, float angle)
        {
            rotation = Multiply(AngleAxis(angle, TransformDirection(axis)), rotation);
        }

        public void LookAt(Vector3 worldPosition)
        {
            var direction = Subtract(worldPosition, position);
            if (direction.x == 0 && direction.y == 0 && direction.z == 0) return;
            rotation = Quaternion.LookRotation(direction, V(0, 1, 0));
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent == parentTransform) return;
            for (var t = parent; (object)t != null; t = t.parentTransform)
                if (t == this)
                {
                    Debug.LogError("Cannot make '" + name + "' a child of itself or of one of its children.");
                    return;
                }
            bool wasActive = gameObject.activeInHierarchy;
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            int scene = root.gameObject.sceneHandle;
            Detach();
            if ((object)parent != null) Attach(parent);
            // A root object keeps the scene it was in (DontDestroyOnLoad included).
            else gameObject.sceneHandle = scene;
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScaleValue = Divide(worldScale, (object)parent != null ? parent.lossyScale : One);
            }
            if (gameObject.activeInHierarchy != wasActive) EngineLoop.ActivationChanged(gameObject, !wasActive);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while ((object)t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }

        public int childCount => children.Count;

        /// <summary>
        /// An index outside 0 to childCount minus 1 throws the list's ArgumentOutOfRangeException
        /// here, where Unity throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// A child by name, or by a path of names such as "Arm/Hand"; null when there is none.
        /// </summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            var t = this;
            foreach (var step in n.Split('/'))
            {
                if (step.Length == 0) continue;
                Transform next = null;
                foreach (var child in t.children)
                    if (child.name == step) { next = child; break; }
                if ((object)next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++) yield return children[i];
        }

        internal void Attach(Transform parent)
        {
            parentTransform = parent;
            parent.children.Add(this);
        }

        internal void Detach()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        internal void CopyLocalPose(Transform source)
        {
            localPositionValue = source.localPositionValue;
            localRotationValue = source.localRotationValue;
            localScaleValue = source.localScaleValue;
        }

        List<Transform> ChainFromRoot()
        {
            var chain = new List<Transform>();
            for (var t = this; (object)t != null; t = t.parentTransform) chain.Add(t);
            chain.Reverse();
            return chain;
        }

        // The vector and quaternion arithmetic the pose needs, on the fields alone.

        static Vector3 V(float x, float y, float z) => new Vector3 { x = x, y = y, z = z };
        static Vector3 Add(Vector3 a, Vector3 b) => V(a.x + b.x, a.y + b.y, a.z + b.z);
        static Vector3 Subtract(Vector3 a, Vector3 b) => V(a.x - b.x, a.y - b.y, a.z - b.z);
        static Vector3 Scale(Vector3 a, Vector3 b) => V(a.x * b.x, a.y * b.y, a.z * b.z);

        /// <summary>
        /// Component-wise division; a zero scale maps to zero, as the inverse of a singular matrix
        /// does in Unity.
        /// </summary>
        internal static Vector3 Divide(Vector3 a, Vector3 b)
            => V(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        static Quaternion Q(float x, float y, float z, float w) => new Quaternion { x = x, y = y, z = z, w = w };

        static Quaternion Multiply(Quaternion l, Quaternion r) => Q(
            l.w * r.x + l.x * r.w + l.y * r.z - l.z * r.y,
            l.w * r.y + l.y * r.w + l.z * r.x - l.x * r.z,
            l.w * r.z + l.z * r.w + l.x * r.y - l.y * r.x,
            l.w * r.w - l.x * r.x - l.y * r.y - l.z * r.z);

        static Quaternion Conjugate(Quaternion q) => Q(-q.x, -q.y, -q.z, q.w);

        static Quaternion Normalize(Quaternion q)
        {
            float length = (float)System.Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return length < 1e-6f ? Identity : Q(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            float length = (float)System.Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            if (length < 1e-6f) return Identity;
            double half = degrees * System.Math.PI / 360;
            float s = (float)System.Math.Sin(half) / length;
            return Q(axis.x * s, axis.y * s, axis.z * s, (float)System.Math.Cos(half));
        }

        static Vector3 Rotate(Quaternion q, Vector3 p)
        {
            float x = q.x * 2, y = q.y * 2, z = q.z * 2;
            float xx = q.x * x, yy = q.y * y, zz = q.z * z, xy = q.x * y, xz = q.x * z, yz = q.y * z;
            float wx = q.w * x, wy = q.w * y, wz = q.w * z;
            return V((1 - (yy + zz)) * p.x + (xy - wz) * p.y + (xz + wy) * p.z,
                (xy + wz) * p.x + (1 - (xx + zz)) * p.y + (yz - wx) * p.z,
                (xz - wy) * p.x + (yz + wx) * p.y + (1 - (xx + yy)) * p.z);
        }
    }
}
