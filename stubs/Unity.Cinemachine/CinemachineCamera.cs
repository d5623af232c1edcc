// Plain stand-in for the Cinemachine package's CinemachineCamera (not the real Cinemachine).
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineCamera : MonoBehaviour
    {
        public Transform Follow;
        public Transform LookAt;
        public PrioritySettings Priority;
        [SerializeField] private LensSettings lens = new LensSettings { FieldOfView = 40f };

        public LensSettings Lens { get => lens; set => lens = value; }

        private void OnEnable() => CinemachineCore.Register(this);
        private void OnDisable() => CinemachineCore.Unregister(this);
    }
}
