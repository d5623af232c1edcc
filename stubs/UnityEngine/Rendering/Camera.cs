// Plain stand-in for Unity's Camera (not the real Unity engine): field of view, aspect, target texture, Camera.main and perspective projections as real math; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        // Cameras whose OnEnable has run and OnDisable has not, in the order they were enabled.
        static readonly List<Camera> s_enabled = new List<Camera>();
        static Camera() { Host.Resetting += () => s_enabled.Clear(); }

        float _fieldOfView = 60f;
        RenderTexture _targetTexture;

        private void OnEnable() { if (!s_enabled.Contains(this)) s_enabled.Add(this); }
        private void OnDisable() => s_enabled.Remove(this);

        public static Camera main
        {
            get
            {
                foreach (var c in s_enabled)
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera[] allCameras => s_enabled.FindAll(c => c.isActiveAndEnabled).ToArray();

        public float fieldOfView { get => _fieldOfView; set => _fieldOfView = value; }
        public RenderTexture targetTexture { get => _targetTexture; set => _targetTexture = value; }
        public float aspect => (float)PixelWidth / PixelHeight;

        int PixelWidth => _targetTexture != null ? _targetTexture.width : Screen.width;
        int PixelHeight => _targetTexture != null ? _targetTexture.height : Screen.height;
        float TanHalfFov => Mathf.Tan(_fieldOfView * 0.5f * Mathf.Deg2Rad);

        // Viewport: (0,0) bottom-left to (1,1) top-right; z is the distance along the camera's forward axis.
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float h = TanHalfFov * position.z, w = h * aspect;
            var local = new Vector3((position.x * 2f - 1f) * w, (position.y * 2f - 1f) * h, position.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = TanHalfFov * local.z, w = h * aspect;
            return new Vector3(local.x / w * 0.5f + 0.5f, local.y / h * 0.5f + 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * PixelWidth, v.y * PixelHeight, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
            => ViewportToWorldPoint(new Vector3(position.x / PixelWidth, position.y / PixelHeight, position.z));
    }
}
