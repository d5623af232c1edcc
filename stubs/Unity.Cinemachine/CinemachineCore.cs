// Plain stand-in for the Cinemachine package's CinemachineCore (not the real Cinemachine).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Unity.Cinemachine
{
    public static class CinemachineCore
    {
        public static UnityEvent<CinemachineBrain> CameraUpdatedEvent = new UnityEvent<CinemachineBrain>();

        // Enabled cameras in the order they were enabled (latest last).
        internal static readonly List<CinemachineCamera> ActiveCameras = new List<CinemachineCamera>();

        static CinemachineCore()
        {
            Host.Resetting += Clear;
        }

        static void Clear()
        {
            CameraUpdatedEvent = new UnityEvent<CinemachineBrain>();
            ActiveCameras.Clear();
        }

        internal static void Register(CinemachineCamera cam)
        {
            ActiveCameras.Remove(cam);
            ActiveCameras.Add(cam);
        }

        internal static void Unregister(CinemachineCamera cam) => ActiveCameras.Remove(cam);
    }
}
