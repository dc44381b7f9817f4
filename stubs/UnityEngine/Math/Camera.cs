// Stand-in of UnityEngine.Camera: view settings kept as values, and Unity's projection between world, viewport and screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Camera : Behaviour
    {
        // Every camera made, in order, for Camera.main; destroyed ones are dropped as they are met.
        static readonly List<Camera> cameras = new List<Camera>();

        float? fixedAspect;

        public Camera() { cameras.Add(this); }

        // The first enabled camera on an active object tagged "MainCamera", or null.
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => !c);
                foreach (var c in cameras)
                    if (c.enabled && c.gameObject && c.gameObject.activeInHierarchy && c.tag == "MainCamera") return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        // The target texture's size when there is one, else the screen's.
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;

        // Width over height of the target, until a value is set; a set value stays.
        public float aspect
        {
            get { return fixedAspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); }
            set { fixedAspect = value; }
        }

        // Nothing is drawn headless.
        public void Render() { }

        // World to camera space, OpenGL style: the camera looks down its -z; scale is ignored.
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Matrix4x4 cameraToWorldMatrix =>
            Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one) * Matrix4x4.Scale(new Vector3(1f, 1f, -1f));

        public Matrix4x4 projectionMatrix => orthographic
            ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
            : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        // x, y in [0, 1] across the view; z is the depth in world units in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            if (clip.w == 0f) return new Vector3(0.5f, 0.5f, -view.z);
            return new Vector3((clip.x / clip.w + 1f) * 0.5f, (clip.y / clip.w + 1f) * 0.5f, -view.z);
        }

        // Pixels from the bottom left of the target; z is the depth in world units.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        // The world point at viewport (x, y), z world units in front of the camera.
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            // Half the view's height at that depth, as projectionMatrix maps it.
            float half = orthographic ? orthographicSize : position.z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            var view = new Vector3((position.x * 2f - 1f) * half * aspect, (position.y * 2f - 1f) * half, -position.z);
            return cameraToWorldMatrix.MultiplyPoint3x4(view);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        }

        // A ray from the near plane through the screen point (pixels; z is ignored).
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 far = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane + 1f));
            return new Ray(near, far - near);
        }
    }
}
