// Stand-in for the Unity engine: Camera. It renders nothing, but its projection maths is Unity's:
// left-handed, looking down its local +z, screen origin at the bottom-left, and the z of a screen
// or viewport point is the distance along the view axis.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        // Every camera made (AddComponent and Instantiate construct them); destroyed ones are dropped on use.
        static readonly List<Camera> s_All = new List<Camera>();
        float? _aspect;

        Camera() { s_All.Add(this); }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Width over height of the target (screen or texture) unless set.</summary>
        public float aspect
        {
            get => _aspect ?? pixelWidth / (float)Mathf.Max(1, pixelHeight);
            set => _aspect = value;
        }

        public void Render() { }

        /// <summary>The enabled cameras on active objects, by depth.</summary>
        static List<Camera> Enabled()
        {
            s_All.RemoveAll(c => c == null);
            return s_All.Where(c => c.gameObject != null && c.isActiveAndEnabled).OrderBy(c => c.depth).ToList();
        }

        /// <summary>The first enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                var cams = Enabled();
                foreach (var c in cams)
                    if (c.gameObject.tag == "MainCamera") return c;
                return cams.Count > 0 ? cams[0] : null;
            }
        }

        public static int allCamerasCount => Enabled().Count;

        public static int GetAllCameras(Camera[] cameras)
        {
            var cams = Enabled();
            int n = Mathf.Min(cams.Count, cameras.Length);
            for (int i = 0; i < n; i++) cameras[i] = cams[i];
            return n;
        }

        float TanHalfFov => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = v.z * TanHalfFov;
            float w = h * aspect;
            return new Vector3(0.5f + 0.5f * v.x / w, 0.5f + 0.5f * v.y / h, v.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 vp = WorldToViewportPoint(position);
            return new Vector3(vp.x * pixelWidth, vp.y * pixelHeight, vp.z);
        }

        /// <summary>The world point at viewport (x, y) and distance z along the view axis.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float h = TanHalfFov * position.z;
            var local = new Vector3((position.x * 2f - 1f) * h * aspect, (position.y * 2f - 1f) * h, position.z);
            return transform.position + transform.rotation * local;
        }

        /// <summary>A ray from the near plane through the screen point, as a click there would cast.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var vp = new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, nearClipPlane);
            Vector3 origin = ViewportToWorldPoint(vp);
            return new Ray(origin, origin - transform.position);
        }
    }
}
