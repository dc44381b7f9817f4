// Stand-in of UnityEngine.Renderer: material slots (with per-renderer instances), property blocks, bounds and draw settings; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        // Arrays and the block table are replaced, never changed in place, so a copied
        // component never shares later changes with its original.
        private Material[] slots = new Material[0];
        private bool[] instanced = new bool[0];
        private Dictionary<int, PropertySheet> blocks = new Dictionary<int, PropertySheet>();
        private Bounds? worldBounds, ownBounds;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public uint renderingLayerMask { get; set; } = 1;

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set => Assign(0, value, false);
        }

        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set { slots = value == null ? new Material[0] : (Material[])value.Clone(); instanced = new bool[slots.Length]; }
        }

        // The first read makes this renderer's own copy of the shared material, once, as Unity does.
        public Material material
        {
            get => slots.Length > 0 ? Instance(0) : null;
            set => Assign(0, value, true);
        }

        public Material[] materials
        {
            get
            {
                var result = new Material[slots.Length];
                for (int i = 0; i < slots.Length; i++) result[i] = Instance(i);
                return result;
            }
            set
            {
                slots = value == null ? new Material[0] : (Material[])value.Clone();
                instanced = new bool[slots.Length];
                for (int i = 0; i < slots.Length; i++) instanced[i] = true;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetBlock(-1, properties); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { SetBlock(materialIndex, properties); }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.sheet = blocks.TryGetValue(-1, out var sheet) ? new PropertySheet(sheet) : new PropertySheet();
        }

        public bool HasPropertyBlock() => blocks.Count > 0;

        // World bounds: the local bounds carried through the transform, unless set outright.
        public Bounds bounds
        {
            get => worldBounds ?? Enclose(localBounds, BoundsSpace);
            set => worldBounds = value;
        }

        public Bounds localBounds
        {
            get => ownBounds ?? SourceBounds;
            set => ownBounds = value;
        }

        // The bounds of what the renderer draws, in the space of BoundsSpace.
        internal virtual Bounds SourceBounds => new Bounds();
        internal virtual Matrix4x4 BoundsSpace => transform.localToWorldMatrix;

        internal static Bounds Enclose(Bounds local, Matrix4x4 matrix)
        {
            Vector3 e = local.extents;
            Vector3 x = matrix.MultiplyVector(new Vector3(e.x, 0, 0)), y = matrix.MultiplyVector(new Vector3(0, e.y, 0)), z = matrix.MultiplyVector(new Vector3(0, 0, e.z));
            var extents = new Vector3(System.Math.Abs(x.x) + System.Math.Abs(y.x) + System.Math.Abs(z.x),
                System.Math.Abs(x.y) + System.Math.Abs(y.y) + System.Math.Abs(z.y),
                System.Math.Abs(x.z) + System.Math.Abs(y.z) + System.Math.Abs(z.z));
            return new Bounds(matrix.MultiplyPoint3x4(local.center), new Vector3(extents.x * 2, extents.y * 2, extents.z * 2));
        }

        private Material Instance(int index)
        {
            var shared = slots[index];
            if (shared == null || instanced[index]) return shared;
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            Assign(index, copy, true);
            return copy;
        }

        private void Assign(int index, Material value, bool own)
        {
            var nextSlots = slots.Length > index ? (Material[])slots.Clone() : new Material[index + 1];
            var nextInstanced = new bool[nextSlots.Length];
            System.Array.Copy(slots, nextSlots, System.Math.Min(slots.Length, nextSlots.Length));
            System.Array.Copy(instanced, nextInstanced, System.Math.Min(instanced.Length, nextInstanced.Length));
            nextSlots[index] = value; nextInstanced[index] = own;
            slots = nextSlots; instanced = nextInstanced;
        }

        private void SetBlock(int index, MaterialPropertyBlock properties)
        {
            var next = new Dictionary<int, PropertySheet>(blocks);
            if (properties == null) next.Remove(index); else next[index] = new PropertySheet(properties.sheet);
            blocks = next;
        }
    }
}
