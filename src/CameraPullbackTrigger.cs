/*
 * Moves a Cinemachine camera into an alternate framing while the player is inside a trigger
 * volume, then blends it back afterwards. Entering the collider captures a PullbackState of start
 * and target values for each enabled channel (follow offset, FOV, dutch, aim local position), and
 * a coroutine blends between them. Rotation toward a look-at point or by a yaw/pitch offset is
 * instead applied after each Cinemachine camera update. Leaving the volume, a timer or an external
 * call runs the reverse blend, first retargeting start values from CameraRigBaseline so that
 * channels another box still drives are left alone. Every enabled instance sits in a static set,
 * so ResetAllToBase can cancel all of them at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Unity.Cinemachine;
using StarterAssets;

/// <summary>
/// Scripts with a lower execution order run their Update-family callbacks before this one.
/// </summary>
[DefaultExecutionOrder(10900)]
[RequireComponent(typeof(Collider))]
public class CameraPullbackTrigger : MonoBehaviour
{
    /// <summary>
    /// Holds every enabled instance: added in OnEnable, removed in OnDisable and OnDestroy, and
    /// walked by ResetAllToBase.
    /// </summary>
    private static readonly HashSet<CameraPullbackTrigger> Active = new HashSet<CameraPullbackTrigger>();

    [Header("Trigger")]
    public string playerTag = "Player";
    /// <summary>
    /// With triggerOnce set, OnTriggerEnter ignores entries after the first until
    /// ForceResetImmediate clears _hasTriggered.
    /// </summary>
    public bool triggerOnce = false;
    public bool debugLogs = false;

    [Tooltip("Assigne-le pour cibler une caméra précise ; sinon résolu automatiquement dans la scène.")]
    public CinemachineFollow cinemachineFollowOverride;

    [Header("Recul / hauteur caméra (FollowOffset)")]
    [Tooltip("Anime la distance et la hauteur de la caméra via CinemachineFollow.FollowOffset.")]
    public bool adjustFollowOffset = true;

    [Tooltip("Recul en Z (négatif = plus loin derrière), hauteur en Y (positif = plus haut), latéral en X.")]
    public Vector3 followOffsetChange = new Vector3(0f, 6f, -10f);

    [Tooltip("ON = s'ajoute à l'offset actuel (recul relatif). OFF = valeur absolue.")]
    public bool useRelativeFollowOffset = true;

    [Header("Inclinaison / regard (offset rotation)")]
    [Tooltip("Applique un offset de rotation caméra (X=yaw, Y=pitch). Pitch positif = regarde vers le haut.")]
    public bool applyRotationOffset = true;
    [Tooltip("X = yaw (gauche/droite), Y = pitch (haut/bas, positif = vers le haut).")]
    public Vector2 rotationOffset = new Vector2(0f, 12f);

    [Header("Cible à viser (optionnel)")]
    [Tooltip("Si assigné, la caméra vise directement ce point (ex: le sommet de la chapelle) au lieu d'un simple offset.")]
    public bool useLookAtTarget = false;
    public Transform lookAtTarget;

    [Header("FOV (optionnel)")]
    public bool adjustFov = false;
    public float targetFov = 55f;
    public CinemachineCamera cinemachineCameraOverride;
    /// <summary>
    /// When true, targetFov is added to the captured FOV, so 55 on a 40 degree lens aims for 95.
    /// </summary>
    public bool useRelativeFov = false;

    [Header("Inclinaison écran / Dutch (optionnel)")]
    public bool adjustDutch = false;
    /// <summary>
    /// Always added to the captured dutch angle. Values within 0.0001 of zero leave the dutch
    /// channel off.
    /// </summary>
    public float dutchOffset = 8f;

    [Header("Décalage physique de la caméra (optionnel)")]
    [Tooltip("Décale la position locale du transform d'aim (ex: lever la caméra physiquement).")]
    public bool adjustAimLocalPosition = false;
    public string cameraAimObjectName = "PlayerFollowCamera";
    public Transform cameraAimTransformOverride;
    public Vector3 aimLocalPositionOffset = Vector3.zero;

    [Header("Vitesse / courbes")]
    public float transitionDuration = 1.2f;
    public AnimationCurve transitionCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Retour")]
    [Tooltip("Revient à l'état d'origine quand le joueur sort de la box.")]
    public bool returnOnExit = true;
    [Tooltip("Revient automatiquement après un délai même sans sortir.")]
    public bool returnAfterDelay = false;
    /// <summary>
    /// Negative delays are treated as zero.
    /// </summary>
    public float returnDelay = 3f;
    public float returnDuration = 1f;
    public AnimationCurve returnCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Joueur pendant la transition")]
    public bool lockLookDuringTransition = false;
    public bool lockMovementDuringTransition = false;

    [Header("Events")]
    public UnityEvent onPullbackStarted = new UnityEvent();
    public UnityEvent onPullbackFinished = new UnityEvent();
    public UnityEvent onReturnStarted = new UnityEvent();
    public UnityEvent onReturnFinished = new UnityEvent();

    private bool _hasTriggered;
    /// <summary>
    /// Set once the pullback blend reaches its end, and cleared when the return finishes or by
    /// Cleanup. BeginReturn checks it together with _state to decide whether there is anything to
    /// undo.
    /// </summary>
    private bool _isActive;
    private GameObject _currentPlayer;
    private ThirdPersonController _controller;
    /// <summary>
    /// Handle of the running pullback or return coroutine. Starting either one stops the other
    /// first, so only one blend writes the camera at a time.
    /// </summary>
    private Coroutine _routine;
    private Coroutine _returnDelayRoutine;
    /// <summary>
    /// Desired lock flags. RefreshLocks pushes both to the controller whenever they change.
    /// </summary>
    private bool _lookLockActive;
    private bool _moveLockActive;

    private bool _rotSubscribed;
    private bool _rotEnabled;
    /// <summary>
    /// Last t passed to Apply. OnCameraUpdated uses it as the slerp weight, so rotation follows the
    /// same curve as the other channels.
    /// </summary>
    private float _rotBlend;

    private bool _previewActive;
    private CinemachineFollow _previewFollow;

    /// <summary>
    /// Per-pullback snapshot. For each channel, a Has flag says whether Apply drives it, plus the
    /// start and target values it lerps between at t = 0 and t = 1.
    /// </summary>
    private sealed class PullbackState
    {
        public CinemachineFollow Follow;
        public bool HasFollow;
        public Vector3 StartFollow;
        public Vector3 TargetFollow;
        public ThirdPersonController Controller;
        public CinemachineCamera Camera;
        public bool HasFov;
        public float StartFov;
        public float TargetFov;
        public bool HasDutch;
        public float StartDutch;
        public float TargetDutch;
        public Transform Aim;
        public bool HasAimLocalPos;
        public Vector3 StartAimLocalPos;
        public Vector3 TargetAimLocalPos;
    }

    /// <summary>
    /// Non-null from a successful CaptureState until the return finishes or Cleanup runs.
    /// CaptureState also reads it to keep targets anchored to the framing from before this box
    /// acted.
    /// </summary>
    private PullbackState _state;

    /// <summary>
    /// Force toutes les box actives à rendre la main à Cinemachine immédiatement.
    /// </summary>
    public static void ResetAllToBase()
    {
        // Cleanup itself does not touch the set, so resetting each box while enumerating leaves
        // the collection unchanged.
        foreach (CameraPullbackTrigger box in Active)
        {
            if (box != null) box.ForceResetImmediate();
        }
    }

    /// <summary>
    /// Stops any blend, snaps driven channels back to their start values and clears the
    /// trigger-once latch, so the box can fire again.
    /// </summary>
    public void ForceResetImmediate()
    {
        Cleanup();
        _hasTriggered = false;
    }

    private void OnEnable()
    {
        Active.Add(this);
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor. Marking the collider
    /// as a trigger is what makes OnTriggerEnter and OnTriggerExit fire.
    /// </summary>
    private void Reset()
    {
        Collider col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
    }

    private void Awake()
    {
        Collider col = GetComponent<Collider>();
        // The warning only shows when debugLogs is on, because Warn is gated on it.
        if (col != null && !col.isTrigger)
        {
            Warn("Collider is not marked IsTrigger.");
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_hasTriggered && triggerOnce) return;
        if (!IsPlayer(other)) return;
        // The player object is stored before ResolveController so that the search can fall back to
        // the player's children when the collider has no ThirdPersonController parent.
        _currentPlayer = ResolvePlayerObject(other);
        ResolveController(other);
        _hasTriggered = true;
        BeginPullback();
    }

    private void OnTriggerExit(Collider other)
    {
        // Leaving only triggers a return when returnOnExit is set. Otherwise the framing stays
        // until the delay routine, an explicit BeginReturn or a reset undoes it.
        if (!returnOnExit) return;
        if (!IsPlayer(other)) return;
        BeginReturn();
    }

    private void OnDisable()
    {
        Active.Remove(this);
        // Restores start values and releases locks, so disabling a box mid-blend does not leave
        // the camera offset or the player locked.
        Cleanup();
    }

    private void OnDestroy()
    {
        Active.Remove(this);
        Cleanup();
    }

    public void BeginPullback()
    {
        // A pending delayed return is cancelled first so it cannot undo this new pullback.
        if (_returnDelayRoutine != null)
        {
            StopCoroutine(_returnDelayRoutine);
            _returnDelayRoutine = null;
        }
        // Stopping the current blend, even a return halfway through, lets the new pullback start
        // from the camera's present values, which CaptureState records as its start.
        if (_routine != null) StopCoroutine(_routine);
        _routine = StartCoroutine(PullbackRoutine());
    }

    public void BeginReturn()
    {
        // Nothing to undo when no pullback has finished and none has captured state.
        if (!_isActive && _state == null) return;
        if (_returnDelayRoutine != null)
        {
            StopCoroutine(_returnDelayRoutine);
            _returnDelayRoutine = null;
        }
        if (_routine != null) StopCoroutine(_routine);
        _routine = StartCoroutine(ReturnRoutine());
    }

    private IEnumerator PullbackRoutine()
    {
        // A null result means no channel could be driven, so nothing is blended and no events
        // fire.
        _state = CaptureState();
        if (_state == null)
        {
            Warn("Pull-back skipped: no camera target found.");
            yield break;
        }

        // CaptureState has just set _rotEnabled, so the camera listener is added only when a
        // look-at target or rotation offset is in use.
        if (_rotEnabled) SubscribeRotationOverride();
        onPullbackStarted?.Invoke();
        _lookLockActive = lockLookDuringTransition;
        _moveLockActive = lockMovementDuringTransition;
        RefreshLocks();

        // Runs t from 0 to 1. _isActive is set only after the blend completes, so a stop mid-way
        // leaves it false while _state stays set.
        yield return Blend(_state, false, Mathf.Max(0.01f, transitionDuration), transitionCurve);

        _isActive = true;

        _lookLockActive = false;
        _moveLockActive = false;
        RefreshLocks();

        onPullbackFinished?.Invoke();
        _routine = null;

        if (returnAfterDelay)
        {
            _returnDelayRoutine = StartCoroutine(ReturnAfterDelayRoutine(Mathf.Max(0f, returnDelay)));
        }
    }

    private IEnumerator ReturnAfterDelayRoutine(float delay)
    {
        // With a zero delay, the return starts in the same frame, before this coroutine would
        // first yield.
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }
        // Cleared before BeginReturn so that call does not stop this very coroutine.
        _returnDelayRoutine = null;
        BeginReturn();
    }

    private IEnumerator ReturnRoutine()
    {
        if (_state == null) yield break;

        onReturnStarted?.Invoke();
        // Only the look lock is set here. The movement lock keeps whatever value it had until the
        // end of the return clears both.
        _lookLockActive = lockLookDuringTransition;
        RefreshLocks();

        // Retargeting before the blend makes the reverse run from the camera's present values back
        // to the baseline, rather than to the start captured on entry.
        RetargetReturnToBaseline(_state);

        // With reverse set, Apply receives 1 - t, so the blend starts at the state's target values
        // and ends at its start values.
        yield return Blend(_state, true, Mathf.Max(0.01f, returnDuration), returnCurve);

        // The rotation listener is removed only after the blend, because it keeps reading
        // _rotBlend as it falls to zero.
        UnsubscribeRotationOverride();

        _isActive = false;
        _lookLockActive = false;
        _moveLockActive = false;
        RefreshLocks();
        CameraRigBaseline.MarkFramingInactive(this);
        // Clearing the state lets the next entry capture fresh values instead of anchoring to this
        // finished pullback.
        _state = null;
        onReturnFinished?.Invoke();
        _routine = null;
    }

    private void SubscribeRotationOverride()
    {
        if (_rotSubscribed) return;
        CinemachineCore.CameraUpdatedEvent.AddListener(OnCameraUpdated);
        _rotSubscribed = true;
    }

    private void UnsubscribeRotationOverride()
    {
        if (!_rotSubscribed) return;
        CinemachineCore.CameraUpdatedEvent.RemoveListener(OnCameraUpdated);
        _rotSubscribed = false;
    }

    /// <summary>
    /// Runs after Cinemachine writes the output camera, so the rotation set here overrides what
    /// Cinemachine produced for that update. It returns early while the blend weight is near zero.
    /// </summary>
    private void OnCameraUpdated(CinemachineBrain brain)
    {
        if (brain == null || brain.OutputCamera == null) return;

        bool applyPreviewDuringTransition = _previewActive;
        if (!applyPreviewDuringTransition && (!_rotEnabled || _rotBlend <= 0.0001f)) return;

        Camera cam = brain.OutputCamera;
        Transform camTransform = cam.transform;

        if (applyPreviewDuringTransition && adjustFollowOffset && _previewFollow != null)
        {
            Vector3 startOffset = _previewFollow.FollowOffset;
            Vector3 targetOffset = useRelativeFollowOffset ? startOffset + followOffsetChange : followOffsetChange;
            camTransform.position += targetOffset - startOffset;
        }

        if (_rotEnabled)
        {
            Quaternion startRot = camTransform.rotation;
            Quaternion targetRot = startRot;

            if (useLookAtTarget && lookAtTarget != null)
            {
                // The look-at rotation replaces Cinemachine's aim entirely. A target closer than
                // 0.01 units is ignored to avoid a zero-length direction.
                Vector3 toTarget = lookAtTarget.position - camTransform.position;
                if (toTarget.sqrMagnitude > 0.0001f)
                {
                    targetRot = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
                }
            }

            if (applyRotationOffset)
            {
                // The offset is multiplied on the right, so it turns the camera about its own axes
                // after any look-at.
                targetRot = targetRot * Quaternion.Euler(-rotationOffset.y, rotationOffset.x, 0f);
            }

            float blend = applyPreviewDuringTransition ? 1f : Mathf.Clamp01(_rotBlend);
            // At blend 0.5, the camera sits halfway between Cinemachine's rotation and the target
            // rotation.
            camTransform.rotation = Quaternion.SlerpUnclamped(startRot, targetRot, blend);
        }

        if (applyPreviewDuringTransition)
        {
            if (adjustDutch && Mathf.Abs(dutchOffset) > 0.0001f)
            {
                camTransform.Rotate(0f, 0f, -dutchOffset, Space.Self);
            }

            if (adjustFov)
            {
                cam.fieldOfView = useRelativeFov ? cam.fieldOfView + targetFov : targetFov;
            }
        }
    }

    private PullbackState CaptureState()
    {
        // Runs before any value below is read or written, so whatever baseline it records predates
        // this box's changes.
        CameraRigBaseline.EnsureCaptured();

        ThirdPersonController controller = ResolveController(null);
        Transform aim = ResolveAimTransform();
        // While this box's pullback or return still runs, its Start values hold the framing from
        // before it, so a new entry changes that framing again rather than the offset camera.
        PullbackState previous = _state;

        PullbackState state = new PullbackState
        {
            Controller = controller,
            Aim = aim
        };

        bool anyChannel = false;

        if (adjustFollowOffset)
        {
            state.Follow = ResolveFollow(aim);
            if (state.Follow != null)
            {
                state.HasFollow = true;
                state.StartFollow = state.Follow.FollowOffset;
                // Example: a return is halfway, the offset now reads (0, 5, -9) and
                // previous.StartFollow was (0, 2, -4). The target is then (0, 2, -4) + (0, 6, -10)
                // = (0, 8, -14), not (0, 11, -19).
                state.TargetFollow = useRelativeFollowOffset
                    ? (previous != null && previous.HasFollow ? previous.StartFollow : state.StartFollow) + followOffsetChange
                    : followOffsetChange;
                anyChannel = true;
            }
            else
            {
                Warn("adjustFollowOffset actif mais aucun CinemachineFollow trouvé.");
            }
        }

        // Rotation needs no captured value because OnCameraUpdated applies it each update. It
        // still counts as a channel, so a rotation-only box gets a state.
        _rotEnabled = applyRotationOffset || (useLookAtTarget && lookAtTarget != null);
        if (_rotEnabled) anyChannel = true;

        if (adjustFov || adjustDutch)
        {
            state.Camera = ResolveCamera(aim);
            // A found camera alone is not enough. FOV and dutch are each enabled by their own
            // flag.
            if (state.Camera != null && adjustFov)
            {
                state.HasFov = true;
                state.StartFov = state.Camera.Lens.FieldOfView;
                state.TargetFov = useRelativeFov ? (previous != null && previous.HasFov ? previous.StartFov : state.StartFov) + targetFov : targetFov;
                anyChannel = true;
            }

            if (state.Camera != null && adjustDutch && Mathf.Abs(dutchOffset) > 0.0001f)
            {
                state.HasDutch = true;
                state.StartDutch = state.Camera.Lens.Dutch;
                state.TargetDutch = (previous != null && previous.HasDutch ? previous.StartDutch : state.StartDutch) + dutchOffset;
                anyChannel = true;
            }
        }

        // Needs an aim transform. With none found, the channel is skipped without a warning.
        if (adjustAimLocalPosition && aim != null)
        {
            state.HasAimLocalPos = true;
            state.StartAimLocalPos = aim.localPosition;
            state.TargetAimLocalPos = (previous != null && previous.HasAimLocalPos ? previous.StartAimLocalPos : state.StartAimLocalPos) + aimLocalPositionOffset;
            anyChannel = true;
        }

        // With no channel there is nothing to animate, and the rig baseline is not marked.
        if (!anyChannel) return null;

        // Reports which channels this box now drives. RetargetReturnToBaseline later asks
        // CameraRigBaseline whether another box also drives each one.
        CameraRigBaseline.MarkFramingActive(
            this,
            state.HasFollow,
            state.HasFov,
            state.HasDutch,
            state.HasAimLocalPos);

        return state;
    }

    private void RetargetReturnToBaseline(PullbackState s)
    {
        if (s == null) return;

        if (s.HasFollow)
        {
            // When another box still drives the follow offset, this return drops the channel and
            // leaves the offset to that box.
            if (CameraRigBaseline.HasOtherFollowOffsetOwner(this))
            {
                s.HasFollow = false;
            }
            else if (CameraRigBaseline.TryGetFollowOffset(out Vector3 baseFollow))
            {
                // Start becomes the baseline and Target the live offset, so the reversed blend
                // moves from where the camera is now to the baseline. Without a baseline, the
                // captured values are kept.
                s.StartFollow = baseFollow;
                s.TargetFollow = s.Follow != null ? s.Follow.FollowOffset : s.TargetFollow;
            }
        }

        if (s.HasFov)
        {
            if (CameraRigBaseline.HasOtherFovOwner(this))
            {
                s.HasFov = false;
            }
            else if (CameraRigBaseline.TryGetFov(out float baseFov))
            {
                s.StartFov = baseFov;
                s.TargetFov = s.Camera != null ? s.Camera.Lens.FieldOfView : s.TargetFov;
            }
        }

        if (s.HasDutch)
        {
            if (CameraRigBaseline.HasOtherDutchOwner(this))
            {
                s.HasDutch = false;
            }
            else if (CameraRigBaseline.TryGetDutch(out float baseDutch))
            {
                s.StartDutch = baseDutch;
                s.TargetDutch = s.Camera != null ? s.Camera.Lens.Dutch : s.TargetDutch;
            }
        }

        if (s.HasAimLocalPos)
        {
            if (CameraRigBaseline.HasOtherAimLocalPositionOwner(this))
            {
                s.HasAimLocalPos = false;
            }
            else if (CameraRigBaseline.TryGetAimLocalPosition(out Vector3 baseAim))
            {
                s.StartAimLocalPos = baseAim;
                s.TargetAimLocalPos = s.Aim != null ? s.Aim.localPosition : s.TargetAimLocalPos;
            }
        }

        // Reported again with the reduced flags, so channels dropped above are no longer marked
        // for this box.
        CameraRigBaseline.MarkFramingActive(
            this,
            s.HasFollow,
            s.HasFov,
            s.HasDutch,
            s.HasAimLocalPos);
    }

    /// <summary>
    /// Steps once per frame. At 0.3 s into a 1.2 s duration, the curve is sampled at 0.25. The
    /// final Apply after the loop lands exactly on 0 or 1, even if the last frame or the curve's
    /// end stops short.
    /// </summary>
    private IEnumerator Blend(PullbackState s, bool reverse, float duration, AnimationCurve curve)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = EvaluateCurve(curve, elapsed / duration);
            Apply(s, reverse ? 1f - t : t);
            yield return null;
        }

        Apply(s, reverse ? 0f : 1f);
    }

    /// <summary>
    /// Lerps are unclamped, so curves that overshoot past 0 or 1 push values beyond start and
    /// target.
    /// </summary>
    private void Apply(PullbackState s, float t)
    {
        _rotBlend = t;

        if (s.HasFollow && s.Follow != null)
        {
            s.Follow.FollowOffset = Vector3.LerpUnclamped(s.StartFollow, s.TargetFollow, t);
        }

        if (s.HasFov && s.Camera != null)
        {
            // The lens is read, changed and assigned back as a whole.
            LensSettings lens = s.Camera.Lens;
            lens.FieldOfView = Mathf.LerpUnclamped(s.StartFov, s.TargetFov, t);
            s.Camera.Lens = lens;
        }

        if (s.HasDutch && s.Camera != null)
        {
            LensSettings lens = s.Camera.Lens;
            lens.Dutch = Mathf.LerpUnclamped(s.StartDutch, s.TargetDutch, t);
            s.Camera.Lens = lens;
        }

        if (s.HasAimLocalPos && s.Aim != null)
        {
            s.Aim.localPosition = Vector3.LerpUnclamped(s.StartAimLocalPos, s.TargetAimLocalPos, t);
        }
    }

    /// <summary>
    /// Checks the override first, then a CinemachineFollow on the aim object, then any one in the
    /// scene. With several in the scene, the fallback may return any of them.
    /// </summary>
    private CinemachineFollow ResolveFollow(Transform aim)
    {
        if (cinemachineFollowOverride != null) return cinemachineFollowOverride;
        if (aim != null && aim.TryGetComponent(out CinemachineFollow follow)) return follow;
        return FindAnyObjectByType<CinemachineFollow>();
    }

    private CinemachineCamera ResolveCamera(Transform aim)
    {
        if (cinemachineCameraOverride != null) return cinemachineCameraOverride;
        if (aim != null && aim.TryGetComponent(out CinemachineCamera cam)) return cam;
        return FindAnyObjectByType<CinemachineCamera>();
    }

    /// <summary>
    /// Checks the override, then a GameObject found by name, then Camera.main's transform. Returns
    /// null when none exists.
    /// </summary>
    private Transform ResolveAimTransform()
    {
        if (cameraAimTransformOverride != null) return cameraAimTransformOverride;

        if (!string.IsNullOrEmpty(cameraAimObjectName))
        {
            GameObject aimObj = GameObject.Find(cameraAimObjectName);
            if (aimObj != null) return aimObj.transform;
        }

        Camera mainCam = Camera.main;
        return mainCam != null ? mainCam.transform : null;
    }

    /// <summary>
    /// Caches the first controller found. Later calls return it without searching again, even with
    /// a different hint.
    /// </summary>
    private ThirdPersonController ResolveController(Component hint)
    {
        if (_controller != null) return _controller;

        if (hint != null)
        {
            _controller = hint.GetComponentInParent<ThirdPersonController>();
            if (_controller != null) return _controller;
        }

        if (_currentPlayer != null)
        {
            _controller = _currentPlayer.GetComponentInChildren<ThirdPersonController>();
            if (_controller != null) return _controller;
        }

        _controller = FindAnyObjectByType<ThirdPersonController>();
        return _controller;
    }

    private GameObject ResolvePlayerObject(Collider other)
    {
        if (other == null) return null;

        ThirdPersonController controller = other.GetComponentInParent<ThirdPersonController>();
        if (controller != null) return controller.gameObject;

        CharacterController cc = other.GetComponentInParent<CharacterController>();
        if (cc != null) return cc.gameObject;

        return other.transform.root != null ? other.transform.root.gameObject : other.gameObject;
    }

    /// <summary>
    /// An empty tag makes any collider count as the player. Otherwise the collider's tag, its
    /// root's tag, or a ThirdPersonController or CharacterController above it each qualify, so an
    /// untagged object carrying either component also triggers the box.
    /// </summary>
    private bool IsPlayer(Collider other)
    {
        if (other == null) return false;
        if (string.IsNullOrEmpty(playerTag)) return true;
        if (other.CompareTag(playerTag)) return true;
        if (other.transform.root != null && other.transform.root.CompareTag(playerTag)) return true;
        if (other.GetComponentInParent<ThirdPersonController>() != null) return true;
        if (other.GetComponentInParent<CharacterController>() != null) return true;
        return false;
    }

    private void RefreshLocks()
    {
        // Does nothing when no controller can be found.
        ThirdPersonController controller = ResolveController(null);
        if (controller == null) return;

        controller.SetMovementInputLocked(_moveLockActive);
        controller.SetCameraLookLocked(_lookLockActive);
    }

    private void Cleanup()
    {
        if (_routine != null)
        {
            StopCoroutine(_routine);
            _routine = null;
        }
        if (_returnDelayRoutine != null)
        {
            StopCoroutine(_returnDelayRoutine);
            _returnDelayRoutine = null;
        }

        if (_state != null)
        {
            // Apply at 0 puts every driven channel back to its start values, which are the
            // baseline values once RetargetReturnToBaseline has run.
            Apply(_state, 0f);
        }

        _rotBlend = 0f;
        UnsubscribeRotationOverride();

        _lookLockActive = false;
        _moveLockActive = false;
        RefreshLocks();

        CameraRigBaseline.MarkFramingInactive(this);

        _state = null;
        _isActive = false;
    }

    private static float EvaluateCurve(AnimationCurve curve, float t)
    {
        // Clamping makes overshooting elapsed time sample the curve at 1. A null or keyless curve
        // falls back to linear.
        t = Mathf.Clamp01(t);
        if (curve == null || curve.length <= 0) return t;
        return curve.Evaluate(t);
    }

    private void Warn(string message)
    {
        // Logs only when debugLogs is on.
        if (debugLogs) Debug.LogWarning($"[CameraPullbackTrigger] {message}", this);
    }

    private void OnDrawGizmosSelected()
    {
        Collider col = GetComponent<Collider>();
        if (col is BoxCollider box)
        {
            // Drawing in local space lets the box follow the object's rotation and scale. The
            // matrix is reset afterwards so other gizmos are unaffected.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = new Color(0.35f, 0.8f, 1f, 0.18f);
            Gizmos.DrawCube(box.center, box.size);
            Gizmos.color = new Color(0.35f, 0.8f, 1f, 0.7f);
            Gizmos.DrawWireCube(box.center, box.size);
            Gizmos.matrix = Matrix4x4.identity;
        }
        else if (col is SphereCollider sphere)
        {
            Gizmos.color = new Color(0.35f, 0.8f, 1f, 0.35f);
            // The radius is scaled by the largest world scale axis, matching how a sphere collider
            // grows under non-uniform scale.
            Gizmos.DrawWireSphere(transform.TransformPoint(sphere.center), sphere.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.y, transform.lossyScale.z));
        }

        if (lookAtTarget != null)
        {
            Gizmos.color = new Color(0.35f, 0.8f, 1f, 0.9f);
            Gizmos.DrawLine(transform.position, lookAtTarget.position);
            Gizmos.DrawWireSphere(lookAtTarget.position, 0.4f);
        }
    }
}
