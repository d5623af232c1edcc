/*
 * Publishes the camera framing for inspecting one painting and runs an optional
 * grayscale-to-colour reveal on it. Framing is computed on demand: FocusWorld, ShotForward and
 * ShotRight feed GetShotDistance, which fits the renderer bounds to a field of view, and
 * GetCameraPose combines them into a world position and rotation. Instances register in the static
 * All list while enabled. Callers start and undo the reveal through TryRevealColor and
 * ResetColorReveal. These rely on captured original layers and per-renderer property blocks, so a
 * coroutine can tint the renderers, swap their layer halfway and then put the blocks back; reveal
 * state is initialised once, on the first enable in play mode, from startsRevealed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Interaction
{
    /// <summary>
    /// Marks a painting/canvas that can be approached and inspected in a zoomed view.
    ///
    /// This script does NOT teleport anything. It only publishes *where* the inspection
    /// camera should frame us (focus point, normal, distance, FOV). It also holds the
    /// optional in-inspection color reveal, which switches the painting from the grayscale
    /// layer to the revealed layer with a short color pulse.
    /// </summary>
    [DisallowMultipleComponent]
    public class PaintingInspectable : MonoBehaviour
    {
        // -------------------------------------------------------------- Registry

        public static readonly List<PaintingInspectable> All = new List<PaintingInspectable>();

        [Header("Identity")]
        [Tooltip("Optional stable id for save data / external lookups.")]
        public string paintingId;

        [Header("External text system (optional)")]
        [Tooltip("Optional id/key if you later route text through another dialogue system. " +
                 "Ignored by the built-in panel unless you wire it via onInspectStart.")]
        public string externalTextId;

        /// <summary>
        /// Applied in ViewNormal and, when the focus point rotation is used, in ShotForward, so it
        /// reverses which side of the painting the camera is placed on.
        /// </summary>
        [Tooltip("Flip the view normal if this object's forward points into the wall instead of out.")]
        public bool flipViewNormal;

        [Header("Focus / Camera framing (painting-local)")]
        [Tooltip("Point the inspection camera looks at. If empty, uses renderer bounds center " +
                 "(or is auto-created at runtime when Auto Create Focus Point is on).")]
        public Transform focusPoint;

        /// <summary>
        /// When this is on but focusPoint is null, ShotForward falls back to ViewNormal.
        /// </summary>
        [Tooltip("Use the focus point forward axis as the camera shot normal. Off by default so old or " +
                 "helper focus points only define the look target, not the camera angle.")]
        public bool useFocusPointRotation = false;

        /// <summary>
        /// Read only in OnEnable during play mode; the created child fixes the bounds centre of
        /// that moment as the focus and moves with the painting from then on.
        /// </summary>
        public bool autoCreateFocusPoint = false;

        [Tooltip("Camera vertical position offset in metres. Tilts the shot because the camera still looks at the focus point.")]
        public float cameraHeight = 0.0f;

        [Tooltip("Pure vertical framing offset in metres. Moves the camera and look target together, so the shot does not rotate.")]
        public float cameraFramingYOffset = 0.0f;

        [Tooltip("Camera lateral offset (metres). 0 = centered; raise for an over-the-shoulder angle.")]
        public float cameraSideOffset = 0.0f;

        [Header("Animation (optional)")]
        public Animator animator;

        [Header("Events")]
        public UnityEvent onInspectStart;
        public UnityEvent onInspectEnd;

        [Header("Color Reveal")]
        [Tooltip("Enable the in-inspection color reveal action for this painting.")]
        public bool allowColorReveal = false;

        [Tooltip("When enabled, this painting begins in the revealed/color layer at runtime.")]
        public bool startsRevealed = false;

        /// <summary>
        /// Written by EnsureRevealInitialized, ApplyRevealLayer, the reveal coroutine and
        /// ResetColorReveal; a value set in the inspector before play is overwritten from
        /// startsRevealed on first enable.
        /// </summary>
        [Tooltip("Runtime session state. Reset from Starts Revealed when the scene loads.")]
        public bool isRevealed = false;

        [Tooltip("Object whose layer changes for reveal. If empty, this painting object is used.")]
        public Transform revealTarget;

        /// <summary>
        /// Takes precedence over revealTarget in both layer capture and property-block capture;
        /// null entries are skipped.
        /// </summary>
        [Tooltip("Optional precise renderer targets. If assigned, only these renderer objects are layer-switched.")]
        public Renderer[] revealRenderers;

        public AudioClip revealSound;
        /// <summary>
        /// When null, PlayRevealSound uses an AudioSource already on this object or adds one.
        /// </summary>
        public AudioSource revealAudioSource;
        public UnityEvent onColorReveal;

        public bool debugRevealLogs = false;

        // ------------------------------------------------------------ Cached

        Renderer[] _renderers;
        /// <summary>
        /// Looked up lazily by FaceNormalRaw; the first MeshFilter found on this object or its
        /// children decides the face normal.
        /// </summary>
        MeshFilter _meshFilter;
        /// <summary>
        /// Reused for every renderer on every pulse frame; created on first use.
        /// </summary>
        MaterialPropertyBlock _revealWorkingBlock;
        /// <summary>
        /// Non-null only while a reveal coroutine runs; OnDisable, ResetColorReveal and
        /// TryRevealColor stop it through this handle.
        /// </summary>
        Coroutine _revealRoutine;
        /// <summary>
        /// Set once per component instance and never cleared, so disabling and re-enabling does not
        /// reset isRevealed from startsRevealed.
        /// </summary>
        bool _revealInitialized;
        /// <summary>
        /// True from the coroutine's first step until it finishes; makes TryRevealColor swallow
        /// extra presses and hides the prompt.
        /// </summary>
        bool _revealInProgress;
        /// <summary>
        /// Each warning flag limits its message to once per component instance.
        /// </summary>
        bool _warnedDefaultRevealTarget;
        bool _warnedMissingGrayscaleLayer;
        bool _warnedMissingRevealedLayer;
        /// <summary>
        /// Every shot distance, manual or fitted, ends up clamped to this range.
        /// </summary>
        const float MinCameraDistance = 0.2f;
        const float MaxCameraDistance = 25f;
        /// <summary>
        /// Aspect assumed by CurrentShotDistance, by GetCameraPose's default argument and by the
        /// gizmos when no real camera aspect is passed.
        /// </summary>
        const float DefaultCameraAspect = 16f / 9f;

        /// <summary>
        /// Layer an object had when first captured, used to put it back when the revealed layer
        /// name does not exist.
        /// </summary>
        struct RevealLayerState
        {
            public Transform transform;
            public int originalLayer;
        }

        /// <summary>
        /// Snapshot taken at the start of a reveal so ClearRevealPulse can undo the tint: the
        /// renderer's prior property block and the material colour the pulse blends from.
        /// </summary>
        struct RevealRendererState
        {
            public Renderer renderer;
            public MaterialPropertyBlock originalBlock;
            public bool hadOriginalBlock;
            public Color baseColor;
        }

        // ------------------------------------------------------------ Headline content

        public string title = "Untitled";

        [TextArea(3, 8)]
        public string bodyText = "";

        [Header("Prompt")]
        public string promptText = "Press E to inspect";

        // ------------------------------------------------------------ Detection / framing

        [Header("Detection")]
        [Tooltip("Max distance (player -> painting) at which the prompt can appear.")]
        public float interactionDistance = 4.0f;

        [Range(-1f, 1f)]
        [Tooltip("Minimum dot(cameraForward, dirToPainting). 1 = looking dead-on, 0 = ~90 deg.")]
        public float lookDotThreshold = 0.55f;

        [Tooltip("Require the player to stand on the front (view-normal) side of the painting.")]
        public bool requireFrontSide = true;

        [Tooltip("Auto-compute distance from the painting's size + FOV so it is nicely framed " +
                 "and centered whatever its size. One setting works for every painting. When on, " +
                 "Camera Distance is ignored.")]
        public bool fitPaintingToView = true;

        /// <summary>
        /// GetShotDistance clamps this to the same 0.4 to 2.5 range in code, because Range only
        /// limits inspector input, not values set from scripts.
        /// </summary>
        [Tooltip("Framing scale when Fit To View is on. 1 = edges touch, 0.55 = close-up/cropped view, " +
                 "1.2 = 20% margin.")]
        [Range(0.4f, 2.5f)]
        public float fitViewMargin = 0.55f;

        /// <summary>
        /// The cap is applied after the margin is multiplied in, and a positive cap below
        /// MinCameraDistance is raised to it, e.g. 0.1 caps at 0.2.
        /// </summary>
        [Tooltip("Maximum auto-fit camera distance. Keeps inspection in close-up even when renderer bounds " +
                 "are large. 0 = no cap.")]
        [Min(0f)]
        public float fitViewMaxDistance = 0.85f;

        /// <summary>
        /// Clamped by EffectiveCameraDistance, so e.g. 0.05 frames at 0.2 m.
        /// </summary>
        [Tooltip("Manual pull-back from the focus along the shot normal (metres). Used only when Fit To View is off.")]
        public float cameraDistance = 1.6f;

        /// <summary>
        /// GetShotDistance treats this as the vertical field of view and floors it at 1 degree
        /// before fitting.
        /// </summary>
        [Tooltip("Field of view used for the inspection shot (degrees). Higher = wider/less zoom.")]
        [Range(10f, 80f)]
        public float cameraFieldOfView = 60f;

        public string inspectAnimatorTrigger = "";
        public string exitAnimatorTrigger   = "";

        /// <summary>
        /// Key.None turns the reveal off entirely: no prompt, no key consumption, and
        /// TryRevealColor returns false.
        /// </summary>
        public Key revealKey = Key.R;
        public string revealPromptText = "Press R to reveal color";

        /// <summary>
        /// If this name is not a defined layer, ResolveRevealLayer falls back to Default with a
        /// one-time warning.
        /// </summary>
        [Tooltip("Layer used while unrevealed/desaturated. In this project, Default is affected by the grayscale full-screen pass.")]
        public string grayscaleLayerName = "Default";

        /// <summary>
        /// If this name is undefined, revealing puts captured objects back on the layers they had
        /// when captured instead.
        /// </summary>
        [Tooltip("Layer used after reveal. In this project, Memory is re-rendered in color by the PC renderer.")]
        public string revealedLayerName = "Memory";

        /// <summary>
        /// Includes inactive descendants too, on both the revealRenderers path and the revealTarget
        /// path.
        /// </summary>
        public bool applyLayerToChildren = true;

        /// <summary>
        /// Durations of 0.0001 s or less skip the pulse and swap layers at once.
        /// </summary>
        [Min(0f)]
        public float revealTransitionDuration = 0.6f;

        /// <summary>
        /// Its output is clamped to 0 to 1; the layer swap happens on the first frame the clamped
        /// value reaches 0.5, or after the loop if it never does.
        /// </summary>
        public AnimationCurve revealCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        /// <summary>
        /// Filled by CaptureRevealTargets and re-captured only when empty, so originalLayer keeps
        /// the layers seen at first capture.
        /// </summary>
        readonly List<RevealLayerState> _revealLayerStates = new List<RevealLayerState>();
        readonly List<RevealRendererState> _revealRendererStates = new List<RevealRendererState>();

        // ------------------------------------------------------------ Effective values

        public float EffectiveCameraDistance => Mathf.Clamp(cameraDistance, MinCameraDistance, MaxCameraDistance);

        /// <summary>
        /// Uses the 16:9 default aspect, so it can differ from the distance GetCameraPose computes
        /// for a camera with another aspect.
        /// </summary>
        public float CurrentShotDistance => GetShotDistance(cameraFieldOfView, DefaultCameraAspect);

        /// <summary>
        /// Fits the eight corners of the world bounds around the focus: the distance is the larger
        /// of half-height over tan(half vertical FOV) and half-width over tan(half horizontal FOV),
        /// then scaled by the margin, capped and clamped.
        /// </summary>
        public float GetShotDistance(float fovDeg, float cameraAspect)
        {
            if (!fitPaintingToView)
                return EffectiveCameraDistance;

            // The return value is not checked: with no enabled renderer, the 0.5 m fallback box
            // around the transform is fitted instead.
            TryGetBounds(out Bounds b);
            float aspect = Mathf.Max(0.1f, cameraAspect);

            Vector3 focus = FocusWorld;
            Vector3 right = ShotRight;
            // Cross(forward, right) gives world up for a wall painting, e.g. forward +Z and right
            // +X give +Y; the fallback covers a zero cross product.
            Vector3 up = Vector3.Cross(ShotForward, right);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.up;
            up.Normalize();

            float maxUp = 0f;
            float maxRight = 0f;

            Vector3 mn = b.min;
            Vector3 mx = b.max;
            // Corners are used rather than extents because the focus need not be the bounds centre
            // and the axis-aligned box need not line up with the shot; the largest absolute
            // projection on each axis sets the half-size to fit.
            for (int xi = 0; xi < 2; xi++)
            {
                for (int yi = 0; yi < 2; yi++)
                {
                    for (int zi = 0; zi < 2; zi++)
                    {
                        Vector3 p = new Vector3(
                            xi == 0 ? mn.x : mx.x,
                            yi == 0 ? mn.y : mx.y,
                            zi == 0 ? mn.z : mx.z);
                        Vector3 offset = p - focus;
                        maxRight = Mathf.Max(maxRight, Mathf.Abs(Vector3.Dot(offset, right)));
                        maxUp = Mathf.Max(maxUp, Mathf.Abs(Vector3.Dot(offset, up)));
                    }
                }
            }

            // Example: a 1 m wide, 0.8 m tall painting centred on the focus, 60 degrees, 16:9
            // gives tanVert 0.577 and tanHorz 1.026, so 0.4/0.577 = 0.693 and 0.5/1.026 = 0.487;
            // 0.693 times the 0.55 margin is 0.381 m, under the 0.85 cap.
            float tanVert = Mathf.Tan(Mathf.Max(1f, fovDeg) * 0.5f * Mathf.Deg2Rad);
            float tanHorz = tanVert * aspect;
            // Half-sizes are floored at 0.05 m and tangents at 0.01, so flat or tiny bounds never
            // divide by zero.
            float distance = Mathf.Max(Mathf.Max(0.05f, maxUp) / Mathf.Max(0.01f, tanVert),
                                       Mathf.Max(0.05f, maxRight) / Mathf.Max(0.01f, tanHorz));
            distance *= Mathf.Clamp(fitViewMargin, 0.4f, 2.5f);
            if (fitViewMaxDistance > 0f)
                distance = Mathf.Min(distance, Mathf.Max(MinCameraDistance, fitViewMaxDistance));
            return Mathf.Clamp(distance, MinCameraDistance, MaxCameraDistance);
        }

        /// <summary>Painting face normal BEFORE Flip View Normal. Finds the mesh's thin axis.</summary>
        public Vector3 FaceNormalRaw
        {
            get
            {
                // Mesh bounds are in mesh-local space, so the thinnest local axis is taken as the
                // face normal and turned into world space; ties prefer Z, then Y.
                if (_meshFilter == null) _meshFilter = GetComponentInChildren<MeshFilter>();
                if (_meshFilter != null && _meshFilter.sharedMesh != null)
                {
                    Vector3 sz = _meshFilter.sharedMesh.bounds.size;
                    Vector3 localNormal;
                    // A quad with zero depth yields local forward; a plane with zero height yields
                    // local up.
                    if (sz.z <= sz.x && sz.z <= sz.y) localNormal = Vector3.forward;
                    else if (sz.y <= sz.x && sz.y <= sz.z) localNormal = Vector3.up;
                    else localNormal = Vector3.right;

                    Vector3 worldNormal = _meshFilter.transform.TransformDirection(localNormal);
                    if (worldNormal.sqrMagnitude > 1e-6f) return worldNormal.normalized;
                }

                // Used when there is no mesh or the transformed axis collapses, e.g. under zero
                // scale.
                Vector3 transformForward = transform.forward;
                return (transformForward.sqrMagnitude > 1e-6f) ? transformForward.normalized : Vector3.forward;
            }
        }

        public Vector3 ViewNormal
        {
            get
            {
                Vector3 n = flipViewNormal ? -FaceNormalRaw : FaceNormalRaw;
                return (n.sqrMagnitude > 1e-6f) ? n.normalized : Vector3.forward;
            }
        }

        public Vector3 CenterWorld
        {
            get
            {
                // Combined bounds of the cached enabled renderers; with none, the transform
                // position.
                if (TryGetBounds(out var b)) return b.center;
                return transform.position;
            }
        }

        public Vector3 FocusWorld => focusPoint != null ? focusPoint.position : CenterWorld;

        public Vector3 ShotForward
        {
            get
            {
                // Only the focus point's forward axis is used, and flipViewNormal still applies to
                // it; with the option off the focus point only moves the look target.
                if (focusPoint != null && useFocusPointRotation)
                {
                    Vector3 focus = flipViewNormal ? -focusPoint.forward : focusPoint.forward;
                    if (focus.sqrMagnitude > 1e-6f) return focus.normalized;
                }

                return ViewNormal;
            }
        }

        public Vector3 ShotRight
        {
            get
            {
                // Horizontal right from world up, e.g. +X for forward +Z. When the shot normal is
                // vertical, as for a painting lying flat, the cross product vanishes and the focus
                // point's or painting's right axis is used.
                Vector3 world = Vector3.Cross(Vector3.up, ShotForward);
                if (world.sqrMagnitude < 1e-6f)
                    world = focusPoint != null ? focusPoint.right : transform.right;
                return world.normalized;
            }
        }

        /// <summary>
        /// World pose the inspection camera should take. Looks at the focus point, pulled
        /// back by the current shot distance along ShotForward.
        /// </summary>
        public void GetCameraPose(out Vector3 position, out Quaternion rotation,
                                  float cameraAspect = DefaultCameraAspect)
        {
            // The framing offset shifts the look target as well as the position, so the shot moves
            // without tilting; cameraHeight below moves the position only, which tilts it.
            Vector3 focus = FocusWorld + Vector3.up * cameraFramingYOffset;
            Vector3 forward = ShotForward;
            Vector3 right = ShotRight;

            // Distance uses the passed aspect, so giving the real camera aspect fits the painting
            // to that screen.
            position = focus
                + forward * GetShotDistance(cameraFieldOfView, cameraAspect)
                + Vector3.up * cameraHeight
                + right * cameraSideOffset;

            Vector3 toFocus = focus - position;
            // Fallback only if the offsets cancel the pull-back; the camera then looks back along
            // the shot normal.
            rotation = toFocus.sqrMagnitude > 1e-6f
                ? Quaternion.LookRotation(toFocus.normalized, Vector3.up)
                : Quaternion.LookRotation(-forward, Vector3.up);
        }

        /// <summary>
        /// True only when a reveal could start right now.
        /// </summary>
        public bool CanShowRevealPrompt =>
            allowColorReveal && !_revealInProgress && !isRevealed && revealKey != Key.None;

        /// <summary>
        /// Stays true during the animation even though the prompt is hidden, so presses then are
        /// still claimed; false once revealed.
        /// </summary>
        public bool ShouldConsumeRevealKey =>
            allowColorReveal && revealKey != Key.None && (!isRevealed || _revealInProgress);

        public string CurrentRevealHint =>
            CanShowRevealPrompt ? revealPromptText : string.Empty;

        /// <summary>
        /// Returns true when the press was handled, by starting a reveal or because one is already
        /// running, and false when the reveal is disallowed or already done.
        /// </summary>
        public bool TryRevealColor()
        {
            if (!allowColorReveal || revealKey == Key.None)
                return false;

            if (_revealInProgress)
                return true;

            if (isRevealed)
                return false;

            // A no-op after its first run; otherwise it sets the starting state, captures targets
            // and applies the starting layer before the coroutine begins.
            EnsureRevealInitialized();

            if (_revealRoutine != null)
                StopCoroutine(_revealRoutine);

            // Any stored coroutine is stopped first, so only one reveal runs on this painting.
            _revealRoutine = StartCoroutine(RevealColorRoutine());
            return true;
        }

        public void ResetColorReveal()
        {
            // Stopped first so a running reveal cannot set isRevealed back to true after this
            // reset.
            if (_revealRoutine != null)
            {
                StopCoroutine(_revealRoutine);
                _revealRoutine = null;
            }

            _revealInProgress = false;
            // Restores the renderers' original property blocks if a pulse was under way.
            ClearRevealPulse();

            // With the reveal disallowed only the flag is cleared; layers are left as they are.
            if (!allowColorReveal)
            {
                isRevealed = false;
                return;
            }

            if (_revealLayerStates.Count == 0)
                CaptureRevealTargets();

            // Returns captured objects to the grayscale layer; ApplyRevealLayer also clears
            // isRevealed when that layer resolves.
            ApplyRevealLayer(false, true);
        }

        /// <summary>
        /// Allows or forbids the in-inspection color reveal for this painting at runtime.
        /// </summary>
        public void SetColorRevealAllowed(bool allowed)
        {
            allowColorReveal = allowed;
        }

        void EnsureRevealInitialized()
        {
            if (_revealInitialized)
                return;

            // Set before the work so the method runs only once per instance, even when it returns
            // early below.
            _revealInitialized = true;

            isRevealed = startsRevealed;
            // isRevealed still follows startsRevealed when the reveal is disallowed, but no layers
            // are captured or changed.
            if (!allowColorReveal)
                return;

            CaptureRevealTargets();
            // Puts objects on the starting layer right away, so a painting that starts revealed is
            // on the revealed layer from the first frame.
            ApplyRevealLayer(isRevealed, true);

            if (debugRevealLogs)
            {
                string targetName = revealTarget != null ? revealTarget.name : gameObject.name;
                string reveal = CanShowRevealPrompt
                    ? $"Reveal available for '{name}' with key {revealKey}"
                    : string.Empty;
                if (!string.IsNullOrEmpty(reveal))
                    Debug.Log($"[PaintingReveal] {reveal}", this);

                Debug.Log($"[PaintingReveal] '{name}' initialized revealed={isRevealed} " +
                          $"target={targetName} layers {grayscaleLayerName}->{revealedLayerName}", this);
            }
        }

        /// <summary>
        /// Order: mark in progress, capture targets and renderer blocks, play the sound, pulse the
        /// tint over the duration while swapping layers once, then restore blocks, set the flags
        /// and raise onColorReveal.
        /// </summary>
        IEnumerator RevealColorRoutine()
        {
            _revealInProgress = true;

            if (_revealLayerStates.Count == 0)
                CaptureRevealTargets();
            // Must run before the first ApplyRevealPulse so the renderers' own property blocks can
            // be restored afterwards.
            CaptureRevealRendererState();

            if (debugRevealLogs)
                Debug.Log($"[PaintingReveal] Starting color reveal for '{name}'", this);
            PlayRevealSound();

            float duration = Mathf.Max(0f, revealTransitionDuration);
            bool switchedLayer = false;

            if (duration <= 0.0001f)
            {
                ApplyRevealLayer(true, true);
                switchedLayer = true;
            }
            else
            {
                float timer = 0f;
                while (timer < duration)
                {
                    // Unscaled time keeps the animation running when Time.timeScale is 0.
                    timer += Time.unscaledDeltaTime;
                    float normalizedTime = Mathf.Clamp01(timer / duration);
                    float eased = revealCurve != null
                        ? Mathf.Clamp01(revealCurve.Evaluate(normalizedTime))
                        : normalizedTime;
                    // The pulse rises from 0 to 0.35 at eased 0.5 and returns to 0 at eased 1;
                    // with the default ease-in-out curve and 0.6 s, the peak and the layer swap
                    // both fall at about 0.3 s.
                    float pulse = Mathf.Sin(eased * Mathf.PI) * 0.35f;

                    ApplyRevealPulse(pulse);

                    if (!switchedLayer && eased >= 0.5f)
                    {
                        ApplyRevealLayer(true, false);
                        switchedLayer = true;
                    }

                    yield return null;
                }
            }

            // Reached when the duration was positive but the curve never rose to 0.5.
            if (!switchedLayer)
                ApplyRevealLayer(true, false);

            // This empties the snapshot list, so a later ClearRevealPulse from OnDisable does
            // nothing.
            ClearRevealPulse();
            isRevealed = true;
            _revealInProgress = false;
            _revealRoutine = null;
            onColorReveal?.Invoke();

            if (debugRevealLogs)
                Debug.Log($"[PaintingReveal] Completed color reveal for '{name}'", this);
        }

        /// <summary>
        /// Explicit renderers win; otherwise revealTarget or this object is used. Either way, with
        /// applyLayerToChildren every descendant transform, active or not, is added.
        /// </summary>
        void CaptureRevealTargets()
        {
            _revealLayerStates.Clear();

            if (revealRenderers != null && revealRenderers.Length > 0)
            {
                for (int i = 0; i < revealRenderers.Length; i++)
                {
                    var renderer = revealRenderers[i];
                    if (renderer == null)
                        continue;

                    AddRevealTransform(renderer.transform);

                    if (applyLayerToChildren)
                    {
                        var children = renderer.GetComponentsInChildren<Transform>(true);
                        for (int j = 0; j < children.Length; j++)
                            AddRevealTransform(children[j]);
                    }
                }

                return;
            }

            var target = revealTarget != null ? revealTarget : transform;
            // Warned at most once, and only when the root holds more than one renderer, since the
            // layer change then reaches more than the canvas.
            if (revealTarget == null && !_warnedDefaultRevealTarget)
            {
                if (GetComponentsInChildren<Renderer>(true).Length > 1)
                {
                    Debug.LogWarning($"[PaintingReveal] '{name}' has no Reveal Target. " +
                                     "Using the painting root; assign Reveal Target or Reveal Renderers " +
                                     "if only the canvas should change layer.", this);
                }
                _warnedDefaultRevealTarget = true;
            }

            if (applyLayerToChildren)
            {
                // The result includes target itself, so the root is switched too.
                var children = target.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < children.Length; i++)
                    AddRevealTransform(children[i]);
            }
            else
            {
                AddRevealTransform(target);
            }
        }

        void AddRevealTransform(Transform target)
        {
            if (target == null)
                return;

            // Linear duplicate check, needed because a listed renderer can also be a child of
            // another listed renderer; the first capture keeps its layer.
            for (int i = 0; i < _revealLayerStates.Count; i++)
            {
                if (_revealLayerStates[i].transform == target)
                    return;
            }

            _revealLayerStates.Add(new RevealLayerState
            {
                transform = target,
                originalLayer = target.gameObject.layer
            });
        }

        void ApplyRevealLayer(bool revealed, bool immediate)
        {
            int targetLayer = ResolveRevealLayer(revealed);
            // A negative layer means the name is undefined; a missing revealed layer restores the
            // captured originals and leaves isRevealed for the caller to set.
            if (targetLayer < 0)
            {
                if (revealed)
                    RestoreOriginalRevealLayers();
                return;
            }

            for (int i = 0; i < _revealLayerStates.Count; i++)
            {
                var state = _revealLayerStates[i];
                if (state.transform == null)
                    continue;

                // Layers are not inherited by children, which is why each descendant is captured
                // and set on its own.
                state.transform.gameObject.layer = targetLayer;
            }

            isRevealed = revealed;

            if (debugRevealLogs)
            {
                Debug.Log($"[PaintingReveal] '{name}' set {_revealLayerStates.Count} object(s) " +
                          $"to layer '{LayerMask.LayerToName(targetLayer)}' ({targetLayer}) immediate={immediate}", this);
            }
        }

        int ResolveRevealLayer(bool revealed)
        {
            string layerName = revealed ? revealedLayerName : grayscaleLayerName;
            // NameToLayer returns -1 for a name that is not a defined layer.
            int layer = LayerMask.NameToLayer(layerName);

            if (layer >= 0)
                return layer;

            if (revealed)
            {
                if (!_warnedMissingRevealedLayer)
                {
                    Debug.LogWarning($"[PaintingReveal] Revealed layer '{layerName}' was not found for '{name}'. " +
                                     "The reveal will restore the target's original layer instead.", this);
                    _warnedMissingRevealedLayer = true;
                }

                return -1;
            }

            if (!_warnedMissingGrayscaleLayer)
            {
                Debug.LogWarning($"[PaintingReveal] Grayscale layer '{layerName}' was not found for '{name}'. " +
                                 "Falling back to Default.", this);
                _warnedMissingGrayscaleLayer = true;
            }

            return LayerMask.NameToLayer("Default");
        }

        void RestoreOriginalRevealLayers()
        {
            for (int i = 0; i < _revealLayerStates.Count; i++)
            {
                var state = _revealLayerStates[i];
                if (state.transform == null)
                    continue;

                state.transform.gameObject.layer = state.originalLayer;
            }
        }

        /// <summary>
        /// Uses the same precedence as CaptureRevealTargets, but always includes inactive children,
        /// regardless of applyLayerToChildren.
        /// </summary>
        void CaptureRevealRendererState()
        {
            _revealRendererStates.Clear();

            IEnumerable<Renderer> renderers =
                revealRenderers != null && revealRenderers.Length > 0 ? revealRenderers :
                revealTarget != null ? revealTarget.GetComponentsInChildren<Renderer>(true) :
                GetComponentsInChildren<Renderer>(true);

            foreach (var renderer in renderers)
            {
                if (renderer == null)
                    continue;

                var block = new MaterialPropertyBlock();
                // GetPropertyBlock fills the block with the renderer's current overrides; an empty
                // block means it had none.
                renderer.GetPropertyBlock(block);

                // Reads the shared material without instancing it; _BaseColor is checked before
                // _Color, and white is used when neither exists.
                Material sharedMaterial = renderer.sharedMaterial;
                Color baseColor = Color.white;
                if (sharedMaterial != null)
                {
                    if (sharedMaterial.HasProperty("_BaseColor"))
                        baseColor = sharedMaterial.GetColor("_BaseColor");
                    else if (sharedMaterial.HasProperty("_Color"))
                        baseColor = sharedMaterial.GetColor("_Color");
                }

                _revealRendererStates.Add(new RevealRendererState
                {
                    renderer = renderer,
                    originalBlock = block,
                    hadOriginalBlock = !block.isEmpty,
                    baseColor = baseColor
                });
            }
        }

        /// <summary>
        /// Blends each renderer's base colour toward a fixed tint; at the peak pulse of 0.35 the
        /// tint is 35% of the way from white, and the result 35% of the way from the base colour to
        /// that tint.
        /// </summary>
        void ApplyRevealPulse(float pulse)
        {
            if (_revealWorkingBlock == null)
                _revealWorkingBlock = new MaterialPropertyBlock();

            Color pulseColor = Color.Lerp(Color.white, new Color(1.0f, 0.92f, 0.68f, 1.0f), Mathf.Clamp01(pulse));

            for (int i = 0; i < _revealRendererStates.Count; i++)
            {
                var state = _revealRendererStates[i];
                if (state.renderer == null)
                    continue;

                // SetPropertyBlock replaces the whole block, so for this frame the renderer
                // carries only these two colours; the saved originals return in ClearRevealPulse.
                _revealWorkingBlock.Clear();
                Color blended = Color.Lerp(state.baseColor, pulseColor, Mathf.Clamp01(pulse));
                _revealWorkingBlock.SetColor("_BaseColor", blended);
                // Both names are set so the tint reaches shaders using either convention.
                _revealWorkingBlock.SetColor("_Color", blended);
                state.renderer.SetPropertyBlock(_revealWorkingBlock);
            }
        }

        void ClearRevealPulse()
        {
            for (int i = 0; i < _revealRendererStates.Count; i++)
            {
                var state = _revealRendererStates[i];
                if (state.renderer == null)
                    continue;

                // Passing null removes the override rather than leaving an empty block in place.
                if (state.hadOriginalBlock)
                    state.renderer.SetPropertyBlock(state.originalBlock);
                else
                    state.renderer.SetPropertyBlock(null);
            }

            _revealRendererStates.Clear();
        }

        /// <summary>
        /// An AudioSource added here stays on the object, so later reveals find it through
        /// GetComponent.
        /// </summary>
        void PlayRevealSound()
        {
            if (revealSound == null)
                return;

            AudioSource source = revealAudioSource;
            if (source == null)
            {
                source = GetComponent<AudioSource>();
                if (source == null)
                    source = gameObject.AddComponent<AudioSource>();
            }

            source.PlayOneShot(revealSound);
        }

        /// <summary>
        /// Renderers are cached on first use and re-queried only while the cache is empty, so
        /// renderers added later are ignored; inactive children are left out of the query, and
        /// disabled renderers are skipped on each call.
        /// </summary>
        public bool TryGetBounds(out Bounds bounds)
        {
            if (_renderers == null || _renderers.Length == 0)
                _renderers = GetComponentsInChildren<Renderer>();

            if (_renderers != null && _renderers.Length > 0)
            {
                bool init = false;
                bounds = default;
                for (int i = 0; i < _renderers.Length; i++)
                {
                    var r = _renderers[i];
                    if (r == null || !r.enabled) continue;
                    if (!init) { bounds = r.bounds; init = true; }
                    else bounds.Encapsulate(r.bounds);
                }
                if (init) return true;
            }

            // GetShotDistance fits this fallback box, while CenterWorld checks the false result
            // and uses the transform position.
            bounds = new Bounds(transform.position, Vector3.one * 0.5f);
            return false;
        }

        void OnEnable()
        {
            // All is static and shared by every instance; the Contains check stops duplicate
            // entries.
            if (!All.Contains(this)) All.Add(this);

            // Only in play mode, so edit mode never adds the hidden child.
            if (autoCreateFocusPoint && focusPoint == null && Application.isPlaying)
                CreateRuntimeFocusPoint();

            if (Application.isPlaying)
                EnsureRevealInitialized();
        }

        void OnDisable()
        {
            All.Remove(this);

            // An interrupted reveal keeps whatever layer was last applied; isRevealed already
            // matches it because ApplyRevealLayer sets the flag when it switches.
            if (_revealRoutine != null)
            {
                StopCoroutine(_revealRoutine);
                _revealRoutine = null;
            }
            _revealInProgress = false;
            ClearRevealPulse();
        }

        void CreateRuntimeFocusPoint()
        {
            // Hidden in the hierarchy and parented without keeping its world pose, then placed in
            // world space at the bounds centre.
            var fp = new GameObject("PaintingFocusPoint");
            fp.hideFlags = HideFlags.HideInHierarchy;
            fp.transform.SetParent(transform, false);
            fp.transform.position = CenterWorld;
            // Uses the raw face normal; flipViewNormal is applied later in ShotForward.
            fp.transform.rotation = Quaternion.LookRotation(FaceNormalRaw, Vector3.up);
            focusPoint = fp.transform;
        }

        void OnDrawGizmosSelected()
        {
            if (!debugGizmos) return;

            Vector3 c = CenterWorld;
            Vector3 f = FocusWorld;

            Gizmos.color = new Color(0.35f, 0.8f, 1f, 0.9f);
            Gizmos.DrawWireSphere(c, interactionDistance);

            Gizmos.color = new Color(1f, 0.9f, 0.2f, 1f);
            Gizmos.DrawLine(c, c + ShotForward * 1.5f);

            Gizmos.color = new Color(1f, 0.4f, 0.7f, 1f);
            Gizmos.DrawWireSphere(f, 0.08f);

            // Uses the 16:9 default aspect, so the drawn pose may differ from one computed for the
            // real camera.
            GetCameraPose(out Vector3 camPos, out Quaternion camRot, DefaultCameraAspect);
            Gizmos.color = new Color(0.4f, 1f, 0.5f, 1f);
            Gizmos.DrawWireSphere(camPos, 0.1f);
            Gizmos.DrawLine(camPos, f);

            // The frustum is drawn in camera space via the gizmo matrix, which is reset afterwards
            // so later gizmos are unaffected.
            Gizmos.matrix = Matrix4x4.TRS(camPos, camRot, Vector3.one);
            Gizmos.DrawFrustum(Vector3.zero, cameraFieldOfView, 0.6f, 0.05f, 1.6f);
            Gizmos.matrix = Matrix4x4.identity;
        }

        // ------------------------------------------------------------ Debug
        [Header("Debug")]
        public bool debugGizmos = true;
    }
}
