// Stand-in for the Unity engine: Camera, with orthographic projection maths and nothing drawn.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private static readonly System.Collections.Generic.List<Camera> all = new System.Collections.Generic.List<Camera>();

        internal override void OnAttached() => all.Add(this);

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                all.RemoveAll(c => c.m_Destroyed);
                foreach (var cam in all)
                {
                    if (cam.enabled && cam.gameObject.tag == "MainCamera" && cam.gameObject.activeInHierarchy) return cam;
                }
                return null;
            }
        }

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool allowHDR { get; set; } = true;
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        // The view is orthographic (the game sets it so), orthographicSize * 2 world units high.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            // The orthographic property is not consulted: this mapping is applied even when it is
            // false, unlike Unity, which uses a perspective projection then.
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = orthographicSize * 2f, w = h * aspect;
            return new Vector3(local.x / w + 0.5f, local.y / h + 0.5f, local.z);
        }

        private Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float h = orthographicSize * 2f, w = h * aspect;
            var local = new Vector3((position.x - 0.5f) * w, (position.y - 0.5f) * h, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) =>
            ViewportToWorldPoint(new Vector3(position.x / Mathf.Max(1, Screen.width), position.y / Mathf.Max(1, Screen.height), position.z));
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }
}
