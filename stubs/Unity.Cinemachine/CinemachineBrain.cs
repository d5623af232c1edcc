// Plain stand-in for the Cinemachine package's CinemachineBrain (not the real Cinemachine).
using UnityEngine;

namespace Unity.Cinemachine
{
    // Runs after default-order scripts, so targets moved in their LateUpdate are followed in the same frame.
    [DefaultExecutionOrder(100)]
    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);

        public Camera OutputCamera => GetComponent<Camera>();

        /// <summary>
        /// Each frame cuts straight to the chosen camera and never applies DefaultBlend, whereas
        /// Cinemachine's brain blends from the previous camera using that blend.
        /// </summary>
        private void LateUpdate()
        {
            CinemachineCamera live = null;
            foreach (var cam in CinemachineCore.ActiveCameras)
            {
                if (cam == null || !cam.isActiveAndEnabled) continue;
                if (live == null || cam.Priority.Value >= live.Priority.Value) live = cam;
            }
            if (live == null) return;

            Transform vcam = live.transform;
            Vector3 position = vcam.position;
            CinemachineFollow follow = live.GetComponent<CinemachineFollow>();
            if (live.Follow != null && follow != null && follow.enabled)
                position = live.Follow.position + Quaternion.Euler(0f, live.Follow.eulerAngles.y, 0f) * follow.FollowOffset;

            Quaternion rotation = vcam.rotation;
            if (live.LookAt != null)
            {
                Vector3 dir = live.LookAt.position - position;
                if (dir.sqrMagnitude > 1e-8f) rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
            LensSettings lens = live.Lens;
            rotation = rotation * Quaternion.AngleAxis(lens.Dutch, Vector3.forward);

            transform.SetPositionAndRotation(position, rotation);
            Camera output = OutputCamera;
            if (output != null) output.fieldOfView = lens.FieldOfView;

            CinemachineCore.CameraUpdatedEvent.Invoke(this);
        }
    }
}
