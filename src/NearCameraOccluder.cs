/*
 * Fades or hides renderers as the camera comes near, in one of two modes chosen by whether a
 * Camera sits on the same object. In object mode it caches its own child renderers and particle
 * systems, measures the camera distance to the nearest of their bounds, and eases one shared alpha
 * written to _NearCameraFadeAlpha through a property block. In camera mode it scans the scene and
 * gives each renderer its own alpha from its own bounds, with no easing. Evaluate is called by
 * NearCameraOcclusionManager or, when no manager drives it, by its own LateUpdate. Renderers it
 * switches off are tracked so that only those are switched back on, and OnDisable restores full
 * visibility.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Infinite Fugue - near-camera obstruction handling.
/// Put this on an object to fade/hide it when the camera comes close (object mode),
/// or on a camera to fade every fade-capable renderer in the scene near it (camera mode).
/// </summary>

[DisallowMultipleComponent]
public class NearCameraOccluder : MonoBehaviour
{
    /// <summary>
    /// Alpha is (distance - hideDistance) / (fadeStartDistance - hideDistance), clamped to 0..1;
    /// with the defaults 0.8 and 3.0, a camera 1.9 m from the bounds gives (1.9 - 0.8) / 2.2 = 0.5.
    /// </summary>
    [Header("Distances (metres from camera to bounds)")]
    [Tooltip("At/above this distance objects are fully visible. Below it, they begin to fade.")]
    public float fadeStartDistance = 3.0f;
    [Tooltip("At/below this distance objects are fully hidden. Must be smaller than Fade Start Distance.")]
    public float hideDistance = 0.8f;
    /// <summary>
    /// Both hard-hide passes read this: a renderer hidden at 0.8 m or closer is shown again only at
    /// 0.8 + 0.35 = 1.15 m or farther, and between the two it keeps its current state.
    /// </summary>
    [Tooltip("OBJECT MODE only: extra distance the camera must move back out before a hard-disabled renderer/particle is re-enabled. Prevents flicker.")]
    public float hysteresis = 0.35f;

    [Header("What to affect (OBJECT MODE only)")]
    [Tooltip("Fade/hide mesh & skinned renderers on this object and its children.")]
    public bool affectRenderers = true;
    [Tooltip("Use the shader's _NearCameraFadeAlpha dither fade when the material supports it (smooth dissolve, no popping).")]
    public bool useShaderFadeIfSupported = true;
    [Tooltip("Also hide particle systems on this object and its children when close.")]
    public bool affectParticleSystems = false;
    [Tooltip("EMERGENCY FALLBACK, OFF by default. For materials with NO fade support, hard-disable the Renderer once inside Hide Distance (Play mode only, with hysteresis). Prefer converting the material with Tools > Rendering > Convert Selection To Near-Camera Fade Materials so it dithers smoothly instead of popping.")]
    public bool fallbackDisableRenderer = false;

    [Header("Camera mode")]
    [Tooltip("CAMERA MODE only: which layers can be affected. Keep gameplay-critical layers OUT if you want them safe. Default = Everything.")]
    public LayerMask affectLayers = ~0;
    [Tooltip("EMERGENCY FALLBACK, OFF by default. CAMERA MODE only: hard-hide (Renderer.enabled) any close renderer whose material can't dither-fade. This POPS objects out - prefer converting them to fade materials (Tools > Rendering > Convert Selection To Near-Camera Fade Materials) so they dissolve smoothly.")]
    public bool hideNonFadeMaterials = false;
    [Tooltip("CAMERA MODE only: skip renderers bigger than this (metres) so terrain/ground/walls are never hidden. 0 = no size limit.")]
    public float maxHideBoundsSize = 25f;
    [Tooltip("CAMERA MODE only: never hide renderers with these tags (safety for gameplay).")]
    public string[] protectedTags = new string[] { "Player", "MainCamera" };
    [Tooltip("CAMERA MODE only: seconds between full rescans for new/removed renderers (spawned foliage, etc.).")]
    [Range(0.5f, 15f)] public float rescanInterval = 4f;

    [Header("Debug")]
    [Tooltip("Draw the hide (red) and fade-start (blue) spheres in the Scene view.")]
    public bool debugGizmos = false;
    [Tooltip("Enable on ONE object only. Logs the live measured distance and fade alpha (~2x/sec) so you can see whether the camera reaches the fade band. Great for tuning distances in a x100-scaled scene.")]
    public bool debugLiveTrace = false;
    [Tooltip("Log the detected mode and affected renderer count on enable.")]
    public bool debugLog = true;

    // ------------------------------------------------------------ object mode

    readonly List<Renderer> _renderers = new List<Renderer>();
    /// <summary>
    /// Parallel to _renderers: index i of each list describes the same renderer, and
    /// CacheOwnTargets fills both in one loop so they stay the same length.
    /// </summary>
    readonly List<bool> _rendererSupportsFade = new List<bool>();
    readonly List<ParticleSystem> _particles = new List<ParticleSystem>();
    /// <summary>
    /// Starts at 1 (fully visible) and is moved toward the target alpha by at most the smoothing
    /// step on each Evaluate.
    /// </summary>
    float _fade = 1f;          // smoothed 0..1, object mode
    float _traceTimer;
    /// <summary>
    /// Camera mode only; counts up to rescanInterval, then the scene renderer lists are rebuilt.
    /// </summary>
    float _rescanTimer;

    // ------------------------------------------------------ shared plumbing

    static readonly int NearCameraFadeAlpha = Shader.PropertyToID("_NearCameraFadeAlpha");
    /// <summary>
    /// Shared by every instance; GetComponentsInChildren refills them on each call, so they are
    /// read only right after the call that filled them.
    /// </summary>
    static readonly List<Renderer> _rendererScratch = new List<Renderer>();
    static readonly List<ParticleSystem> _particleScratch = new List<ParticleSystem>();

    /// <summary>
    /// One block reused for every renderer; each write first reads the renderer's current block, so
    /// other per-renderer properties survive.
    /// </summary>
    MaterialPropertyBlock _mpb;
    bool _cameraMode;
    readonly List<Renderer> _sceneFadeRenderers = new List<Renderer>();
    readonly List<Renderer> _sceneHideRenderers = new List<Renderer>();
    /// <summary>
    /// Renderers this script hard-hid, in either mode. The evaluation passes re-enable only these,
    /// so a renderer switched off by other code stays off.
    /// </summary>
    readonly HashSet<Renderer> _hardHiddenRenderers = new HashSet<Renderer>();
    /// <summary>
    /// Object mode only: whether particle emission is currently switched off, so SetParticles runs
    /// only on a change of state.
    /// </summary>
    bool _hardHidden;
    /// <summary>
    /// Lets Evaluate cache targets itself if it is called before Awake or OnEnable have done so.
    /// </summary>
    bool _cached;
    bool _managerDriven;
    float _selfTimer;
    /// <summary>
    /// Static, so every occluder shares the camera found by the fallback search.
    /// </summary>
    static Camera s_fallbackCamera;
    /// <summary>
    /// Static, so each no-camera warning is logged at most once for all occluders together.
    /// </summary>
    static bool s_warnedNoCamera;

    void Awake()
    {
        // Cache targets before any OnEnable runs.
        CacheTargets();
    }

    /// <summary>
    /// Keeps the fade band valid in the Inspector: with hideDistance 2 and fadeStartDistance 1,
    /// fadeStartDistance becomes 2.01, so the divisor in the alpha formula stays positive.
    /// </summary>
    void OnValidate()
    {
        hideDistance = Mathf.Max(0f, hideDistance);
        fadeStartDistance = Mathf.Max(hideDistance + 0.01f, fadeStartDistance);
        hysteresis = Mathf.Max(0f, hysteresis);
    }

    /// <summary>
    /// Caches again because children or scene renderers may have changed while disabled; Register
    /// then decides whether the manager or this component's LateUpdate runs Evaluate.
    /// </summary>
    void OnEnable()
    {
        CacheTargets();
        _fade = 1f;
        _hardHidden = false;
        NearCameraOcclusionManager.Register(this);
        if (debugLog)
        {
            if (_cameraMode)
                Debug.Log($"[NearCameraOccluder] CAMERA MODE on '{name}': " +
                          $"{_sceneFadeRenderers.Count} dither-fade renderer(s) + " +
                          $"{_sceneHideRenderers.Count} hard-hide renderer(s). " +
                          "Move the camera into them to fade/hide.");
            else
            {
                // Counts renderers whose material has the fade property; the remainder is what
                // only the hard-hide fallback could affect.
                int supported = 0;
                for (int i = 0; i < _rendererSupportsFade.Count; i++) if (_rendererSupportsFade[i]) supported++;
                int unsupported = _renderers.Count - supported;
                string advice = unsupported == 0 ? "all fade-ready." :
                    fallbackDisableRenderer ? $"{unsupported} unsupported will HARD-HIDE (emergency fallback ON)." :
                    $"{unsupported} unsupported will be ignored (no pop). Convert them via " +
                    "Tools > Rendering > Convert Selection To Near-Camera Fade Materials to fade smoothly.";
                Debug.Log($"[NearCameraOccluder] OBJECT MODE on '{name}': " +
                          $"{_renderers.Count} renderer(s) cached, {supported} fade-ready - {advice}");
            }
        }
    }

    /// <summary>
    /// Unregisters before restoring, so the manager does not evaluate this occluder again after its
    /// fade and hides are undone.
    /// </summary>
    void OnDisable()
    {
        NearCameraOcclusionManager.Unregister(this);
        ResetToVisible();
    }

    /// <summary>
    /// The mode is decided again on each call, so adding or removing a Camera component takes
    /// effect at the next CacheTargets or ForceRescan.
    /// </summary>
    public void CacheTargets()
    {
        if (_mpb == null) _mpb = new MaterialPropertyBlock();

        _cameraMode = GetComponent<Camera>() != null;
        if (_cameraMode) RescanSceneFadeRenderers();
        else CacheOwnTargets();

        _cached = true;
    }

    /// <summary>
    /// Inactive children are included, so renderers switched on later are already in the lists.
    /// </summary>
    void CacheOwnTargets()
    {
        _renderers.Clear();
        _rendererSupportsFade.Clear();
        _particles.Clear();

        if (affectRenderers)
        {
            GetComponentsInChildren(true, _rendererScratch);
            foreach (var r in _rendererScratch)
            {
                // Particle renderers are skipped here because particles are handled through their
                // emission module instead.
                if (r is ParticleSystemRenderer) continue;
                _renderers.Add(r);
                _rendererSupportsFade.Add(SupportsShaderFade(r));
            }
        }

        if (affectParticleSystems)
        {
            GetComponentsInChildren(true, _particleScratch);
            foreach (var p in _particleScratch) _particles.Add(p);
        }
    }

    // -------------------------------------------------------------- camera mode

    void RescanSceneFadeRenderers()
    {
        _sceneFadeRenderers.Clear();
        _sceneHideRenderers.Clear();
        // Objects inactive at scan time are excluded; they are picked up only by a later periodic
        // rescan.
        var all = FindObjectsByType<Renderer>(FindObjectsInactive.Exclude);
        for (int i = 0; i < all.Length; i++)
        {
            var r = all[i];
            if (r == null) continue;
            if (r is ParticleSystemRenderer) continue;
            // IsChildOf is also true for the transform itself, so the camera's own object and its
            // children are skipped.
            if (r.transform.IsChildOf(transform)) continue; // never touch this camera's own object

            if (SupportsShaderFade(r)) _sceneFadeRenderers.Add(r);
            else if (hideNonFadeMaterials && IsHardHideCandidate(r)) _sceneHideRenderers.Add(r);
        }
    }

    bool IsHardHideCandidate(Renderer r)
    {
        // Shift binds tighter than &, so this tests bit (1 << layer) of the mask; layer 8 checks
        // the value 256.
        if ((1 << r.gameObject.layer & affectLayers.value) == 0) return false;

        if (protectedTags != null)
        {
            for (int i = 0; i < protectedTags.Length; i++)
            {
                var tag = protectedTags[i];
                if (!string.IsNullOrEmpty(tag) && r.CompareTag(tag)) return false;
            }
        }

        // Uses the largest world-axis extent: a 40 x 0.2 x 40 ground bounds has 40 > 25 and is
        // rejected.
        if (maxHideBoundsSize > 0f)
        {
            var s = r.bounds.size;
            float maxDim = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            if (maxDim > maxHideBoundsSize) return false; // terrain/ground/walls: never touched
        }
        return true;
    }

    /// <summary>
    /// A renderer counts as fade-capable if any one non-null material slot has the property, even
    /// if its other slots do not.
    /// </summary>
    static bool SupportsShaderFade(Renderer r)
    {
        var mats = r.sharedMaterials;
        for (int i = 0; i < mats.Length; i++)
        {
            if (mats[i] != null && mats[i].HasProperty(NearCameraFadeAlpha)) return true;
        }
        return false;
    }

    /// <summary>
    /// smoothing is the largest change of alpha allowed in this call: the manager passes fadeSpeed
    /// times the elapsed interval, LateUpdate passes six times the frame time; camera mode ignores
    /// it.
    /// </summary>
    public void Evaluate(Vector3 cameraPosition, float smoothing)
    {
        if (!_cached) CacheTargets();

        if (_cameraMode) EvaluateCameraMode(cameraPosition);
        else EvaluateObjectMode(cameraPosition, smoothing);
    }

    void EvaluateCameraMode(Vector3 cameraPosition)
    {
        // Cheap periodic rescan so renderers that spawn/despawn later are still picked up.
        _rescanTimer += Application.isPlaying ? Time.deltaTime : 0.05f;
        if (_rescanTimer >= rescanInterval)
        {
            _rescanTimer = 0f;
            RescanSceneFadeRenderers();
        }

        float range = Mathf.Max(0.0001f, fadeStartDistance - hideDistance);

        // Iterates backwards so RemoveAt on a destroyed renderer does not skip the next entry.
        for (int i = _sceneFadeRenderers.Count - 1; i >= 0; i--)
        {
            var r = _sceneFadeRenderers[i];
            if (r == null) { _sceneFadeRenderers.RemoveAt(i); continue; } // scene may have changed

            // SqrDistance is 0 when inside the renderer bounds -> fade target 0 (faded out).
            float dist = Mathf.Sqrt(r.bounds.SqrDistance(cameraPosition));
            // No easing in camera mode: the alpha is set straight from the distance on each call.
            float target = Mathf.Clamp01((dist - hideDistance) / range);

            r.GetPropertyBlock(_mpb);
            _mpb.SetFloat(NearCameraFadeAlpha, target);
            r.SetPropertyBlock(_mpb);
        }

        for (int i = _sceneHideRenderers.Count - 1; i >= 0; i--)
        {
            var r = _sceneHideRenderers[i];
            if (r == null) { _sceneHideRenderers.RemoveAt(i); continue; }

            float dist = Mathf.Sqrt(r.bounds.SqrDistance(cameraPosition));
            // Only renderers this pass disables go into the set, so one already off stays
            // untouched and is never turned on later.
            if (dist <= hideDistance)
            {
                if (r.enabled)
                {
                    r.enabled = false;
                    _hardHiddenRenderers.Add(r);
                }
            }
            else if (dist >= hideDistance + hysteresis && _hardHiddenRenderers.Remove(r) && !r.enabled)
            {
                r.enabled = true;
            }
        }
    }

    void EvaluateObjectMode(Vector3 cameraPosition, float smoothing)
    {
        // The object is treated as one shape: its nearest renderer bounds sets the single alpha
        // used for all its renderers.
        float sqrDist = ClosestSqrDistance(cameraPosition);

        float range = Mathf.Max(0.0001f, fadeStartDistance - hideDistance);
        float dist = Mathf.Sqrt(sqrDist);
        float target = Mathf.Clamp01((dist - hideDistance) / range);

        // MoveTowards limits the change: with _fade 1, target 0 and the manager's step 8 x 0.08 =
        // 0.64, _fade becomes 0.36 this call; zero or negative smoothing snaps to the target.
        _fade = smoothing <= 0f ? target : Mathf.MoveTowards(_fade, target, smoothing);

        ApplyObjectFade(_fade, dist);

        if (debugLiveTrace)
        {
            // Accumulates frame time on each call, so a log appears once about 0.4 seconds have
            // summed across calls.
            _traceTimer += Time.deltaTime;
            if (_traceTimer >= 0.4f)
            {
                _traceTimer = 0f;
                Debug.Log($"[NearCameraOccluder TRACE] '{name}': camDist={dist:F2}  " +
                          $"band=[{hideDistance:F2}..{fadeStartDistance:F2}]  " +
                          $"targetAlpha={target:F2}  smoothedFade={_fade:F2}");
            }
        }
    }

    /// <summary>
    /// Returns a squared distance; 0 means the camera is inside some renderer's bounds, which gives
    /// alpha 0.
    /// </summary>
    float ClosestSqrDistance(Vector3 cameraPosition)
    {
        float best = float.MaxValue;
        bool anyValid = false;
        for (int i = 0; i < _renderers.Count; i++)
        {
            var r = _renderers[i];
            if (r == null) continue;
            anyValid = true;
            float d = r.bounds.SqrDistance(cameraPosition);
            if (d < best) best = d;
        }

        // Fallback: if this object has no renderers of its own,
        // measure against the transform origin.
        if (!anyValid) best = (transform.position - cameraPosition).sqrMagnitude;

        return best;
    }

    /// <summary>
    /// Each renderer takes one path: the shader fade if enabled and supported, otherwise the
    /// hard-hide fallback only in Play mode with the fallback on, otherwise it is left alone.
    /// </summary>
    void ApplyObjectFade(float fade, float dist)
    {
        bool play = Application.isPlaying;

        for (int i = 0; i < _renderers.Count; i++)
        {
            var r = _renderers[i];
            if (r == null) continue;

            // A fade-capable renderer left disabled by the hard-hide fallback is re-enabled in
            // Play mode; one disabled by other code stays off.
            if (useShaderFadeIfSupported && _rendererSupportsFade[i])
            {
                r.GetPropertyBlock(_mpb);
                _mpb.SetFloat(NearCameraFadeAlpha, fade);
                r.SetPropertyBlock(_mpb);

                // Brings back a renderer this script hid earlier, for example after fading was
                // switched on for it.
                if (play && _hardHiddenRenderers.Remove(r)) r.enabled = true;
                continue;
            }

            if (!fallbackDisableRenderer || !play)
                continue;

            // Between hideDistance and hideDistance plus hysteresis both flags are false, so the
            // renderer keeps its current enabled state.
            bool wantHide = dist <= hideDistance;
            bool wantReveal = dist >= hideDistance + hysteresis; // hysteresis: must peek out before showing again
            if (wantHide)
            {
                if (r.enabled) { r.enabled = false; _hardHiddenRenderers.Add(r); }
            }
            else if (wantReveal && _hardHiddenRenderers.Remove(r)) r.enabled = true;
        }

        // Disabling emission stops new particles only; ones already emitted play out their
        // lifetime.
        if (play && _particles.Count > 0)
        {
            bool wantHide = dist <= hideDistance;
            bool wantReveal = dist >= hideDistance + hysteresis;

            if (wantHide && !_hardHidden) SetParticles(false);
            else if (wantReveal && _hardHidden) SetParticles(true);

            // The flag changes in the same cases that call SetParticles, so the next call sees the
            // new state.
            if (wantHide) _hardHidden = true;
            else if (wantReveal) _hardHidden = false;
        }
    }

    void SetParticles(bool visible)
    {
        for (int i = 0; i < _particles.Count; i++)
        {
            var ps = _particles[i];
            if (ps == null) continue;
            var emission = ps.emission;
            emission.enabled = visible;
        }
    }

    /// <summary>
    /// Restores alpha 1 on both renderer lists and re-enables every renderer in the hard-hidden
    /// set, then empties it.
    /// </summary>
    public void ResetToVisible()
    {
        _fade = 1f;
        _hardHidden = false;
        var play = Application.isPlaying;

        // In Play mode any disabled renderer in the object list is switched on; the scene fade
        // list only gets its alpha reset.
        RestoreList(_renderers, play);
        RestoreList(_sceneFadeRenderers, false);

        // Undo hard hides
        foreach (var r in _hardHiddenRenderers)
        {
            if (r != null && !r.enabled) r.enabled = true;
        }
        _hardHiddenRenderers.Clear();

        if (play) SetParticles(true);
    }

    void RestoreList(List<Renderer> list, bool allowHardToggle)
    {
        // Creates the block if this runs before CacheTargets has made one.
        if (_mpb == null) _mpb = new MaterialPropertyBlock();

        for (int i = 0; i < list.Count; i++)
        {
            var r = list[i];
            if (r == null) continue;
            r.GetPropertyBlock(_mpb);
            _mpb.SetFloat(NearCameraFadeAlpha, 1f);
            r.SetPropertyBlock(_mpb);
            if (allowHardToggle && !r.enabled) r.enabled = true;
        }
    }

    /// <summary>
    /// Self-driven path used while no manager is active; a step of six times the frame time moves
    /// the alpha from 1 to 0 in about one sixth of a second.
    /// </summary>
    void LateUpdate()
    {
        // If the manager drives this, skip the own LateUpdate pass.
        if (_managerDriven) return;

        // Camera mode measures from the camera on this object; object mode searches for the
        // rendering camera.
        var cam = _cameraMode ? GetComponent<Camera>() : ResolveRenderingCamera();
        if (cam == null) return;

        Evaluate(cam.transform.position, Time.deltaTime * 6f);
    }

    /// <summary>
    /// Lookup order is Camera.main, then the cached fallback if still active, then the first entry
    /// of Camera.allCameras, which is cached for later calls.
    /// </summary>
    internal static Camera ResolveRenderingCamera()
    {
        if (Camera.main != null) return Camera.main;
        if (s_fallbackCamera != null && s_fallbackCamera.isActiveAndEnabled) return s_fallbackCamera;

        var cams = Camera.allCameras;
        if (cams != null && cams.Length > 0)
        {
            s_fallbackCamera = cams[0];
            if (!s_warnedNoCamera)
            {
                s_warnedNoCamera = true;
                Debug.LogWarning($"[NearCameraOccluder] No camera tagged 'MainCamera' found - using '{s_fallbackCamera.name}' instead. " +
                                 "Tag your rendering camera as 'MainCamera', or assign it to the NearCameraOcclusionManager's Render Camera field.");
            }
            return s_fallbackCamera;
        }

        if (!s_warnedNoCamera)
        {
            s_warnedNoCamera = true;
            Debug.LogWarning("[NearCameraOccluder] No active rendering camera found - fade is idle.");
        }
        return null;
    }

    /// <summary>
    /// Called by NearCameraOcclusionManager; while true, LateUpdate returns at once and only the
    /// manager calls Evaluate.
    /// </summary>
    internal void SetManagerDriven(bool driven) { _managerDriven = driven; }

    /// <summary>Re-cache after spawning/removing child objects or renderers.</summary>
    public void ForceRescan() => CacheTargets();

    /// <summary>
    /// The spheres are centred on the pivot, while distances are measured to renderer bounds, so
    /// for a large mesh the real band lies farther out than drawn.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        if (!debugGizmos) return;

        Vector3 p = transform.position;
        Gizmos.color = new Color(1f, 0.4f, 0.2f, 0.9f);
        Gizmos.DrawWireSphere(p, hideDistance);
        Gizmos.color = new Color(0.3f, 0.9f, 1f, 0.6f);
        Gizmos.DrawWireSphere(p, fadeStartDistance);
    }
}
