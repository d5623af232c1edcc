// Plain stand-in for the Cinemachine package's CinemachineFollow (not the real Cinemachine).
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineFollow : MonoBehaviour
    {
        public Vector3 FollowOffset = new Vector3(0f, 0f, -10f);
    }
}
