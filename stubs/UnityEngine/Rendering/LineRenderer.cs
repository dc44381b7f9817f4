// Stand-in of UnityEngine.LineRenderer: points, widths, colours and settings kept; bounds from the points.
namespace UnityEngine
{
    public sealed partial class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;
        /// <summary>
        /// Here this is null until set and has no link to startWidth and endWidth, whereas in Unity
        /// the widths and this curve are one setting.
        /// </summary>
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = new Color(1, 1, 1, 1);
        public Color endColor { get; set; } = new Color(1, 1, 1, 1);
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }

        // Points are replaced, never changed in place, so a copied line keeps its own.
        public int positionCount
        {
            get => points.Length;
            set { var next = new Vector3[System.Math.Max(0, value)]; System.Array.Copy(points, next, System.Math.Min(points.Length, next.Length)); points = next; }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            var next = (Vector3[])points.Clone();
            next[index] = position;
            points = next;
        }

        public void SetPositions(Vector3[] positions)
        {
            var next = (Vector3[])points.Clone();
            System.Array.Copy(positions, next, System.Math.Min(positions.Length, next.Length));
            points = next;
        }

        /// <summary>
        /// These bounds cover the points alone, whereas Unity's also widen by the line's width.
        /// </summary>
        internal override Bounds SourceBounds
        {
            get
            {
                if (points.Length == 0) return new Bounds();
                Vector3 min = points[0], max = points[0];
                foreach (var p in points)
                {
                    min = new Vector3(System.Math.Min(min.x, p.x), System.Math.Min(min.y, p.y), System.Math.Min(min.z, p.z));
                    max = new Vector3(System.Math.Max(max.x, p.x), System.Math.Max(max.y, p.y), System.Math.Max(max.z, p.z));
                }
                return new Bounds(new Vector3((min.x + max.x) / 2, (min.y + max.y) / 2, (min.z + max.z) / 2), new Vector3(max.x - min.x, max.y - min.y, max.z - min.z));
            }
        }
        internal override Matrix4x4 BoundsSpace => useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
    }
}
