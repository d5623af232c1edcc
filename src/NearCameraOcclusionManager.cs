using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Infinite Fugue - near-camera obstruction handling
/// High performance single manager evaluates all NearCameraOccluders.
///
/// HOW TO USE:
/// 1. Add one empty GameObject to each level scene and attach this script.
/// 2. Add NearCameraOccluder to objects you want to fade/disable up close.
/// 3. The manager drives all occluders from a single update loop - no per-object Update traffic.
/// </summary>


[DisallowMultipleComponent]
public class NearCameraOcclusionManager : MonoBehaviour
{
    [Tooltip("Seconds between updates. Occlusion is view-related, not per-frame critical; 0.05-0.15 is plenty and cheap.")]
    [Range(0.02f, 0.5f)]
    public float updateInterval = 0.08f;

    [Tooltip("How fast the shader fade eases toward its target, in fade-units per second. Higher = snappier.")]
    [Range(1f, 20f)]
    public float fadeSpeed = 8f;

    [Tooltip("Rendering camera used for distance tests. Leave empty to use Camera.main. This is usually your MainCamera, NOT the Cinemachine PlayerFollowCamera.")]
    public Camera renderCamera;

    public static void Register(NearCameraOccluder o)
    {
        // Duplicates are ignored, so enabling twice never evaluates an occluder twice per update.
        if (o == null || s_Occluders.Contains(o)) return;
        s_Occluders.Add(o);

        // If the manager is already running, hand this occluder to it so it stops doing its own
        // per-frame LateUpdate work - a single shared loop drives everything; without one it runs its own.
        o.SetManagerDriven(s_Instance != null);
    }

    public static void Unregister(NearCameraOccluder o)
    {
        if (o == null) return;
        s_Occluders.Remove(o);
    }

    /// <summary>
    /// Static so occluders can register before any manager exists. Whichever manager is enabled
    /// then adopts them.
    /// </summary>
    static readonly List<NearCameraOccluder> s_Occluders = new List<NearCameraOccluder>();
    static NearCameraOcclusionManager s_Instance;

    Camera _resolvedCamera;
    float _timer;

    void OnEnable()
    {
        // The most recently enabled manager becomes the active instance.
        s_Instance = this;
        _resolvedCamera = null;

        // Promote already-registered occluders (e.g. manager enabled after occluders in OnEnable/Awake order)
        // to manager-driven so they do not double-run their own LateUpdate pass.
        for (int i = 0; i < s_Occluders.Count; i++)
        {
            if (s_Occluders[i] != null) s_Occluders[i].SetManagerDriven(true);
        }
    }

    void OnDisable()
    {
        // Only the current instance clears itself and hands the occluders back, so disabling an
        // older manager neither orphans a newer one nor takes its occluders from it.
        if (s_Instance != this) return;
        s_Instance = null;

        // Hand occluders back to their own LateUpdate pass if the manager leaves the scene,
        // so a missing manager doesn't silently kill the fade.
        for (int i = 0; i < s_Occluders.Count; i++)
        {
            if (s_Occluders[i] != null) s_Occluders[i].SetManagerDriven(false);
        }
    }

    void Update()
    {
        _timer += Time.deltaTime;
        // Time accumulates across frames until a full interval has passed.
        if (_timer < updateInterval) return;

        // Step scales by the real elapsed time between evaluations so fade speed is frame-rate independent
        float step = fadeSpeed * _timer;
        // Resetting to zero drops any time past the interval instead of carrying it over.
        _timer = 0f;

        Camera cam = ResolveCamera();
        if (cam == null) return;

        Vector3 camPos = cam.transform.position;
        // Iterating backwards so removing destroyed occluders does not skip entries.
        for (int i = s_Occluders.Count - 1; i >= 0; i--)
        {
            var o = s_Occluders[i];
            if (o == null) { s_Occluders.RemoveAt(i); continue; } // handles destroyed objects
            // Inactive occluders stay in the list and are only skipped.
            if (!o.isActiveAndEnabled) continue;
            o.Evaluate(camPos, step);
        }
    }

    Camera ResolveCamera()
    {
        // Order of preference: the assigned camera, then a still-active cached camera, then the
        // shared resolution logic.
        if (renderCamera != null) return renderCamera;
        if (_resolvedCamera != null && _resolvedCamera.isActiveAndEnabled) return _resolvedCamera;
        _resolvedCamera = NearCameraOccluder.ResolveRenderingCamera();
        return _resolvedCamera;
    }
}
