/*
 * Runs a painting inspection mode. Each frame Update either handles exit input while a painting is
 * inspected, or picks the nearest eligible painting, shows a prompt and enters inspection when the
 * interact key is pressed. Entering freezes the player's behaviours, suppresses the eye visuals,
 * fades the player's renderers through per-renderer material instances, and frames the painting.
 * It frames it either by blending the rendering camera directly with the CinemachineBrain
 * disabled, or by raising an inspection vcam's priority. Exiting reverses this: the direct path
 * restores the player only when the return blend's callback runs, and the vcam path restores at
 * once. ForceRestoreState undoes everything without animation and runs on death or respawn,
 * OnDisable and OnDestroy, using the shared fields _current, _playerFrozen, the stored camera
 * state and the coroutine handles.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Cinemachine;

namespace Interaction
{
    /// <summary>
    /// Singleton orchestrator for the painting inspection mode.
    ///
    /// Detection: every frame, it picks the nearest registered <see cref="PaintingInspectable"/> that is
    /// within range, inside the camera's view cone, on its front side (when requireFrontSide), and,
    /// when the occlusion check is on, not blocked by geometry.
    ///
    /// Input: Unity's new Input System only (see Keyboard.anyKey / Mouse.rightButton).
    ///
    /// Presentation is backed by the existing simple UIs:
    ///   • The prompt uses <see cref="InteractionPromptUI"/> show/hide methods.
    ///   • The panel uses <see cref="PaintingInspectionUI"/> show/hide methods.
    /// Both are auto-created when not assigned.
    ///
    /// Camera: either the rendering camera is driven directly onto the painting's framing, or a
    /// dedicated inspection CinemachineCamera wins priority over the follow camera while inspecting
    /// and the Cinemachine Brain blends between them.
    /// </summary>
    [DisallowMultipleComponent]
    public class PaintingInspectionController : MonoBehaviour
    {
        /// <summary>
        /// Set by the first controller to Awake. A later duplicate destroys itself, and OnDestroy
        /// clears the field only when it still points at this instance.
        /// </summary>
        public static PaintingInspectionController Instance { get; private set; }

        /// <summary>
        /// Becomes false as soon as ExitInspection clears _current, even though the direct return
        /// blend may still be moving the camera.
        /// </summary>
        public bool IsInspecting => _current != null;
        public PaintingInspectable Current => _current;

        [Header("Player")]
        [Tooltip("Player root. Auto-found by 'Player' tag if empty.")]
        public Transform player;
        [Tooltip("Behaviours disabled while inspecting (movement/look scripts). Auto-filled with the player's movement controller if left empty.")]
        public Behaviour[] disableDuringInspection;
        [Tooltip("Fade the player visuals out during painting inspection, then restore them on exit.")]
        public bool fadePlayerDuringInspection = true;
        [Min(0f)] public float playerFadeDuration = 0.35f;
        /// <summary>
        /// The alpha the player fades to. At or below 0.001 the renderers are also disabled once
        /// the fade-out finishes.
        /// </summary>
        [Range(0f, 1f)] public float playerHiddenAlpha = 0f;

        [Header("Camera")]
        [Tooltip("Rendering camera holding the CinemachineBrain. Auto = Camera.main.")]
        public Camera targetCamera;
        [Tooltip("Optional pre-made inspection vcam. Auto-created at runtime if empty.")]
        public CinemachineCamera inspectionCamera;
        [Tooltip("Priority given to the inspection vcam while active (must beat the follow cam).")]
        public int inspectionPriority = 100;
        [Tooltip("Resting priority when not inspecting. Must be safely BELOW the gameplay follow camera so it never stays live after exit.")]
        public int restingPriority = -100;
        [Tooltip("Drive the real rendering camera directly during inspection. This is deterministic and avoids Cinemachine follow rigs pulling the shot away.")]
        public bool directCameraOverride = true;
        [Tooltip("Override the CinemachineBrain default blend so in/out transitions use the duration below when Direct Camera Override is off.")]
        public bool overrideBrainBlend = true;
        /// <summary>
        /// Also drives the direct blend length (floored at 0.01 s), the brain's EaseInOut blend,
        /// and the vcam deactivation delay (this value plus 0.15 s).
        /// </summary>
        [Min(0f)] public float blendDuration = 0.9f;

        [Header("UI (auto-created if empty)")]
        public InteractionPromptUI promptUI;
        public PaintingInspectionUI inspectionUI;
        public TMP_FontAsset inspectionFont;
        public InteractionUIStyleProfile promptStyleProfile;
        public InteractionUIStyleProfile inspectionStyleProfile;
        public bool useTypewriter = true;
        /// <summary>
        /// Copied into the inspection UI only in Awake through ConfigureInspectionUI.
        /// </summary>
        [Min(1f)] public float typewriterSpeed = 55f;

        [Header("Input (new Input System)")]
        [Tooltip("Key that opens inspection when a painting is in focus.")]
        public Key interactKey = Key.E;
        [Tooltip("While inspecting, ANY keyboard key exits (Esc, E, Enter, Space, WASD…).")]
        public bool exitOnAnyKey = true;
        [Tooltip("Right mouse button exits inspection.")]
        public bool exitOnRightClick = true;
        [Tooltip("Middle mouse button exits inspection.")]
        public bool exitOnMiddleClick = true;
        [Tooltip("Grace period after entering during which exit input is ignored, so the opening key press can't immediately close the panel.")]
        [Min(0f)] public float exitGracePeriod = 0.15f;

        [Header("Detection")]
        [Tooltip("Raycast from camera centre to reject paintings hidden behind geometry. Requires the painting (or a child) to have a collider; tolerant if it has none.")]
        public bool useRaycastOcclusionCheck = true;
        /// <summary>
        /// ~0 includes every layer.
        /// </summary>
        public LayerMask occlusionMask = ~0;

        [Header("Debug")]
        public bool logStateChanges;

        /// <summary>
        /// _current is the painting being inspected. _candidate is recomputed every frame by
        /// UpdateCandidate while not inspecting.
        /// </summary>
        PaintingInspectable _current;
        PaintingInspectable _candidate;
        CinemachineBrain _brain;
        /// <summary>
        /// Holds the brain's own blend. _blendOverridden ensures it is saved only once, so repeated
        /// entries never overwrite the saved value with the override. It is put back only in
        /// OnDestroy.
        /// </summary>
        CinemachineBlendDefinition _originalBlend;
        bool _blendOverridden;
        float _enterUnscaledTime;
        /// <summary>
        /// Only the behaviours this controller turned off, so unfreezing re-enables exactly those
        /// and nothing that was already disabled.
        /// </summary>
        readonly List<Behaviour> _frozen = new List<Behaviour>();
        /// <summary>
        /// A non-null handle means that coroutine is still running. OnDisable and OnDestroy use
        /// these handles to decide whether a restore is needed.
        /// </summary>
        Coroutine _returnRoutine;
        Coroutine _directBlendRoutine;
        /// <summary>
        /// The gameplay camera pose, taken at the start of a direct inspection cycle.
        /// _hasStoredCameraState keeps it from being retaken when inspection restarts during a
        /// return blend, so the camera still returns to the gameplay pose and not a mid-blend pose.
        /// </summary>
        Vector3 _storedCameraPosition;
        Quaternion _storedCameraRotation;
        float _storedCameraFov;
        bool _storedBrainEnabled;
        bool _hasStoredCameraState;

        bool _playerFrozen;
        /// <summary>
        /// The last state passed on, so repeated calls with the same value make no call into the
        /// visual managers.
        /// </summary>
        bool _eyeVisualsSuppressed;
        Coroutine _playerFadeRoutine;
        /// <summary>
        /// A per-renderer snapshot taken before fading: the shared materials to put back and the
        /// enabled flag to restore.
        /// </summary>
        struct PlayerRendererState
        {
            public Renderer renderer;
            public Material[] originalMaterials;
            public bool wasEnabled;
        }
        /// <summary>
        /// Empty means no fade is cached. FadePlayer caches only when the list is empty, so a
        /// fade-out that starts mid-fade reuses the existing material instances.
        /// </summary>
        readonly List<PlayerRendererState> _playerRendererStates = new List<PlayerRendererState>();

        void Awake()
        {
            // A duplicate destroys only this component, not its GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;

            if (targetCamera == null) targetCamera = Camera.main;
            if (player == null)
            {
                var tagged = GameObject.FindGameObjectWithTag("Player");
                if (tagged != null) player = tagged.transform;
            }
            // Runs after the player lookup, because it searches the player's hierarchy.
            ResolvePlayerBehaviours();

            EnsureInspectionCamera();
            // The brain is looked up on the camera resolved above. Without one, the direct path
            // has nothing to disable and the brain blend override does nothing.
            if (targetCamera != null) _brain = targetCamera.GetComponent<CinemachineBrain>();

            if (promptUI == null)
            {
                // Auto-created UIs are hidden from the hierarchy and are not parented to the
                // controller.
                var go = new GameObject("InteractionPromptUI (auto)") { hideFlags = HideFlags.HideInHierarchy };
                promptUI = go.AddComponent<InteractionPromptUI>();
            }
            if (inspectionUI == null)
            {
                var go = new GameObject("PaintingInspectionUI (auto)") { hideFlags = HideFlags.HideInHierarchy };
                inspectionUI = go.AddComponent<PaintingInspectionUI>();
            }
            // Fonts and styles are applied first, then both UIs start hidden, the panel without
            // its hide animation.
            ConfigureInspectionUI();
            ConfigurePromptUI();
            promptUI.Hide();
            inspectionUI.HideImmediate();
        }

        void OnDisable()
        {
            // Defensive: if the controller is ever disabled mid-inspection, put the player back.
            if (_current != null || _playerFrozen || _directBlendRoutine != null || _returnRoutine != null)
                ForceRestoreState();
        }

        /// <summary>
        /// Also restores the brain's default blend, because this is the only place that happens.
        /// </summary>
        void OnDestroy()
        {
            if (_current != null || _playerFrozen || _directBlendRoutine != null || _returnRoutine != null)
                ForceRestoreState();
            RestoreBrainBlend();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Fills disableDuringInspection only when it is empty and a player exists. It matches
        /// components by exact type name anywhere under the player, and the result may be an empty
        /// array.
        /// </summary>
        void ResolvePlayerBehaviours()
        {
            if (disableDuringInspection != null && disableDuringInspection.Length > 0) return;
            if (player == null) return;
            var found = new List<Behaviour>();
            foreach (var mb in player.GetComponentsInChildren<MonoBehaviour>())
            {
                if (mb != null && mb.GetType().Name == "ThirdPersonController") found.Add(mb);
            }
            disableDuringInspection = found.ToArray();
        }

        void EnsureInspectionCamera()
        {
            // Reuse only a clean generic vcam. Never reuse the gameplay follow rig
            // (CinemachineFollow) or anything with Follow/LookAt set; any unsuitable camera is
            // replaced by our own.
            if (inspectionCamera != null && IsReusableInspectionCamera(inspectionCamera))
            {
                PrepareInspectionCamera(inspectionCamera);
                return;
            }

            // Parented to the controller, so it goes away with it.
            var go = new GameObject("PaintingInspectionCamera (auto)") { hideFlags = HideFlags.HideInHierarchy };
            go.transform.SetParent(transform, false);
            inspectionCamera = go.AddComponent<CinemachineCamera>();
            PrepareInspectionCamera(inspectionCamera);
        }

        bool IsReusableInspectionCamera(CinemachineCamera cam)
        {
            if (cam == null) return false;
            // Gameplay follow rigs would get the painting pose shoved onto them.
            if (cam.GetComponent<CinemachineFollow>() != null) return false;
            if (cam.Follow != null || cam.LookAt != null) return false;
            return true;
        }

        /// <summary>
        /// Kept inactive at resting priority, so the brain cannot choose it until EnterInspection
        /// activates it.
        /// </summary>
        void PrepareInspectionCamera(CinemachineCamera cam)
        {
            cam.Follow = null;
            cam.LookAt = null;
            cam.Priority = restingPriority;
            cam.gameObject.SetActive(false);
        }

        // --- Tick ---

        void Update()
        {
            // Never offer the action while dying or respawning.
            bool dying = TraumaManager.Instance != null && TraumaManager.Instance.currentTrauma >= 0.99f;
            bool respawning = Progression.GameProgressionManager.Instance != null
                && Progression.GameProgressionManager.Instance.IsRespawning;
            // An active inspection is torn down instantly, with no camera or fade animation, and
            // no prompt is offered.
            if (dying || respawning)
            {
                if (_current != null) ForceRestoreState();
                if (promptUI != null) promptUI.Hide();
                return;
            }

            // While inspecting, no candidate search runs, so the prompt stays hidden.
            if (_current != null)
            {
                HandleInspectionInput();
                return;
            }

            UpdateCandidate();
            if (_candidate != null)
            {
                // Show is called every frame the candidate exists, with that candidate's current
                // prompt text.
                promptUI.Show(_candidate.promptText);
                if (WasPressed(interactKey)) EnterInspection(_candidate);
            }
            else promptUI.Hide();
        }

        /// <summary>
        /// Filters each registered painting in turn: active and enabled, within range of the
        /// player, on its front side, inside the camera's view cone, then not occluded. The nearest
        /// survivor by distance to the player wins. Because the comparison is strict, a tie keeps
        /// the painting found earlier in the list.
        /// </summary>
        void UpdateCandidate()
        {
            _candidate = null;
            if (player == null || targetCamera == null) return;
            if (TraumaManager.Instance != null && TraumaManager.Instance.currentTrauma >= 0.99f) return;

            var all = PaintingInspectable.All;
            Vector3 camPos = targetCamera.transform.position;
            Vector3 camForward = targetCamera.transform.forward;
            Vector3 playerPos = player.position;

            float bestSqr = float.MaxValue;
            for (int i = 0; i < all.Count; i++)
            {
                var painting = all[i];
                if (painting == null || !painting.isActiveAndEnabled) continue;

                Vector3 center = painting.CenterWorld;
                float dToPlayerSqr = (center - playerPos).sqrMagnitude;
                float r = painting.interactionDistance;
                // Compared squared to avoid a square root. For example, a distance of 2.5 with a
                // range of 3 gives 6.25 ≤ 9, so the painting passes.
                if (dToPlayerSqr > r * r) continue;

                // The player must stand on the painting's front side.
                if (painting.requireFrontSide)
                {
                    Vector3 viewNormal = painting.ViewNormal;
                    // A dot product of zero or less means the player is behind the painting's
                    // plane or exactly in it.
                    if (Vector3.Dot(viewNormal, (playerPos - center)) <= 0f) continue;
                }

                Vector3 toPainting = center - camPos;
                float dist = toPainting.magnitude;
                // If the camera sits on the painting's centre, the view cone and occlusion checks
                // are both skipped and the painting counts as visible.
                if (dist > 0.0001f)
                {
                    Vector3 dir = toPainting / dist;
                    // lookDotThreshold is the cosine of the half-angle of the cone. A threshold of
                    // 0.5 accepts paintings up to 60° off the camera's forward direction.
                    if (Vector3.Dot(camForward, dir) < painting.lookDotThreshold) continue;
                }

                if (useRaycastOcclusionCheck && dist > 0.0001f && IsOccluded(painting, camPos, toPainting / dist, dist))
                    continue;

                // The nearest painting is chosen by distance to the player, not to the camera.
                if (dToPlayerSqr < bestSqr)
                {
                    bestSqr = dToPlayerSqr;
                    _candidate = painting;
                }
            }
        }

        bool IsOccluded(PaintingInspectable painting, Vector3 origin, Vector3 dir, float dist)
        {
            // The ray stops 5 cm short of the painting's centre. Any hit on the painting's own
            // transform or a child of it counts as visible. If nothing is hit at all, the painting
            // also counts as visible, so a painting with no collider is never rejected. The
            // player's own collider (a camera behind the player) is no blocker: the ray goes on
            // from just inside it, where that collider is no longer hit.
            RaycastHit hit;
            // The distance already advanced along the ray. Each recast starts further out and is
            // shortened by the same amount, so it always ends at the same point.
            float start = 0f;
            do
            {
                if (!Physics.Raycast(origin + dir * start, dir, out hit, dist - 0.05f - start, occlusionMask, QueryTriggerInteraction.Ignore))
                    return false;
                // Moves 1 cm past the player hit, so the next cast starts beyond that surface.
                start += hit.distance + 0.01f;
            }
            while (player != null && hit.transform.IsChildOf(player));
            Transform t = hit.transform;
            var paintingTransform = painting.transform;
            // Walks up from the hit transform. Reaching the painting's root means the ray hit the
            // painting or one of its children.
            while (t != null)
            {
                if (t == paintingTransform) return false; // hit the painting itself (or its collider child)
                t = t.parent;
            }
            return true; // something else is in front
        }

        // --- Enter / exit ---

        public void EnterInspection(PaintingInspectable painting)
        {
            if (painting == null || _current != null) return;
            bool dying = TraumaManager.Instance != null && TraumaManager.Instance.currentTrauma >= 0.99f;
            bool respawning = Progression.GameProgressionManager.Instance != null
                && Progression.GameProgressionManager.Instance.IsRespawning;
            if (dying || respawning) return;

            // _current is set first, so Update switches to HandleInspectionInput from the next
            // frame on.
            _current = painting;
            _candidate = null;
            // The start time for the exit grace period.
            _enterUnscaledTime = Time.unscaledTime;
            promptUI.Hide();

            // The behaviours are frozen before the fade caches the renderers, and the eye visuals
            // fade over the same duration as the player.
            FreezePlayer(true);
            SetEyeVisualsSuppressed(true, playerFadeDuration);
            FadePlayer(false);

            // The painting's framing, either driven straight onto the rendering camera or onto the
            // inspection vcam.
            float aspect = targetCamera != null ? targetCamera.aspect : 16f / 9f;
            // The painting computes its framing from the aspect ratio. 16:9 is used only when no
            // camera exists.
            painting.GetCameraPose(out Vector3 inspectPos, out Quaternion inspectRot, aspect);

            if (directCameraOverride)
            {
                BeginDirectInspectionBlend(inspectPos, inspectRot, painting.cameraFieldOfView);
            }
            else
            {
                // The blend override is set before the priority change, so the brain's transition
                // to the vcam already uses it.
                ApplyBrainBlend();

                // Abort an in-flight return so the vcam isn't deactivated under the new inspection.
                if (_returnRoutine != null)
                {
                    StopCoroutine(_returnRoutine);
                    _returnRoutine = null;
                }

                inspectionCamera.gameObject.SetActive(true);
                // Place the vcam on the painting's framing so the brain blends onto it.
                inspectionCamera.transform.SetPositionAndRotation(inspectPos, inspectRot);
                // Lens is read as a value, changed, and assigned back so the new field of view
                // takes effect.
                var lens = inspectionCamera.Lens;
                lens.FieldOfView = painting.cameraFieldOfView;
                inspectionCamera.Lens = lens;
                // Raising the priority is what makes the brain blend onto the vcam.
                inspectionCamera.Priority = inspectionPriority;
            }

            if (painting.animator != null && !string.IsNullOrEmpty(painting.inspectAnimatorTrigger))
                painting.animator.SetTrigger(painting.inspectAnimatorTrigger);

            painting.onInspectStart?.Invoke();
            // The hint depends on the painting's reveal state; see InspectionHint.
            inspectionUI.Show(painting.title, painting.bodyText, InspectionHint(painting));

            if (logStateChanges) Debug.Log($"[PaintingInspection] Enter '{painting.name}'", painting);
        }

        public void ExitInspection()
        {
            if (_current == null) return;
            var painting = _current;
            // Cleared before anything else, so the deactivation coroutine sees no inspection and
            // Update returns to candidate search.
            _current = null;

            if (directCameraOverride)
            {
                // On this path the player visuals come back only when the return blend completes.
                BeginDirectReturnBlend();
            }
            else
            {
                inspectionCamera.Priority = restingPriority;

                // A coroutine cannot start on an inactive or disabled behaviour, so the vcam is
                // switched off at once instead.
                if (isActiveAndEnabled)
                {
                    if (_returnRoutine != null) StopCoroutine(_returnRoutine);
                    _returnRoutine = StartCoroutine(DeactivateInspectionCamAfterBlend());
                }
                else
                {
                    inspectionCamera.gameObject.SetActive(false);
                }

                // On the vcam path the player is restored immediately while the brain blends back.
                RestorePlayerVisuals();
            }

            if (painting != null)
            {
                if (painting.animator != null && !string.IsNullOrEmpty(painting.exitAnimatorTrigger))
                    painting.animator.SetTrigger(painting.exitAnimatorTrigger);
                painting.onInspectEnd?.Invoke();
            }

            inspectionUI.Hide();
            if (logStateChanges) Debug.Log("[PaintingInspection] Exit");
        }

        IEnumerator DeactivateInspectionCamAfterBlend()
        {
            // Waits past the brain's blend before switching the vcam off. For example, 0.9 s
            // becomes 1.05 s of unscaled time.
            float t = blendDuration + 0.15f;
            while (t > 0f)
            {
                t -= Time.unscaledDeltaTime;
                yield return null;
            }

            // Only deactivate if we didn't enter a different inspection in the meantime.
            if (_current == null && inspectionCamera != null)
                inspectionCamera.gameObject.SetActive(false);
            _returnRoutine = null;
        }

        void BeginDirectInspectionBlend(Vector3 targetPos, Quaternion targetRot, float targetFov)
        {
            // With no camera nothing moves, but EnterInspection still freezes the player and shows
            // the panel.
            if (targetCamera == null) return;

            // A running blend is stopped and the new one starts from the camera's present pose, so
            // re-entering mid-return continues without a jump.
            if (_directBlendRoutine != null) StopCoroutine(_directBlendRoutine);
            if (_returnRoutine != null)
            {
                StopCoroutine(_returnRoutine);
                _returnRoutine = null;
            }
            // Only one camera path runs at a time, so the vcam is kept off here.
            if (inspectionCamera != null)
                inspectionCamera.gameObject.SetActive(false);

            if (!_hasStoredCameraState)
            {
                _storedCameraPosition = targetCamera.transform.position;
                _storedCameraRotation = targetCamera.transform.rotation;
                _storedCameraFov = targetCamera.fieldOfView;
                _storedBrainEnabled = _brain != null && _brain.enabled;
                _hasStoredCameraState = true;
            }

            // The brain is disabled so it stops writing the camera transform while the coroutine
            // drives it.
            if (_brain != null) _brain.enabled = false;
            _directBlendRoutine = StartCoroutine(BlendRenderingCamera(
                targetCamera.transform.position,
                targetCamera.transform.rotation,
                targetCamera.fieldOfView,
                targetPos,
                targetRot,
                targetFov,
                null));
        }

        void BeginDirectReturnBlend()
        {
            // With no camera there is nothing to blend, so the player and brain are restored at
            // once.
            if (targetCamera == null)
            {
                RestorePlayerVisuals();
                if (_brain != null) _brain.enabled = _storedBrainEnabled;
                return;
            }

            // Stopping the inspect blend loses no callback, because that blend passes null.
            if (_directBlendRoutine != null) StopCoroutine(_directBlendRoutine);
            // Blends from wherever the camera is now, even mid-inspect-blend, back to the stored
            // gameplay pose. The callback re-enables the brain, clears the stored state and
            // restores the player.
            _directBlendRoutine = StartCoroutine(BlendRenderingCamera(
                targetCamera.transform.position,
                targetCamera.transform.rotation,
                targetCamera.fieldOfView,
                _storedCameraPosition,
                _storedCameraRotation,
                _storedCameraFov,
                () =>
                {
                    if (_brain != null) _brain.enabled = _storedBrainEnabled;
                    _hasStoredCameraState = false;
                    RestorePlayerVisuals();
                }));
        }

        /// <summary>
        /// Eases position, rotation and field of view with SmoothStep over unscaled time, so a
        /// paused timescale does not stall it. For example, with a duration of 0.9 s and 0.225 s
        /// elapsed, x = 0.25 and t = 3x² − 2x³ ≈ 0.156.
        /// </summary>
        IEnumerator BlendRenderingCamera(
            Vector3 fromPos,
            Quaternion fromRot,
            float fromFov,
            Vector3 toPos,
            Quaternion toRot,
            float toFov,
            System.Action onComplete)
        {
            float duration = Mathf.Max(0.01f, blendDuration);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
                targetCamera.transform.SetPositionAndRotation(
                    Vector3.LerpUnclamped(fromPos, toPos, t),
                    Quaternion.SlerpUnclamped(fromRot, toRot, t));
                targetCamera.fieldOfView = Mathf.LerpUnclamped(fromFov, toFov, t);
                yield return null;
            }

            // Snaps exactly onto the target, because the last frame can leave t short of 1.
            targetCamera.transform.SetPositionAndRotation(toPos, toRot);
            targetCamera.fieldOfView = toFov;
            // The handle is cleared before the callback runs, so the callback sees no running
            // blend.
            _directBlendRoutine = null;
            onComplete?.Invoke();
        }

        // Emergency reset (death/respawn): snap back to gameplay immediately, no animation.
        public void ForceRestoreState()
        {
            _current = null;
            _candidate = null;
            if (_returnRoutine != null)
            {
                StopCoroutine(_returnRoutine);
                _returnRoutine = null;
            }
            if (_directBlendRoutine != null)
            {
                StopCoroutine(_directBlendRoutine);
                _directBlendRoutine = null;
            }
            if (_playerFadeRoutine != null)
            {
                StopCoroutine(_playerFadeRoutine);
                _playerFadeRoutine = null;
            }
            // Renderers and camera are restored before unfreezing. The camera is restored only
            // when a pose was stored.
            RestorePlayerRenderersImmediate();
            RestoreDirectCameraImmediate();
            if (inspectionCamera != null)
            {
                inspectionCamera.Priority = restingPriority;
                inspectionCamera.gameObject.SetActive(false);
            }
            // SetEyeVisualsSuppressed is passed 0, so the eye visuals return with no fade.
            FreezePlayer(false);
            SetEyeVisualsSuppressed(false, 0f);
            if (promptUI != null) promptUI.Hide();
            if (inspectionUI != null) inspectionUI.HideImmediate();
            if (logStateChanges) Debug.Log("[PaintingInspection] ForceRestoreState");
        }

        /// <summary>
        /// Snaps straight to the stored pose and restores the brain's previous enabled state. It
        /// does nothing if no pose was stored.
        /// </summary>
        void RestoreDirectCameraImmediate()
        {
            if (!_hasStoredCameraState || targetCamera == null) return;

            targetCamera.transform.SetPositionAndRotation(_storedCameraPosition, _storedCameraRotation);
            targetCamera.fieldOfView = _storedCameraFov;
            if (_brain != null) _brain.enabled = _storedBrainEnabled;
            _hasStoredCameraState = false;
        }

        // --- Input ---

        void HandleInspectionInput()
        {
            // During the grace period both the reveal key and the exit inputs are ignored.
            if (Time.unscaledTime - _enterUnscaledTime < exitGracePeriod)
                return;

            // The painting's reveal key restores its colour without leaving the inspection.
            if (_current != null && _current.ShouldConsumeRevealKey && WasPressed(_current.revealKey))
            {
                // The hint switches to "Color restored" on success. Otherwise it keeps the regular
                // hint.
                bool revealed = _current.TryRevealColor();
                inspectionUI.SetHint(revealed ? "Color restored" : InspectionHint(_current));
                return; // Reserved key only reveals; it does NOT exit.
            }

            bool exit = false;
            // Any key here includes the interact key, and also the reveal key when the painting
            // does not consume it.
            if (exitOnAnyKey && Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame)
                exit = true;

            var mouse = Mouse.current;
            if (mouse != null)
            {
                if (exitOnRightClick && mouse.rightButton.wasPressedThisFrame) exit = true;
                if (exitOnMiddleClick && mouse.middleButton.wasPressedThisFrame) exit = true;
            }

            if (exit) ExitInspection();
        }

        void FreezePlayer(bool freeze)
        {
            if (freeze)
            {
                // A re-entry during the return blend finds the player still frozen: the behaviours
                // recorded then stay recorded, so the next unfreeze turns them back on.
                if (!_playerFrozen) _frozen.Clear();
                if (disableDuringInspection != null)
                {
                    foreach (var b in disableDuringInspection)
                    {
                        // Behaviours already disabled by others are skipped and not recorded, so
                        // unfreezing leaves them disabled.
                        if (b == null || !b.enabled) continue;
                        b.enabled = false;
                        _frozen.Add(b);
                    }
                }
                // True only when at least one behaviour was actually disabled.
                _playerFrozen = _frozen.Count > 0;
            }
            else
            {
                foreach (var b in _frozen) if (b != null) b.enabled = true;
                _frozen.Clear();
                _playerFrozen = false;
            }
        }

        /// <summary>
        /// Repeated calls with the same state are ignored. TraumaManager takes priority, and the
        /// overlay is used only when no TraumaManager exists; the overlay receives no fade
        /// duration.
        /// </summary>
        void SetEyeVisualsSuppressed(bool suppressed, float fadeDuration)
        {
            if (_eyeVisualsSuppressed == suppressed) return;
            _eyeVisualsSuppressed = suppressed;

            if (TraumaManager.Instance != null)
            {
                TraumaManager.Instance.SetVisualsSuppressed(suppressed, fadeDuration);
            }
            else if (CameraEyeOverlay.Instance != null)
            {
                CameraEyeOverlay.Instance.SetVisualsSuppressed(suppressed);
            }
        }

        /// <summary>
        /// An assigned inspectionFont overrides the UI's font. Otherwise a resolved default is set
        /// only when the UI has no font of its own.
        /// </summary>
        void ConfigurePromptUI()
        {
            if (promptUI == null) return;

            if (inspectionFont != null) promptUI.defaultFont = inspectionFont;
            else if (promptUI.defaultFont == null) promptUI.defaultFont = InteractionUIManager.ResolveDehutiAltBookFont();

            if (promptStyleProfile != null) promptUI.styleProfile = promptStyleProfile;
            promptUI.ApplyStyle();
        }

        void ConfigureInspectionUI()
        {
            if (inspectionUI == null) return;

            if (inspectionFont != null) inspectionUI.defaultFont = inspectionFont;
            else if (inspectionUI.defaultFont == null) inspectionUI.defaultFont = InteractionUIManager.ResolveDehutiAltBookFont();

            // The style profile is replaced only when one is assigned here.
            if (inspectionStyleProfile != null) inspectionUI.styleProfile = inspectionStyleProfile;
            inspectionUI.typewriter = useTypewriter;
            inspectionUI.typewriterSpeed = typewriterSpeed;
            inspectionUI.ApplyStyle();
        }

        /// <summary>
        /// Fades the player back in, re-enables the frozen behaviours and lifts the eye suppression
        /// over the fade duration.
        /// </summary>
        void RestorePlayerVisuals()
        {
            FadePlayer(true);
            FreezePlayer(false);
            SetEyeVisualsSuppressed(false, playerFadeDuration);
        }

        void FadePlayer(bool visible)
        {
            // Does nothing when fading is turned off or there is no player.
            if (!fadePlayerDuringInspection || player == null) return;

            // Only one fade may write alpha at a time, so a running fade is stopped before a new
            // one starts.
            if (_playerFadeRoutine != null) StopCoroutine(_playerFadeRoutine);

            // Materials are cached and made transparent only on a fade-out with an empty cache. A
            // fade-in with an empty cache animates nothing and ends in a restore of an empty list.
            if (!visible && _playerRendererStates.Count == 0)
                CachePlayerRenderers();

            _playerFadeRoutine = StartCoroutine(FadePlayerRoutine(visible ? 1f : playerHiddenAlpha, visible));
        }

        /// <summary>
        /// Includes inactive renderers. It skips renderers that TraumaManager reports as body-eye
        /// renderers, so their visuals stay under its control.
        /// </summary>
        void CachePlayerRenderers()
        {
            _playerRendererStates.Clear();
            var trauma = TraumaManager.Instance;
            var renderers = player.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (r == null) continue;
                if (trauma != null && trauma.IsBodyEyeRenderer(r.transform)) continue;

                // Stores the shared materials before the instancing below, so the restore can put
                // the originals back.
                _playerRendererStates.Add(new PlayerRendererState
                {
                    renderer = r,
                    originalMaterials = r.sharedMaterials,
                    wasEnabled = r.enabled
                });

                // materials creates instances, so the fade only changes this player's materials.
                var mats = r.materials;
                foreach (var mat in mats)
                    PrepareTransparentMaterial(mat);
            }
        }

        /// <summary>
        /// A fade-in always starts from playerHiddenAlpha, not from the current alpha. For example,
        /// with a hidden alpha of 0.2 and t = 0.5, alpha = 0.6.
        /// </summary>
        IEnumerator FadePlayerRoutine(float targetAlpha, bool restoreAtEnd)
        {
            float duration = Mathf.Max(0.01f, playerFadeDuration);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
                float alpha = restoreAtEnd ? Mathf.Lerp(playerHiddenAlpha, 1f, t) : Mathf.Lerp(1f, targetAlpha, t);
                SetPlayerAlpha(alpha);
                yield return null;
            }

            SetPlayerAlpha(targetAlpha);
            // A completed fade-in puts the original materials back. A fade-out to near zero
            // disables the renderers as well.
            if (restoreAtEnd) RestorePlayerRenderersImmediate();
            else if (targetAlpha <= 0.001f) DisablePlayerRenderers();
            _playerFadeRoutine = null;
        }

        void DisablePlayerRenderers()
        {
            for (int i = 0; i < _playerRendererStates.Count; i++)
            {
                var renderer = _playerRendererStates[i].renderer;
                if (renderer != null) renderer.enabled = false;
            }
        }

        /// <summary>
        /// Each renderer is first reset to its recorded enabled state, which undoes
        /// DisablePlayerRenderers when a fade-in starts. Its instanced materials then get the
        /// alpha.
        /// </summary>
        void SetPlayerAlpha(float alpha)
        {
            for (int i = 0; i < _playerRendererStates.Count; i++)
            {
                var renderer = _playerRendererStates[i].renderer;
                if (renderer == null) continue;
                renderer.enabled = _playerRendererStates[i].wasEnabled;
                var mats = renderer.materials;
                foreach (var mat in mats)
                    SetMaterialAlpha(mat, alpha);
            }
        }

        void RestorePlayerRenderersImmediate()
        {
            for (int i = 0; i < _playerRendererStates.Count; i++)
            {
                var state = _playerRendererStates[i];
                if (state.renderer == null) continue;
                // Putting the shared materials back drops the transparent instances, which are then
                // destroyed. This resets the surface settings and alpha together.
                var instances = state.renderer.sharedMaterials;
                state.renderer.sharedMaterials = state.originalMaterials;
                foreach (var mat in instances)
                    if (mat != null && System.Array.IndexOf(state.originalMaterials, mat) < 0) Destroy(mat);
                state.renderer.enabled = state.wasEnabled;
            }
            // The cache is cleared so the next fade-out instances fresh materials.
            _playerRendererStates.Clear();
        }

        /// <summary>
        /// Switches a material to alpha blending. Properties the shader lacks are skipped, but the
        /// keywords and the transparent render queue are set in every case.
        /// </summary>
        static void PrepareTransparentMaterial(Material mat)
        {
            if (mat == null) return;
            if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f); // URP Lit transparent
            if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", 5f); // SrcAlpha
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", 10f); // OneMinusSrcAlpha
            if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
            if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 0f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        /// <summary>
        /// Writes alpha into _BaseColor and _Color, whichever the material has, keeping each
        /// colour's RGB.
        /// </summary>
        static void SetMaterialAlpha(Material mat, float alpha)
        {
            if (mat == null) return;
            if (mat.HasProperty("_BaseColor"))
            {
                var c = mat.GetColor("_BaseColor");
                c.a = alpha;
                mat.SetColor("_BaseColor", c);
            }
            if (mat.HasProperty("_Color"))
            {
                var c = mat.GetColor("_Color");
                c.a = alpha;
                mat.SetColor("_Color", c);
            }
        }

        void ApplyBrainBlend()
        {
            // Does nothing when disabled, when there is no brain, or when an override is already
            // in place.
            if (!overrideBrainBlend || _brain == null || _blendOverridden) return;
            _originalBlend = _brain.DefaultBlend;
            _brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, blendDuration);
            _blendOverridden = true;
        }

        void RestoreBrainBlend()
        {
            if (!_blendOverridden || _brain == null) return;
            _brain.DefaultBlend = _originalBlend;
            _blendOverridden = false;
        }

        /// <summary>
        /// Returns false when there is no keyboard or the key is Key.None.
        /// </summary>
        static bool WasPressed(Key key)
        {
            var kb = Keyboard.current;
            return kb != null && key != Key.None && kb[key].wasPressedThisFrame;
        }

        /// <summary>
        /// Prefers the painting's reveal hint, then "Color restored" for a painting that is already
        /// revealed, then the close hint.
        /// </summary>
        string InspectionHint(PaintingInspectable painting)
        {
            if (painting != null && painting.CanShowRevealPrompt)
                return painting.CurrentRevealHint;

            if (painting != null && painting.allowColorReveal && painting.isRevealed)
                return "Color restored";

            return ExitHint();
        }

        /// <summary>
        /// The wording follows exitOnAnyKey only.
        /// </summary>
        string ExitHint()
        {
            if (!exitOnAnyKey) return "Press Esc to close";
            return "Press any key to close";
        }
    }
}
