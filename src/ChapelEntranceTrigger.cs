/*
 * Runs a scripted chapel-entry beat when the player enters this trigger. On the first entry it can
 * slow or briefly stop the player, fade in music, shake the camera and call the giant eye's open
 * and mad-mode methods. When reorientCamera is on, an entry also starts
 * CameraReorientationRoutine: it blends the StarterAssets controller's yaw/pitch (or, with no
 * controller, a plain transform) toward a look target, with optional lens, follow-offset and
 * aim-position changes. It then waits for OnTriggerExit or a delay and blends back to the origin
 * it saved. Movement, look and sprint locks are kept as separate flags that RefreshControllerLocks
 * combines. A static set of enabled instances lets ResetAllToBase snap every trigger back at once.
 */
using System.Collections;
using System.Collections.Generic;
using StarterAssets;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Placeable chapel entrance beat for SN Project.
/// Works with StarterAssets ThirdPersonController / Cinemachine, with fallbacks
/// for plain Unity cameras.
/// </summary>
[RequireComponent(typeof(Collider))]
[DefaultExecutionOrder(11000)]
public class ChapelEntranceTrigger : MonoBehaviour
{
    // ==============
    // === RESET-PROOF STATE ===
    // ==============
    private static readonly HashSet<ChapelEntranceTrigger> Active =
        new HashSet<ChapelEntranceTrigger>();

    /// <summary>
    /// Gates every Warn call; with it off, the messages about skipped steps are silent.
    /// </summary>
    public bool debugLogs;

    /// <summary>
    /// Pairs with the removal in OnDisable and OnDestroy, so ResetAllToBase reaches only enabled
    /// instances; the HashSet makes a repeated enable harmless.
    /// </summary>
    void OnEnable()
    {
        Active.Add(this);
    }

    /// <summary>
    /// The null check uses Unity's overloaded comparison, so an entry whose object is already
    /// destroyed is skipped rather than called.
    /// </summary>
    public static void ResetAllToBase()
    {
        foreach (ChapelEntranceTrigger t in Active)
        {
            if (t != null) t.ForceResetImmediate();
        }
    }

    /// <summary>
    /// Stops all running work, then writes the saved origin back instantly if a turn was running or
    /// holding. Framing is applied at t = 0 of the origin record, which is its pre-entry start
    /// values. The controller's base yaw/pitch, the aim rotation or the plain root rotation are
    /// also restored. Clearing the origin fields afterwards makes the next entry capture a fresh
    /// origin instead of inheriting this one.
    /// </summary>
    public void ForceResetImmediate()
    {
        // Cleanup comes first so no camera coroutine can write the camera again after the origin
        // values are put back below.
        CleanupRuntimeState(true);

        if (_reorientActive)
        {
            // Passing null returns the cached controller, or searches from the current player and
            // then the scene.
            StarterAssets.ThirdPersonController ctrl = ResolveThirdPersonController(null);

            if (_originFraming != null) ApplyCameraFraming(_originFraming, 0f);

            if (ctrl != null)
            {
                ctrl.ClearCameraRotationOffset();
                _temporaryCameraOffsetActive = false;
                // Only the keep-new-angle path moves the base yaw/pitch; the other path changes
                // only the rotation offset, which was just cleared.
                if (keepNewAngleAfterTransition)
                    ctrl.SetCameraYawPitch(_originYawPitch.x, _originYawPitch.y);
            }

            if (_reorientAimTransform != null)
                _reorientAimTransform.rotation = _originAimRotation;

            if (_reorientTransformRoot != null)
                _reorientTransformRoot.rotation = _originTransformRotation;

            _reorientActive = false;
            _originFraming = null;
            _reorientAimTransform = null;
            _reorientTransformRoot = null;
        }

        // Without this, an exit recorded before the reset would end the next entry's hold on its
        // first frame.
        _exitRequested = false;
    }

    /// <summary>
    /// Taken before the controller's camera target when picking the camera root, which feeds the
    /// look-at direction and the plain-transform path; it is the last choice for the shake target.
    /// </summary>
    public Transform cameraRootOverride;

    /// <summary>
    /// An empty playerTag makes IsPlayer accept any collider that enters.
    /// </summary>
    [Header("Trigger")]
    public string playerTag = "Player";
    /// <summary>
    /// Blocks later entries only when returnCameraOnExit is off; with it on, every entry replays
    /// the camera turn, while the one-time effects still run only on the first.
    /// </summary>
    public bool triggerOnce = true;
    /// <summary>
    /// First choice in ResolveCameraAimTransform, used even when autoFindCameraAimTransform is off.
    /// </summary>
    public Transform cameraAimTransformOverride;

    [Header("Camera Reorientation")]
    public bool reorientCamera = true;
    /// <summary>
    /// When off, no aim transform is resolved. adjustCameraAimLocalPosition then has no effect, and
    /// the Cinemachine lookups fall back to the overrides or a scene search.
    /// </summary>
    public bool rotateCameraAimTransform = true;
    public bool autoFindCameraAimTransform = true;
    /// <summary>
    /// Looked up with GameObject.Find, which only finds active objects. An empty name skips
    /// straight to Camera.main.
    /// </summary>
    public string cameraAimObjectName = "PlayerFollowCamera";
    /// <summary>
    /// With a look target the turn aims from the camera root toward it; without one, the target is
    /// the origin angle plus rotationOffset only.
    /// </summary>
    public bool useLookAtTarget = true;
    public Transform lookAtTarget;
    /// <summary>
    /// x is added to yaw and y to pitch, in degrees. With the default (0, -15) and the inverted
    /// StarterAssets pitch, the view ends 15 degrees above the look direction.
    /// </summary>
    public Vector2 rotationOffset = new Vector2(0f, -15f);
    public bool useRotationOffset = true;
    /// <summary>
    /// Clamped to at least 0.01 seconds where used, so zero still gives a one-frame blend and no
    /// division by zero.
    /// </summary>
    public float transitionDuration = 1.2f;

    /// <summary>
    /// Sampled on time clamped to 0..1; a null or keyless curve falls back to linear in
    /// EvaluateCurve.
    /// </summary>
    public AnimationCurve transitionCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    /// <summary>
    /// Chooses between writing the controller's base yaw/pitch (on) and a temporary rotation offset
    /// on top of it (off). The return and reset paths branch the same way.
    /// </summary>
    public bool keepNewAngleAfterTransition = true;
    /// <summary>
    /// Locks look input during the entry blend only; it is released before the hold starts.
    /// </summary>
    public bool lockCameraLookDuringReorientation = true;

    /// <summary>
    /// The overrides here are taken first. Otherwise a component on the aim transform is used, then
    /// any instance found in the scene.
    /// </summary>
    [Header("Camera FOV / Offset")]
    public CinemachineCamera cinemachineCameraOverride;
    /// <summary>
    /// Always an absolute value; unlike the follow offset, the FOV has no relative mode.
    /// </summary>
    public float targetCameraFov = 32f;
    public CinemachineFollow cinemachineFollowOverride;
    /// <summary>
    /// Absolute value, or an amount added to the pre-entry offset when useRelativeFollowOffset is
    /// on.
    /// </summary>
    public Vector3 targetFollowOffset = new Vector3(-4.5f, 7.5f, -7.5f);
    /// <summary>
    /// Blends the Cinemachine lens FOV, or Camera.main's fieldOfView only when no CinemachineCamera
    /// is found.
    /// </summary>
    public bool adjustCameraFov;
    public bool adjustCameraFollowOffset;
    public bool useRelativeFollowOffset;
    public bool adjustCameraAimLocalPosition;
    /// <summary>
    /// Always added to the aim transform's pre-entry local position; for example, a start of (0,
    /// 1.6, 0) plus (0, 0.5, 0) targets (0, 2.1, 0).
    /// </summary>
    public Vector3 cameraAimLocalPositionOffset;

    /// <summary>
    /// The Dutch part is used only when z's magnitude exceeds 0.0001 and a CinemachineCamera is
    /// found; a smaller z skips the lens lookup altogether.
    /// </summary>
    public bool adjustCameraAimRotationOffsetXYZ;
    // Offset in degrees: x is added to the pitch, y to the yaw, z to the lens Dutch.
    public Vector3 cameraAimRotationOffsetXYZ = Vector3.zero;

    /// <summary>
    /// returnCameraOnExit wins over returnAfterDelay. With both off, the camera keeps the new angle
    /// and the framing stays registered as active.
    /// </summary>
    [Header("Return")]
    [Tooltip("L'angle de caméra ne tient QUE tant que le joueur reste dans la box ; il revient à la sortie (comme le CameraPullbackTrigger).")]
    public bool returnCameraOnExit = true;
    /// <summary>
    /// Read only when returnCameraOnExit is off; together with lockPlayerDuringHold it keeps
    /// movement locked until the return finishes.
    /// </summary>
    public bool returnAfterDelay;
    /// <summary>
    /// Zero or less starts the return right after the entry blend, with no wait.
    /// </summary>
    public float returnDelay;
    /// <summary>
    /// Clamped to at least 0.01 seconds, like the entry duration.
    /// </summary>
    public float returnDuration = 1f;
    public AnimationCurve returnCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    /// <summary>
    /// lockPlayerDuringTransition locks movement only while the entry blend runs.
    /// </summary>
    [Header("Player")]
    public bool lockPlayerDuringTransition;
    /// <summary>
    /// Has an effect only with returnAfterDelay on and returnCameraOnExit off; a movement lock
    /// during an exit-based hold would keep the player from reaching the exit.
    /// </summary>
    public bool lockPlayerDuringHold;

    /// <summary>
    /// Needs a ThirdPersonController. MoveSpeed and SprintSpeed are blended toward the targets, and
    /// the pre-override speeds are saved only once.
    /// </summary>
    [Header("Player Speed Override")]
    public bool overridePlayerSpeed;
    /// <summary>
    /// Applied on the first entry only; ApplyPlayerSpeedOverride is public for other callers.
    /// </summary>
    public bool overrideOnEnter = true;
    /// <summary>
    /// On exit, blends back to the saved speeds; nothing happens if no override saved them.
    /// </summary>
    public bool restoreSpeedOnExit = true;
    /// <summary>
    /// Schedules a restore speedRestoreDelay seconds after the override; an exit restore that comes
    /// first cancels the pending one.
    /// </summary>
    public bool restoreSpeedAfterDelay;
    public float targetMoveSpeed = 2f;
    public float targetSprintSpeed = 2f;
    /// <summary>
    /// 0.0001 seconds or less sets the speeds in one step.
    /// </summary>
    public float speedBlendDuration = 0.5f;

    public float speedRestoreDelay;
    public AnimationCurve speedBlendCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    /// <summary>
    /// onSpeedOverrideEnded is raised only when a restore blend completes or a cleanup restores the
    /// speeds instantly.
    /// </summary>
    public UnityEvent onSpeedOverrideStarted = new UnityEvent();
    public UnityEvent onSpeedOverrideEnded = new UnityEvent();

    /// <summary>
    /// With a controller, the stop works through its input locks; RestorePlayerControl clears it.
    /// </summary>
    [Header("Temporary Player Stop")]
    public bool stopPlayerOnEnter;
    /// <summary>
    /// At zero or less there is no wait, and control is given back at once.
    /// </summary>
    public float playerStopDuration = 1f;
    /// <summary>
    /// When off, the stop also locks look input.
    /// </summary>
    public bool allowCameraLookWhileStopped = true;
    public bool stopMovementOnly = true;

    /// <summary>
    /// True locks only sprint and leaves movement free; false locks movement and leaves sprint
    /// unlocked.
    /// </summary>
    public bool stopSprintOnly;
    /// <summary>
    /// When off, no timer runs and the stop lasts until RestorePlayerControl, which OnTriggerExit
    /// always calls.
    /// </summary>
    public bool restorePlayerAfterStop = true;
    public UnityEvent onPlayerStopStarted = new UnityEvent();
    public UnityEvent onPlayerStopEnded = new UnityEvent();


    /// <summary>
    /// Music needs musicSource; if chapelMusic is unassigned, the source's own clip plays.
    /// </summary>
    [Header("Music")]
    public AudioSource musicSource;
    public AudioClip chapelMusic;
    /// <summary>
    /// Runs on the first entry only.
    /// </summary>
    public bool playMusicOnEnter = true;
    /// <summary>
    /// Fades from 0 to musicVolume over musicFadeDuration with a smoothstep ease; without it, the
    /// volume is set at once.
    /// </summary>
    public bool fadeMusic = true;
    public float musicFadeDuration = 1.5f;
    /// <summary>
    /// Clamped to 0..1 before use.
    /// </summary>
    public float musicVolume = 1f;
    /// <summary>
    /// When off, a source that is already playing is left untouched, including its volume.
    /// </summary>
    public bool restartMusicIfAlreadyPlaying;

    /// <summary>
    /// useCameraShake gates every shake path, the public PlayCameraShake overloads included.
    /// </summary>
    [Header("Camera Shake")]
    public bool useCameraShake = true;
    public bool shakeOnEnter;
    public bool shakeOnEyeAwaken = true;
    public bool shakeOnMadMode = true;
    /// <summary>
    /// Checked in RequestImpactShake and again in StartCameraShake. The flag is set only when a
    /// shake starts, so requests made during cameraShakeDelay still raise onImpact and just restart
    /// the single delay.
    /// </summary>
    public bool shakeOnlyOnce = true;
    /// <summary>
    /// Clamped to at least 0.01 seconds by PlayCameraShake.
    /// </summary>
    public float cameraShakeDuration = 0.35f;
    /// <summary>
    /// Scales the positional offset in local units and the rotation at 8 degrees per unit. The
    /// default 0.12 gives up to about 0.96 degrees on x and y before the envelope.
    /// </summary>
    public float cameraShakeIntensity = 0.12f;
    /// <summary>
    /// Multiplies Time.time to step through the Perlin samples, so higher values jitter faster;
    /// floored at 0.01.
    /// </summary>
    public float cameraShakeFrequency = 18f;
    public float cameraShakeDelay;
    /// <summary>
    /// Envelope over the shake's normalized time; the default runs from 1 down to 0, so the shake
    /// fades out.
    /// </summary>
    public AnimationCurve cameraShakeCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);
    public bool usePositionalShake = true;
    public bool useRotationalShake = true;
    public float positionalShakeMultiplier = 1f;

    public float rotationalShakeMultiplier = 1f;
    /// <summary>
    /// Raised for each RequestImpactShake that passes the gates, before any delayed shake starts.
    /// </summary>
    public UnityEvent onImpact = new UnityEvent();

    /// <summary>
    /// Once assigned or found, the controller is cached in this field, so later calls skip the
    /// search.
    /// </summary>
    [Header("Giant Eye Direct Control")]
    public GiantEyeController giantEyeController;
    /// <summary>
    /// Search order: this object's children with inactive ones included, then the root's children,
    /// then the scene.
    /// </summary>
    public bool autoFindGiantEyeController = true;
    /// <summary>
    /// Both eye calls run on the first entry only, between their matching events.
    /// </summary>
    public bool openEyeOnEnter = true;
    public bool enterMadModeOnEnter = true;

    /// <summary>
    /// onEyeAwakenRequested and onEyeMadRequested fire on the first entry whether or not the direct
    /// eye calls are enabled.
    /// </summary>
    [Header("Events")]
    public UnityEvent onChapelEntered = new UnityEvent();
    public UnityEvent onCameraReorientationStarted = new UnityEvent();
    public UnityEvent onCameraReorientationFinished = new UnityEvent();
    public UnityEvent onMusicStarted = new UnityEvent();
    public UnityEvent onEyeAwakenRequested = new UnityEvent();
    public UnityEvent onEyeMadRequested = new UnityEvent();

    /// <summary>
    /// Set on the first accepted entry and never cleared in this class, so the one-time effects run
    /// once per object lifetime.
    /// </summary>
    private bool _hasTriggered;
    /// <summary>
    /// Set by OnTriggerExit and consumed by the return wait loop of the camera routine.
    /// </summary>
    private bool _exitRequested;
    private GameObject _currentPlayer;
    /// <summary>
    /// Cache filled by ResolveThirdPersonController and reused by every later call.
    /// </summary>
    private ThirdPersonController _thirdPersonController;
    /// <summary>
    /// Each handle lets a restart stop the previous run and lets CleanupRuntimeState stop them all.
    /// </summary>
    private Coroutine _cameraRoutine;
    private Coroutine _musicRoutine;
    private Coroutine _speedRoutine;
    private Coroutine _speedDelayRoutine;
    private Coroutine _playerStopRoutine;
    private Coroutine _shakeDelayRoutine;
    /// <summary>
    /// True while the controller holds a rotation offset written by this trigger, so cleanup knows
    /// to clear it.
    /// </summary>
    private bool _temporaryCameraOffsetActive;
    /// <summary>
    /// One flag per reason. RefreshControllerLocks ORs them, so one feature clearing its flag never
    /// releases a lock another still holds.
    /// </summary>
    private bool _cameraLookLockActive;
    private bool _transitionMoveLockActive;
    private bool _holdMoveLockActive;
    private bool _stopMoveLockActive;
    private bool _stopLookLockActive;
    private bool _stopSprintLockActive;
    /// <summary>
    /// Guards the pre-override speeds from being overwritten by a second override.
    /// </summary>
    private bool _savedOriginalSpeeds;
    private float _originalMoveSpeed;
    private float _originalSprintSpeed;
    /// <summary>
    /// Marks that the stop went through speed zeroing instead of input locks.
    /// </summary>
    private bool _stopUsingSpeedFallback;
    private bool _savedFallbackStopSpeeds;
    private float _fallbackStopMoveSpeed;
    private float _fallbackStopSprintSpeed;
    /// <summary>
    /// While true, LateUpdate writes a shake offset every frame.
    /// </summary>
    private bool _shakeActive;
    private bool _shakeHasPlayed;
    /// <summary>
    /// True when a controller exists and the target is the camera it moves. The shake is then added
    /// to the target's current world pose each frame instead of to a saved local base.
    /// </summary>
    private bool _shakeTargetDriven;
    /// <summary>
    /// Marks that this frame's driven offset was written and must be undone before a new base is
    /// taken.
    /// </summary>
    private bool _drivenShakeApplied;
    private float _shakeTimer;
    private float _activeShakeDuration;
    private float _activeShakeIntensity;
    private Transform _shakeTarget;
    private Vector3 _shakeBaseLocalPosition;
    private Quaternion _shakeBaseLocalRotation = Quaternion.identity;
    /// <summary>
    /// World pose read just before this frame's offset, used by RestoreShakeTarget.
    /// </summary>
    private Vector3 _drivenBasePosition;
    private Quaternion _drivenBaseRotation = Quaternion.identity;
    /// <summary>
    /// True from the start of a turn until its return ends or a reset; while set, a new entry
    /// reuses the origin fields below.
    /// </summary>
    private bool _reorientActive;
    private Vector2 _originYawPitch;
    private Quaternion _originAimRotation = Quaternion.identity;
    private Transform _reorientAimTransform;
    /// <summary>
    /// Framing record from the first entry of a chain; its Start fields are what the return and the
    /// reset go back to.
    /// </summary>
    private CameraFramingState _originFraming;
    private Transform _reorientTransformRoot;
    private Quaternion _originTransformRotation = Quaternion.identity;

    /// <summary>
    /// Editor Reset callback: marks the required collider as a trigger when the component is added
    /// or reset.
    /// </summary>
    private void Reset()
    {
        Collider c = GetComponent<Collider>();
        if (c != null) c.isTrigger = true;
    }

    /// <summary>
    /// Only warns; a solid collider would never raise OnTriggerEnter.
    /// </summary>
    private void Awake()
    {
        Collider c = GetComponent<Collider>();
        if (c != null && !c.isTrigger) Warn("Collider is not marked IsTrigger.");
    }

    /// <summary>
    /// The one-time effects run in a fixed order: speed, stop, music, then the impact shakes
    /// interleaved with the eye events. The camera turn follows on the first entry, and on later
    /// entries too when returnCameraOnExit is on.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        if (!IsPlayer(other)) return;
        // For example, with triggerOnce on and returnCameraOnExit off, the second entry ends here.
        // With return on, it goes on, and firstTrigger keeps the one-time block from running
        // again.
        if (_hasTriggered && triggerOnce && !returnCameraOnExit) return;

        bool firstTrigger = !_hasTriggered;
        // The player and controller are cached first, so every later resolve call finds them from
        // this collider.
        _currentPlayer = ResolvePlayerObject(other);
        ResolveThirdPersonController(other);

        if (firstTrigger)
        {
            _hasTriggered = true;
            onChapelEntered?.Invoke();
            if (overridePlayerSpeed && overrideOnEnter) ApplyPlayerSpeedOverride();
            if (stopPlayerOnEnter) StopPlayerTemporarily(playerStopDuration);
            if (playMusicOnEnter) StartMusic();
            if (shakeOnEnter) RequestImpactShake();
            onEyeAwakenRequested?.Invoke();
            if (openEyeOnEnter) OpenGiantEyeFully();
            if (shakeOnEyeAwaken) RequestImpactShake();
            onEyeMadRequested?.Invoke();
            if (enterMadModeOnEnter) EnterGiantEyeMadMode();
            if (shakeOnMadMode) RequestImpactShake();
        }

        if (reorientCamera)
        {
            // Réanime le recadrage caméra à chaque entrée dans la box (pas seulement la
            // première) lorsque le retour en sortie est actif.
            if (firstTrigger || returnCameraOnExit)
            {
                // Clearing the flag before the restart keeps an exit from the previous visit from
                // ending the new hold at once.
                _exitRequested = false;
                StartCameraReorientation();
            }
        }
    }

    /// <summary>
    /// The camera is not moved here. The camera routine polls _exitRequested and starts the return
    /// on its next frame; with no hold waiting, the flag stays set until the next entry clears it.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        if (!IsPlayer(other)) return;

        // Restore auto seulement si activé.
        if (restoreSpeedOnExit) RestorePlayerSpeed();

        // TOUJOURS débloquer les inputs du player à la sortie de box (sinon le player reste en stop définitif si le joueur quitte la zone).
        RestorePlayerControl();

        // Déclenche le retour en sortie de box.
        if (returnCameraOnExit) _exitRequested = true;
    }

    /// <summary>
    /// Stops all work and releases locks, speeds and shake, but leaves the base yaw/pitch and
    /// framing where they are, unlike ForceResetImmediate.
    /// </summary>
    private void OnDisable()
    {
        Active.Remove(this);
        CleanupRuntimeState(true);
    }

    /// <summary>
    /// After OnDisable this repeats the cleanup on state that is already cleared.
    /// </summary>
    private void OnDestroy()
    {
        Active.Remove(this);
        CleanupRuntimeState(true);
    }

    /// <summary>
    /// The shake runs in LateUpdate. The execution order of 11000 makes it run after scripts with
    /// lower order values, so the offset sits on top of the pose they set.
    /// </summary>
    private void LateUpdate()
    {
        UpdateCameraShake();
    }

    /// <summary>
    /// Calling it again restarts the blend from the current speeds but keeps the first saved
    /// pre-override speeds, so a later restore still returns to them.
    /// </summary>
    public void ApplyPlayerSpeedOverride()
    {
        ThirdPersonController controller = ResolveThirdPersonController(null);
        if (controller == null) { Warn("Player speed override skipped: no ThirdPersonController found."); return; }

        SaveOriginalSpeeds(controller);
        onSpeedOverrideStarted?.Invoke();
        StartSpeedBlend(controller, targetMoveSpeed, targetSprintSpeed, speedBlendDuration, false);

        if (restoreSpeedAfterDelay)
        {
            if (_speedDelayRoutine != null) StopCoroutine(_speedDelayRoutine);
            _speedDelayRoutine = StartCoroutine(RestoreSpeedAfterDelayRoutine(Mathf.Max(0f, speedRestoreDelay)));
        }
    }

    /// <summary>
    /// Without saved speeds it does nothing. It cancels any pending delayed restore, and
    /// _savedOriginalSpeeds is cleared only when the restore blend completes.
    /// </summary>
    public void RestorePlayerSpeed()
    {
        ThirdPersonController controller = ResolveThirdPersonController(null);
        if (controller == null || !_savedOriginalSpeeds) return;

        if (_speedDelayRoutine != null) { StopCoroutine(_speedDelayRoutine); _speedDelayRoutine = null; }
        StartSpeedBlend(controller, _originalMoveSpeed, _originalSprintSpeed, speedBlendDuration, true);
    }

    /// <summary>
    /// Parameterless overload for UnityEvent wiring; it uses the inspector duration.
    /// </summary>
    public void StopPlayerTemporarily() { StopPlayerTemporarily(playerStopDuration); }

    public void StopPlayerTemporarily(float duration)
    {
        ThirdPersonController controller = ResolveThirdPersonController(null);

        // Relance propre: si une nouvelle entrée survient avant la fin du stop précédent,
        // on annule l'ancien timer pour éviter un déblocage qui rétrécit la fenêtre.
        if (_playerStopRoutine != null) { StopCoroutine(_playerStopRoutine); _playerStopRoutine = null; }

        // Each option maps to one lock flag; for example, stopSprintOnly false and
        // allowCameraLookWhileStopped false lock movement and look, but not sprint.
        if (controller != null)
        {
            _stopUsingSpeedFallback = false;
            _stopMoveLockActive = !stopSprintOnly;
            _stopLookLockActive = !allowCameraLookWhileStopped;
            _stopSprintLockActive = stopSprintOnly;
            RefreshControllerLocks();
        }
        else
        {
            _stopUsingSpeedFallback = true;
            // Saves the current speeds once, then zeroes them; RestorePlayerControl puts them
            // back.
            ApplyStopSpeedFallback();
        }

        onPlayerStopStarted?.Invoke();
        // The duration is clamped at zero before the timer starts.
        if (restorePlayerAfterStop) _playerStopRoutine = StartCoroutine(PlayerStopRoutine(Mathf.Max(0f, duration)));
    }

    /// <summary>
    /// Clears only the stop's own flags. Transition and hold locks from the camera routine survive
    /// because RefreshControllerLocks re-applies them. onPlayerStopEnded fires only if a stop was
    /// in effect, so repeated calls do not repeat it.
    /// </summary>
    public void RestorePlayerControl()
    {
        bool wasStopping = _stopMoveLockActive || _stopLookLockActive || _stopSprintLockActive || _stopUsingSpeedFallback;
        _stopMoveLockActive = false; _stopLookLockActive = false; _stopSprintLockActive = false;
        if (_playerStopRoutine != null) { StopCoroutine(_playerStopRoutine); _playerStopRoutine = null; }
        if (_stopUsingSpeedFallback) { RestoreStopSpeedFallback(); _stopUsingSpeedFallback = false; }
        RefreshControllerLocks();
        if (wasStopping) onPlayerStopEnded?.Invoke();
    }

    /// <summary>
    /// These overloads skip onImpact and cameraShakeDelay, but StartCameraShake still applies
    /// shakeOnlyOnce.
    /// </summary>
    public void PlayCameraShake() { PlayCameraShake(cameraShakeIntensity, cameraShakeDuration); }
    public void PlayCameraShake(float intensity) { PlayCameraShake(intensity, cameraShakeDuration); }

    public void PlayCameraShake(float intensity, float duration)
    {
        if (!useCameraShake) return;
        // A negative intensity becomes 0, and the duration is floored at 0.01 seconds.
        StartCameraShake(Mathf.Max(0f, intensity), Mathf.Max(0.01f, duration));
    }

    /// <summary>
    /// Cancels a pending delayed shake, puts the target's pose back and drops the target, so the
    /// next shake resolves it anew.
    /// </summary>
    public void StopCameraShake()
    {
        if (_shakeDelayRoutine != null) { StopCoroutine(_shakeDelayRoutine); _shakeDelayRoutine = null; }
        RestoreShakeTarget();
        _shakeActive = false; _shakeTimer = 0f; _shakeTarget = null;
    }

    /// <summary>
    /// Stopping the old routine mid-blend leaves the camera where it is. The new routine starts
    /// from that pose but, through _reorientActive, keeps the old origin as its return point.
    /// </summary>
    private void StartCameraReorientation()
    {
        if (_cameraRoutine != null) StopCoroutine(_cameraRoutine);
        _cameraRoutine = StartCoroutine(CameraReorientationRoutine());
    }

    /// <summary>
    /// Uses the controller path when a ThirdPersonController exists; otherwise it rotates the
    /// resolved root directly. The locks set here are released by the chosen path.
    /// </summary>
    private IEnumerator CameraReorientationRoutine()
    {
        // Capture de la baseline caméra avant toute lecture du framing.
        CameraRigBaseline.EnsureCaptured();

        ThirdPersonController controller = ResolveThirdPersonController(null);
        Transform cameraRoot = ResolveCameraRoot(controller);

        // Neither a controller nor any camera root, override or Camera.main, leaves nothing to
        // turn.
        if (controller == null && cameraRoot == null)
        {
            Warn("Camera reorientation skipped: no StarterAssets camera target or override found.");
            yield break;
        }

        onCameraReorientationStarted?.Invoke();
        _transitionMoveLockActive = lockPlayerDuringTransition;
        _cameraLookLockActive = lockCameraLookDuringReorientation;
        RefreshControllerLocks();

        if (controller != null) yield return ReorientStarterAssetsCamera(controller, cameraRoot);
        else yield return ReorientTransformCamera(cameraRoot);

        _cameraRoutine = null;
    }

    /// <summary>
    /// GetCameraYawPitch(true) is treated as base plus offset and false as the base alone, as the
    /// offset arithmetic below shows.
    /// </summary>
    private IEnumerator ReorientStarterAssetsCamera(ThirdPersonController controller, Transform cameraRoot)
    {
        Vector2 startCurrent = controller.GetCameraYawPitch(true);
        Vector2 startBase = controller.GetCameraYawPitch(false);
        // An entry while the previous turn or its return still runs keeps that turn's origin, so
        // the view later returns to where it was before the first entry.
        Vector2 originYawPitch = _reorientActive ? _originYawPitch : startCurrent;
        // The target is built from the origin, not the current angle, so a re-entry mid-return
        // aims at the same view as the first entry.
        Vector2 targetYawPitch = BuildTargetYawPitch(originYawPitch, cameraRoot);
        // The XYZ offset is swapped into (yaw, pitch): for example, (10, 20, 0) adds 20 to yaw and
        // 10 to pitch.
        if (adjustCameraAimRotationOffsetXYZ)
            targetYawPitch += new Vector2(cameraAimRotationOffsetXYZ.y, cameraAimRotationOffsetXYZ.x);
        Transform aimTransform = rotateCameraAimTransform ? ResolveCameraAimTransform() : null;
        Quaternion aimStart = aimTransform != null ? aimTransform.rotation : Quaternion.identity;
        // The saved aim origin is reused only if the same aim transform was turned before.
        Quaternion aimOrigin = _reorientActive && _reorientAimTransform == aimTransform ? _originAimRotation : aimStart;
        Quaternion aimTarget = aimTransform != null ? BuildTargetRotation(aimOrigin, aimTransform) : Quaternion.identity;
        // The framing blend always starts from the values present now; only the return target
        // comes from the first entry's record.
        CameraFramingState framingState = CaptureCameraFraming(aimTransform);
        CameraFramingState originFraming = _reorientActive && _originFraming != null ? _originFraming : framingState;
        // The origin is stored before the blend starts, so a reset or a re-entry during the blend
        // already sees it.
        _originYawPitch = originYawPitch;
        _originAimRotation = aimOrigin;
        _reorientAimTransform = aimTransform;
        _originFraming = originFraming;
        _reorientTransformRoot = null;
        _reorientActive = true;

        // A leftover offset is dropped and the base is set to the current effective angle, so the
        // view does not jump; the blend then moves the base itself.
        if (keepNewAngleAfterTransition)
        {
            controller.ClearCameraRotationOffset();
            _temporaryCameraOffsetActive = false;
            controller.SetCameraYawPitch(startCurrent.x, startCurrent.y);
            yield return BlendYawPitchAndAimRotation(controller, startCurrent, targetYawPitch, Mathf.Max(0.01f, transitionDuration), transitionCurve, true, aimTransform, aimStart, aimTarget, framingState);
        }
        else
        {
            // The offset blends from its current value to target minus base; for example, base yaw
            // 90, current 100 and target 130 blend the offset from 10 to 40.
            Vector2 temporaryOffset = targetYawPitch - startBase;
            _temporaryCameraOffsetActive = true;
            yield return BlendYawPitchAndAimRotation(controller, startCurrent - startBase, temporaryOffset, Mathf.Max(0.01f, transitionDuration), transitionCurve, false, aimTransform, aimStart, aimTarget, framingState);
        }

        onCameraReorientationFinished?.Invoke();
        _transitionMoveLockActive = false;
        _cameraLookLockActive = false;
        // Set only for a timed hold; an exit-based hold leaves movement free.
        _holdMoveLockActive = lockPlayerDuringHold && returnAfterDelay && !returnCameraOnExit;
        RefreshControllerLocks();

        if (returnCameraOnExit || returnAfterDelay)
        {
            // Polls once per frame until OnTriggerExit sets the flag, then consumes it.
            if (returnCameraOnExit)
            {
                while (!_exitRequested) yield return null;
                _exitRequested = false;
            }
            else if (returnDelay > 0f)
            {
                yield return new WaitForSeconds(returnDelay);
            }

            // Built after the wait, so the return starts from the values present at exit.
            CameraFramingState returnFramingState = BuildReturnCameraFramingState(originFraming, aimTransform);

            // Returns the base from the current effective angle to the saved origin.
            if (keepNewAngleAfterTransition)
                yield return BlendYawPitchAndAimRotation(controller, controller.GetCameraYawPitch(true), originYawPitch, Mathf.Max(0.01f, returnDuration), returnCurve, true, aimTransform, aimTransform != null ? aimTransform.rotation : Quaternion.identity, aimOrigin, returnFramingState);
            else
            {
                // The offset blends from its current size to zero and is then cleared, leaving the
                // untouched base.
                Vector2 exitOffset = controller.GetCameraYawPitch(true) - controller.GetCameraYawPitch(false);
                yield return BlendYawPitchAndAimRotation(controller, exitOffset, Vector2.zero, Mathf.Max(0.01f, returnDuration), returnCurve, false, aimTransform, aimTransform != null ? aimTransform.rotation : Quaternion.identity, aimOrigin, returnFramingState);
                controller.ClearCameraRotationOffset();
                _temporaryCameraOffsetActive = false;
            }
        }

        // Sortie de box : le framing caméra est terminé, on le libère auprès de la baseline.
        if (returnCameraOnExit || returnAfterDelay)
            CameraRigBaseline.MarkFramingInactive(this);

        // Reached after the return, or right after the entry blend with no return set. The next
        // entry then captures a fresh origin.
        _reorientActive = false;
        _holdMoveLockActive = false;
        _cameraLookLockActive = false;
        RefreshControllerLocks();
    }

    /// <summary>
    /// Used when there is no controller: it slerps the root's world rotation, and no framing
    /// changes are applied on this path.
    /// </summary>
    private IEnumerator ReorientTransformCamera(Transform targetRoot)
    {
        Quaternion startRotation = targetRoot.rotation;
        // As with the controller, an entry during the previous turn or its return keeps its origin.
        Quaternion originRotation = _reorientActive && _reorientTransformRoot == targetRoot ? _originTransformRotation : startRotation;
        // Like the yaw/pitch path, the target is built from the origin rotation.
        Quaternion targetRotation = BuildTargetRotation(originRotation, targetRoot);
        _originTransformRotation = originRotation;
        _reorientTransformRoot = targetRoot;
        _reorientAimTransform = null;
        _originFraming = null;
        _reorientActive = true;
        yield return BlendTransformRotation(targetRoot, startRotation, targetRotation, Mathf.Max(0.01f, transitionDuration), transitionCurve);

        onCameraReorientationFinished?.Invoke();
        _transitionMoveLockActive = false;
        _cameraLookLockActive = false;
        _holdMoveLockActive = lockPlayerDuringHold && returnAfterDelay && !returnCameraOnExit;
        RefreshControllerLocks();

        if (returnCameraOnExit || returnAfterDelay)
        {
            if (returnCameraOnExit)
            {
                while (!_exitRequested) yield return null;
                _exitRequested = false;
            }
            else if (returnDelay > 0f) yield return new WaitForSeconds(returnDelay);
            // Goes back from whatever rotation the root has now to the saved origin.
            yield return BlendTransformRotation(targetRoot, targetRoot.rotation, originRotation, Mathf.Max(0.01f, returnDuration), returnCurve);

        }

        _reorientActive = false;
        _holdMoveLockActive = false;
        _cameraLookLockActive = false;
        RefreshControllerLocks();
    }

    // =====================================================================
    // =========== CEINTURE DE SÉCURITÉ — capture/restauration framing caméra ===
    // Centralise la capture et l'APPLICATION normalisées des paramètres caméra
    // (lens/FOV + Dutch + follow offset + aim localPosition), pour pouvoir à la sortie
    // de box REMETTRE EXPLICITEMENT la valeur de départ (capturée à l'entrée) et ne pas
    // se fier à un read-back/clear de la caméra.

    private CameraFramingState CaptureCameraFraming(Transform aimTransform)
    {
        // Builds a record with the current value as Start and the goal as Target for each enabled
        // property. Its Has flags decide what ApplyCameraFraming writes, and they are passed to
        // CameraRigBaseline.MarkFramingActive.
        CameraFramingState state = new CameraFramingState();
        // While a previous turn or its return still runs, its framing holds the values from before
        // it, so the relative targets build on those and not on the changed camera.
        CameraFramingState origin = _reorientActive ? _originFraming : null;

        // The camera is resolved only when FOV or a non-zero Dutch needs it; Camera.main is taken
        // only when no CinemachineCamera is found.
        if (adjustCameraFov || (adjustCameraAimRotationOffsetXYZ && Mathf.Abs(cameraAimRotationOffsetXYZ.z) > 0.0001f))
        {
            state.CinemachineCamera = ResolveCinemachineCamera(aimTransform);
            state.UnityCamera = state.CinemachineCamera == null ? Camera.main : null;
        }

        if (adjustCameraFov)
        {
            if (state.CinemachineCamera != null)
            {
                state.HasFov = true;
                state.StartFov = state.CinemachineCamera.Lens.FieldOfView;
                state.TargetFov = targetCameraFov;
            }
            else if (state.UnityCamera != null)
            {
                state.HasFov = true;
                state.StartFov = state.UnityCamera.fieldOfView;
                state.TargetFov = targetCameraFov;
            }
        }

        // Dutch needs a CinemachineCamera. For example, an origin Dutch of 0 with z = 5 targets 5
        // even when re-entered mid-return at Dutch 3, not 8.
        if (adjustCameraAimRotationOffsetXYZ && Mathf.Abs(cameraAimRotationOffsetXYZ.z) > 0.0001f && state.CinemachineCamera != null)
        {
            state.HasDutch = true;
            state.StartDutch = state.CinemachineCamera.Lens.Dutch;
            state.TargetDutch = (origin != null && origin.HasDutch ? origin.StartDutch : state.StartDutch) + cameraAimRotationOffsetXYZ.z;
        }

        if (adjustCameraFollowOffset)
        {
            state.CinemachineFollow = ResolveCinemachineFollow(aimTransform);
            if (state.CinemachineFollow != null)
            {
                state.HasFollowOffset = true;
                state.StartFollowOffset = state.CinemachineFollow.FollowOffset;
                // For example, a pre-entry offset of (0, 2, -6) plus (0, 1, -1) targets (0, 3, -7)
                // in relative mode.
                state.TargetFollowOffset = useRelativeFollowOffset
                    ? (origin != null && origin.HasFollowOffset ? origin.StartFollowOffset : state.StartFollowOffset) + targetFollowOffset
                    : targetFollowOffset;
            }
        }

        // Needs the aim transform, so it is skipped when rotateCameraAimTransform is off or
        // nothing was found.
        if (adjustCameraAimLocalPosition && aimTransform != null)
        {
            state.AimTransform = aimTransform;
            state.HasAimLocalPosition = true;
            state.StartAimLocalPosition = aimTransform.localPosition;
            state.TargetAimLocalPosition = (origin != null && origin.HasAimLocalPosition ? origin.StartAimLocalPosition : state.StartAimLocalPosition) + cameraAimLocalPositionOffset;
        }

        CameraRigBaseline.MarkFramingActive(
            this,
            state.HasFollowOffset,
            state.HasFov,
            state.HasDutch,
            state.HasAimLocalPosition);

        return state;
    }

    /// <summary>
    /// Reverses an entry record: each Start becomes the value live now and each Target the
    /// pre-entry start. When the follow component or aim transform is gone, the entry's target is
    /// used as the start.
    /// </summary>
    private CameraFramingState BuildReturnCameraFramingState(CameraFramingState source, Transform aimTransform)
    {
        // A null source gives null, which ApplyCameraFraming ignores.
        if (source == null) return null;

        CameraFramingState state = new CameraFramingState
        {
            // Comme pour le yaw/pitch, la cible du retour est la VALEUR DE DÉPART capturée
            // à l'ENTRÉE.
            CinemachineCamera = source.CinemachineCamera,
            UnityCamera = source.UnityCamera,
            HasFov = source.HasFov,
            StartFov = ReadCurrentFov(source),
            TargetFov = source.StartFov,

            HasDutch = source.HasDutch,
            StartDutch = ReadCurrentDutch(source),
            TargetDutch = source.StartDutch,

            CinemachineFollow = source.CinemachineFollow,
            HasFollowOffset = source.HasFollowOffset,
            StartFollowOffset = source.CinemachineFollow != null ? source.CinemachineFollow.FollowOffset : source.TargetFollowOffset,
            TargetFollowOffset = source.StartFollowOffset,

            AimTransform = aimTransform,
            HasAimLocalPosition = source.HasAimLocalPosition && aimTransform != null,
            StartAimLocalPosition = aimTransform != null ? aimTransform.localPosition : source.TargetAimLocalPosition,
            TargetAimLocalPosition = source.StartAimLocalPosition
        };

        // CameraRigBaseline may still drop properties or replace their targets.
        RetargetReturnCameraFramingState(state);
        return state;
    }

    // Le retour vise la valeur runtime de la baseline quand elle existe, et abandonne
    // les propriétés qu'un autre propriétaire du framing contrôle encore.
    private void RetargetReturnCameraFramingState(CameraFramingState state)
    {
        if (state == null) return;

        // A dropped property keeps Has false, so ApplyCameraFraming leaves it to the other owner;
        // without a baseline value, the pre-entry value stays the target.
        if (state.HasFov)
        {
            if (CameraRigBaseline.HasOtherFovOwner(this)) state.HasFov = false;
            else { float runtimeFov; if (CameraRigBaseline.TryGetFov(out runtimeFov)) state.TargetFov = runtimeFov; }
        }
        if (state.HasDutch)
        {
            if (CameraRigBaseline.HasOtherDutchOwner(this)) state.HasDutch = false;
            else { float runtimeDutch; if (CameraRigBaseline.TryGetDutch(out runtimeDutch)) state.TargetDutch = runtimeDutch; }
        }
        if (state.HasFollowOffset)
        {
            if (CameraRigBaseline.HasOtherFollowOffsetOwner(this)) state.HasFollowOffset = false;
            else { Vector3 runtimeFollow; if (CameraRigBaseline.TryGetFollowOffset(out runtimeFollow)) state.TargetFollowOffset = runtimeFollow; }
        }
        if (state.HasAimLocalPosition)
        {
            if (CameraRigBaseline.HasOtherAimLocalPositionOwner(this)) state.HasAimLocalPosition = false;
            else { Vector3 runtimeAimLocal; if (CameraRigBaseline.TryGetAimLocalPosition(out runtimeAimLocal)) state.TargetAimLocalPosition = runtimeAimLocal; }
        }

        // Re-reports only the properties this trigger still drives after the checks above.
        CameraRigBaseline.MarkFramingActive(
            this,
            state.HasFollowOffset,
            state.HasFov,
            state.HasDutch,
            state.HasAimLocalPosition);
    }

    /// <summary>
    /// With neither camera, this falls back to the entry's TargetFov, the value the entry blend
    /// would have left.
    /// </summary>
    private float ReadCurrentFov(CameraFramingState state)
    {
        if (state == null) return targetCameraFov;
        if (state.CinemachineCamera != null) return state.CinemachineCamera.Lens.FieldOfView;
        if (state.UnityCamera != null) return state.UnityCamera.fieldOfView;
        return state.TargetFov;
    }

    private float ReadCurrentDutch(CameraFramingState state)
    {
        // Zero with no CinemachineCamera; a Dutch entry always has one, since capture requires it.
        if (state == null || state.CinemachineCamera == null) return 0f;
        return state.CinemachineCamera.Lens.Dutch;
    }

    /// <summary>
    /// Writes each enabled property at fraction t with unclamped lerps, so curve values outside
    /// 0..1 overshoot. LensSettings is a struct, so it is copied, edited and assigned back.
    /// </summary>
    private void ApplyCameraFraming(CameraFramingState state, float t)
    {
        if (state == null) return;

        if (state.HasFov)
        {
            float fov = Mathf.LerpUnclamped(state.StartFov, state.TargetFov, t);
            if (state.CinemachineCamera != null)
            {
                LensSettings lens = state.CinemachineCamera.Lens;
                lens.FieldOfView = fov;
                state.CinemachineCamera.Lens = lens;
            }
            else if (state.UnityCamera != null)
            {
                state.UnityCamera.fieldOfView = fov;
            }
        }

        if (state.HasDutch && state.CinemachineCamera != null)
        {
            LensSettings lens = state.CinemachineCamera.Lens;
            lens.Dutch = Mathf.LerpUnclamped(state.StartDutch, state.TargetDutch, t);
            state.CinemachineCamera.Lens = lens;
        }

        if (state.HasFollowOffset && state.CinemachineFollow != null)
        {
            state.CinemachineFollow.FollowOffset = Vector3.LerpUnclamped(state.StartFollowOffset, state.TargetFollowOffset, t);
        }

        if (state.HasAimLocalPosition && state.AimTransform != null)
        {
            state.AimTransform.localPosition = Vector3.LerpUnclamped(state.StartAimLocalPosition, state.TargetAimLocalPosition, t);
        }
    }

    /// <summary>
    /// Each frame it advances time, maps it through the curve and writes yaw/pitch (base or
    /// offset), aim rotation and framing together, so they stay in step. After the loop the exact
    /// end values are written, even if the curve does not end at 1.
    /// </summary>
    private IEnumerator BlendYawPitchAndAimRotation(
        ThirdPersonController controller,
        Vector2 from,
        Vector2 to,
        float duration,
        AnimationCurve curve,
        bool writeBase,
        Transform aimTransform,
        Quaternion aimFrom,
        Quaternion aimTo,
        CameraFramingState framingState)
    {
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // For example, 1.2 seconds at 60 frames per second runs about 72 frames; the last rawT
            // is clamped to 1 in EvaluateCurve.
            float rawT = elapsed / duration;
            float curveT = EvaluateCurve(curve, rawT);
            Vector2 value = Vector2.LerpUnclamped(from, to, curveT);
            if (writeBase) controller.SetCameraYawPitch(value.x, value.y);
            else controller.SetCameraRotationOffset(value);
            if (aimTransform != null)
                aimTransform.rotation = Quaternion.SlerpUnclamped(aimFrom, aimTo, curveT);

            ApplyCameraFraming(framingState, curveT);

            yield return null;
        }

        if (writeBase) controller.SetCameraYawPitch(to.x, to.y);
        else controller.SetCameraRotationOffset(to);

        if (aimTransform != null)
            aimTransform.rotation = aimTo;

        ApplyCameraFraming(framingState, 1f);
    }

    /// <summary>
    /// Same loop as the method above, for yaw/pitch alone.
    /// </summary>
    private IEnumerator BlendYawPitch(
        ThirdPersonController controller,
        Vector2 from,
        Vector2 to,
        float duration,
        AnimationCurve curve,
        bool writeBase)
    {
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float rawT = elapsed / duration;
            float curveT = EvaluateCurve(curve, rawT);
            Vector2 value = Vector2.LerpUnclamped(from, to, curveT);
            if (writeBase) controller.SetCameraYawPitch(value.x, value.y);
            else controller.SetCameraRotationOffset(value);
            yield return null;
        }

        if (writeBase) controller.SetCameraYawPitch(to.x, to.y);
        else controller.SetCameraRotationOffset(to);
    }

    /// <summary>
    /// The null checks each frame let the blend finish quietly if the root is destroyed mid-way.
    /// </summary>
    private IEnumerator BlendTransformRotation(Transform targetRoot, Quaternion from, Quaternion to, float duration, AnimationCurve curve)
    {
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float rawT = elapsed / duration;
            float curveT = EvaluateCurve(curve, rawT);
            if (targetRoot != null) targetRoot.rotation = Quaternion.SlerpUnclamped(from, to, curveT);
            yield return null;
        }

        if (targetRoot != null) targetRoot.rotation = to;
    }

    private void StartMusic()
    {
        if (musicSource == null) { Warn("Music skipped: missing AudioSource."); return; }
        // A playing source is left alone unless a restart is asked for.
        if (musicSource.isPlaying && !restartMusicIfAlreadyPlaying) return;
        if (chapelMusic == null) Warn("chapelMusic is not assigned; playing the AudioSource's existing clip/resource.");
        // Restarting cancels a running fade, so two fades never fight over the volume.
        if (_musicRoutine != null) StopCoroutine(_musicRoutine);
        _musicRoutine = StartCoroutine(MusicRoutine());
    }

    /// <summary>
    /// Forces non-looping 2D playback, so the clip plays once at equal volume wherever the listener
    /// is.
    /// </summary>
    private IEnumerator MusicRoutine()
    {
        if (chapelMusic != null) musicSource.clip = chapelMusic;
        musicSource.loop = false;
        musicSource.spatialBlend = 0f;
        musicSource.volume = fadeMusic ? 0f : Mathf.Clamp01(musicVolume);
        musicSource.Play();
        onMusicStarted?.Invoke();

        if (fadeMusic)
        {
            float duration = Mathf.Max(0.01f, musicFadeDuration);
            float elapsed = 0f;
            float target = Mathf.Clamp01(musicVolume);
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                if (musicSource != null)
                    musicSource.volume = Mathf.Lerp(0f, target, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration)));
                yield return null;
            }
            if (musicSource != null) musicSource.volume = target;
        }

        _musicRoutine = null;
    }

    /// <summary>
    /// Public so UnityEvents can call it outside the entry sequence.
    /// </summary>
    public void OpenGiantEyeFully()
    {
        GiantEyeController eye = ResolveGiantEyeController();
        if (eye == null) { Warn("Eye awaken skipped: no GiantEyeController found or assigned."); return; }
        eye.OpenEyeFully();
    }

    public void EnterGiantEyeMadMode()
    {
        GiantEyeController eye = ResolveGiantEyeController();
        if (eye == null) { Warn("Eye mad mode skipped: no GiantEyeController found or assigned."); return; }
        eye.EnterMadMode();
    }

    /// <summary>
    /// The handle is cleared before RestorePlayerSpeed, whose StopCoroutine check would otherwise
    /// stop this running routine.
    /// </summary>
    private IEnumerator RestoreSpeedAfterDelayRoutine(float delay)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        _speedDelayRoutine = null;
        RestorePlayerSpeed();
    }

    /// <summary>
    /// Stopping the previous blend lets a restore interrupt an override mid-way.
    /// </summary>
    private void StartSpeedBlend(ThirdPersonController controller, float moveSpeed, float sprintSpeed, float duration, bool restoring)
    {
        if (_speedRoutine != null) StopCoroutine(_speedRoutine);
        _speedRoutine = StartCoroutine(SpeedBlendRoutine(controller, moveSpeed, sprintSpeed, Mathf.Max(0f, duration), restoring));
    }

    /// <summary>
    /// Starts from the current speeds, so an interrupted blend continues from where it stopped; for
    /// example, 5 toward 2 at curve value 0.5 gives 3.5.
    /// </summary>
    private IEnumerator SpeedBlendRoutine(ThirdPersonController controller, float targetMove, float targetSprint, float duration, bool restoring)
    {
        if (controller == null) yield break;
        float startMove = controller.MoveSpeed;
        float startSprint = controller.SprintSpeed;

        if (duration <= 0.0001f)
        {
            controller.MoveSpeed = targetMove;
            controller.SprintSpeed = targetSprint;
        }
        else
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float curveT = EvaluateCurve(speedBlendCurve, elapsed / duration);
                controller.MoveSpeed = Mathf.LerpUnclamped(startMove, targetMove, curveT);
                controller.SprintSpeed = Mathf.LerpUnclamped(startSprint, targetSprint, curveT);
                yield return null;
            }
            controller.MoveSpeed = targetMove;
            controller.SprintSpeed = targetSprint;
        }

        // Only a restore clears the saved speeds and raises the end event; an override blend
        // leaves them saved.
        if (restoring) { _savedOriginalSpeeds = false; onSpeedOverrideEnded?.Invoke(); }
        _speedRoutine = null;
    }

    /// <summary>
    /// As with the speed routine, the handle is cleared before RestorePlayerControl so that call
    /// does not stop this routine.
    /// </summary>
    private IEnumerator PlayerStopRoutine(float duration)
    {
        if (duration > 0f) yield return new WaitForSeconds(duration);
        _playerStopRoutine = null;
        RestorePlayerControl();
    }

    /// <summary>
    /// The first save wins, so speeds already overridden are never taken as the ones to go back to.
    /// </summary>
    private void SaveOriginalSpeeds(ThirdPersonController controller)
    {
        if (_savedOriginalSpeeds || controller == null) return;
        _originalMoveSpeed = controller.MoveSpeed;
        _originalSprintSpeed = controller.SprintSpeed;
        _savedOriginalSpeeds = true;
    }

    private void ApplyStopSpeedFallback()
    {
        ThirdPersonController controller = ResolveThirdPersonController(null);
        if (controller == null) { Warn("Temporary player stop skipped: no compatible movement controller found."); return; }
        // Saved once until RestoreStopSpeedFallback, so a second stop does not record zero as the
        // speed to restore.
        if (!_savedFallbackStopSpeeds)
        {
            _fallbackStopMoveSpeed = controller.MoveSpeed;
            _fallbackStopSprintSpeed = controller.SprintSpeed;
            _savedFallbackStopSpeeds = true;
        }
        // SprintSpeed is always zeroed; MoveSpeed is zeroed only when stopSprintOnly is off.
        if (!stopSprintOnly) controller.MoveSpeed = 0f;
        controller.SprintSpeed = 0f;
    }

    private void RestoreStopSpeedFallback()
    {
        ThirdPersonController controller = ResolveThirdPersonController(null);
        if (controller == null || !_savedFallbackStopSpeeds) return;
        controller.MoveSpeed = _fallbackStopMoveSpeed;
        controller.SprintSpeed = _fallbackStopSprintSpeed;
        _savedFallbackStopSpeeds = false;
    }

    /// <summary>
    /// onImpact fires before the shake itself, at once even when the shake is delayed.
    /// </summary>
    private void RequestImpactShake()
    {
        if (!useCameraShake) return;
        if (shakeOnlyOnce && _shakeHasPlayed) return;
        onImpact?.Invoke();
        if (cameraShakeDelay > 0f)
        {
            // A new request restarts the delay instead of stacking a second delayed shake.
            if (_shakeDelayRoutine != null) StopCoroutine(_shakeDelayRoutine);
            _shakeDelayRoutine = StartCoroutine(DelayedShakeRoutine(cameraShakeDelay));
            return;
        }
        PlayCameraShake();
    }

    /// <summary>
    /// The handle is cleared before the shake starts, so StopCameraShake afterwards has no stale
    /// coroutine to stop.
    /// </summary>
    private IEnumerator DelayedShakeRoutine(float delay)
    {
        yield return new WaitForSeconds(Mathf.Max(0f, delay));
        _shakeDelayRoutine = null;
        PlayCameraShake();
    }

    /// <summary>
    /// Restores any previous shake on its own target before capturing a new base, so the old
    /// offset is never taken as the base; with no shake running there is nothing to restore.
    /// </summary>
    private void StartCameraShake(float intensity, float duration)
    {
        // With shakeOnlyOnce, a shake that already played blocks this before the target is
        // touched.
        if (shakeOnlyOnce && _shakeHasPlayed) return;
        RestoreShakeTarget();
        ResolveShakeTarget();
        if (_shakeTarget == null) { Warn("Camera shake skipped: no safe camera target found."); return; }

        _activeShakeIntensity = intensity;
        _activeShakeDuration = duration;
        _shakeTimer = 0f;
        _shakeActive = true;
        _shakeHasPlayed = true;

        // A driven target has its base re-read every frame in UpdateCameraShake, so only a
        // non-driven one stores a fixed base here.
        if (!_shakeTargetDriven)
        {
            _shakeBaseLocalPosition = _shakeTarget.localPosition;
            _shakeBaseLocalRotation = _shakeTarget.localRotation;
        }
    }

    /// <summary>
    /// The envelope comes from the shake's own timer, while the noise comes from Time.time. For
    /// example, 0.175 seconds into a 0.35-second shake, the default curve gives an envelope of 0.5.
    /// </summary>
    private void UpdateCameraShake()
    {
        if (!_shakeActive || _shakeTarget == null) return;
        _shakeTimer += Time.deltaTime;
        float normalizedTime = Mathf.Clamp01(_shakeTimer / Mathf.Max(0.01f, _activeShakeDuration));
        float envelope = EvaluateCurve(cameraShakeCurve, normalizedTime);
        float noiseT = Time.time * Mathf.Max(0.01f, cameraShakeFrequency);

        Vector3 positionOffset = Vector3.zero;
        Quaternion rotationOffset = Quaternion.identity;

        if (usePositionalShake)
        {
            // Each axis samples different Perlin coordinates, so the axes move independently;
            // depth is damped to 35 percent.
            positionOffset = new Vector3(
                NoiseSigned(noiseT, 0.1f),
                NoiseSigned(0.2f, noiseT),
                NoiseSigned(noiseT, noiseT + 0.3f) * 0.35f
            ) * (_activeShakeIntensity * positionalShakeMultiplier * envelope);
        }

        if (useRotationalShake)
        {
            // The roll axis below gets 60 percent of this angle.
            float rot = _activeShakeIntensity * 8f * rotationalShakeMultiplier * envelope;
            rotationOffset = Quaternion.Euler(
                NoiseSigned(noiseT + 11f, 0.4f) * rot,
                NoiseSigned(0.5f, noiseT + 17f) * rot,
                NoiseSigned(noiseT + 23f, noiseT + 29f) * rot * 0.6f
            );
        }

        // The world pose is saved before each offset so RestoreShakeTarget can undo it. The offset
        // uses the target's local directions.
        if (_shakeTargetDriven)
        {
            _drivenBasePosition = _shakeTarget.position;
            _drivenBaseRotation = _shakeTarget.rotation;
            _drivenShakeApplied = true;
            _shakeTarget.position += _shakeTarget.TransformDirection(positionOffset);
            _shakeTarget.rotation *= rotationOffset;
        }
        else
        {
            _shakeTarget.localPosition = _shakeBaseLocalPosition + positionOffset;
            _shakeTarget.localRotation = _shakeBaseLocalRotation * rotationOffset;
        }

        // The last frame still writes an offset; StopCameraShake then restores the base pose.
        if (_shakeTimer >= _activeShakeDuration) StopCameraShake();
    }

    /// <summary>
    /// Order: Camera.main (driven when a controller exists), then the controller's camera target,
    /// then cameraRootOverride.
    /// </summary>
    private void ResolveShakeTarget()
    {
        ThirdPersonController controller = ResolveThirdPersonController(null);
        Camera mainCamera = Camera.main;
        if (mainCamera != null)
        {
            _shakeTarget = mainCamera.transform;
            _shakeTargetDriven = controller != null;
            return;
        }
        if (controller != null && controller.CameraTargetTransform != null)
        {
            _shakeTarget = controller.CameraTargetTransform;
            _shakeTargetDriven = true;
            return;
        }
        if (cameraRootOverride != null)
        {
            _shakeTarget = cameraRootOverride;
            _shakeTargetDriven = false;
        }
    }

    /// <summary>
    /// Undoes only a driven offset that was actually written; a non-driven target is set back to
    /// the base captured at shake start.
    /// </summary>
    private void RestoreShakeTarget()
    {
        if (_shakeTarget == null) return;
        if (_shakeTargetDriven)
        {
            if (_drivenShakeApplied)
            {
                _shakeTarget.position = _drivenBasePosition;
                _shakeTarget.rotation = _drivenBaseRotation;
                _drivenShakeApplied = false;
            }
            return;
        }
        _shakeTarget.localPosition = _shakeBaseLocalPosition;
        _shakeTarget.localRotation = _shakeBaseLocalRotation;
    }

    /// <summary>
    /// Order: override, a component on the aim transform, then any CinemachineCamera in the scene.
    /// </summary>
    private CinemachineCamera ResolveCinemachineCamera(Transform aimTransform)
    {
        if (cinemachineCameraOverride != null) return cinemachineCameraOverride;
        CinemachineCamera camera;
        if (aimTransform != null && aimTransform.TryGetComponent(out camera)) return camera;
        return FindAnyObjectByType<CinemachineCamera>();
    }

    /// <summary>
    /// Same order as the camera lookup, for the follow component.
    /// </summary>
    private CinemachineFollow ResolveCinemachineFollow(Transform aimTransform)
    {
        if (cinemachineFollowOverride != null) return cinemachineFollowOverride;
        CinemachineFollow follow;
        if (aimTransform != null && aimTransform.TryGetComponent(out follow)) return follow;
        return FindAnyObjectByType<CinemachineFollow>();
    }

    /// <summary>
    /// Order: override; then, when autoFind is on, the named object and then Camera.main.
    /// </summary>
    private Transform ResolveCameraAimTransform()
    {
        if (cameraAimTransformOverride != null) return cameraAimTransformOverride;
        if (!autoFindCameraAimTransform) return null;
        if (!string.IsNullOrEmpty(cameraAimObjectName))
        {
            GameObject aimObject = GameObject.Find(cameraAimObjectName);
            if (aimObject != null) return aimObject.transform;
        }
        Camera mainCamera = Camera.main;
        if (mainCamera != null) return mainCamera.transform;
        return null;
    }

    /// <summary>
    /// Order: override, the controller's camera target, then Camera.main.
    /// </summary>
    private Transform ResolveCameraRoot(ThirdPersonController controller)
    {
        if (cameraRootOverride != null) return cameraRootOverride;
        if (controller != null && controller.CameraTargetTransform != null) return controller.CameraTargetTransform;
        Camera mainCamera = Camera.main;
        if (mainCamera != null) return mainCamera.transform;
        return null;
    }

    /// <summary>
    /// The first hit is cached for good, including one from the scene-wide search; the hint and the
    /// current player are only consulted while the cache is empty.
    /// </summary>
    private ThirdPersonController ResolveThirdPersonController(Component hint)
    {
        if (_thirdPersonController != null) return _thirdPersonController;
        if (hint != null)
        {
            _thirdPersonController = hint.GetComponentInParent<ThirdPersonController>();
            if (_thirdPersonController != null) return _thirdPersonController;
        }
        if (_currentPlayer != null)
        {
            _thirdPersonController = _currentPlayer.GetComponentInChildren<ThirdPersonController>();
            if (_thirdPersonController != null) return _thirdPersonController;
        }
        _thirdPersonController = FindAnyObjectByType<ThirdPersonController>();
        return _thirdPersonController;
    }

    private GiantEyeController ResolveGiantEyeController()
    {
        if (giantEyeController != null) return giantEyeController;
        if (!autoFindGiantEyeController) return null;
        giantEyeController = GetComponentInChildren<GiantEyeController>(true);
        if (giantEyeController != null) return giantEyeController;
        if (transform.root != null)
        {
            giantEyeController = transform.root.GetComponentInChildren<GiantEyeController>(true);
            if (giantEyeController != null) return giantEyeController;
        }
        giantEyeController = FindAnyObjectByType<GiantEyeController>();
        return giantEyeController;
    }

    /// <summary>
    /// Prefers the controller's object, then a CharacterController's, then the collider's root.
    /// </summary>
    private GameObject ResolvePlayerObject(Collider other)
    {
        if (other == null) return null;
        ThirdPersonController controller = other.GetComponentInParent<ThirdPersonController>();
        if (controller != null) return controller.gameObject;
        CharacterController characterController = other.GetComponentInParent<CharacterController>();
        if (characterController != null) return characterController.gameObject;
        return other.transform.root != null ? other.transform.root.gameObject : other.gameObject;
    }

    /// <summary>
    /// Accepts a tag match on the collider or its root, or any ThirdPersonController or
    /// CharacterController in the parents, so an untagged character still counts.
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

    /// <summary>
    /// Combines every lock reason into the controller's three lock switches; each flag change must
    /// be followed by this call to take effect.
    /// </summary>
    private void RefreshControllerLocks()
    {
        ThirdPersonController controller = ResolveThirdPersonController(null);
        if (controller == null) return;

        controller.SetMovementInputLocked(_transitionMoveLockActive || _holdMoveLockActive || _stopMoveLockActive);
        controller.SetCameraLookLocked(_stopLookLockActive || _cameraLookLockActive);
        controller.SetSprintLocked(_stopSprintLockActive);
    }

    /// <summary>
    /// With a look target, the start angle is replaced, not offset. For example, direction (1, 0,
    /// 1) gives yaw 45 and pitch 0, and a start yaw of 400 turns it into 405. A direction.y of 0.5
    /// gives pitch -30, then -45 with the default offset.
    /// </summary>
    private Vector2 BuildTargetYawPitch(Vector2 start, Transform cameraRoot)
    {
        Vector2 target = start;
        if (useLookAtTarget && lookAtTarget != null && cameraRoot != null)
        {
            Vector3 direction = lookAtTarget.position - cameraRoot.position;
            // A look target at the camera root's position gives no direction, so the start angle
            // is kept.
            if (direction.sqrMagnitude > 0.0001f)
            {
                direction.Normalize();
                float yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
                // Whole turns are added so the blend from the start yaw, which may lie outside
                // -180..180, takes the short way.
                yaw += 360f * Mathf.RoundToInt((start.x - yaw) / 360f);
                // StarterAssets pitch is inverted: cameraTarget < 0 => look UP, > 0 => look DOWN.
                float pitch = -Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg;
                target = new Vector2(yaw, pitch);
            }
        }
        if (useRotationOffset) target += rotationOffset;
        return target;
    }

    /// <summary>
    /// The offset is applied in the look rotation's local space, pitch from y and yaw from x,
    /// matching the gizmo arrow.
    /// </summary>
    private Quaternion BuildTargetRotation(Quaternion start, Transform cameraRoot)
    {
        Quaternion target = start;
        if (useLookAtTarget && lookAtTarget != null && cameraRoot != null)
        {
            Vector3 direction = lookAtTarget.position - cameraRoot.position;
            if (direction.sqrMagnitude > 0.0001f)
                target = Quaternion.LookRotation(direction.normalized, Vector3.up);
        }
        if (useRotationOffset) target *= Quaternion.Euler(rotationOffset.y, rotationOffset.x, 0f);
        return target;
    }

    /// <summary>
    /// Time is clamped first, so callers can pass elapsed over duration past 1 on the last frame.
    /// </summary>
    private static float EvaluateCurve(AnimationCurve curve, float t)
    {
        t = Mathf.Clamp01(t);
        if (curve == null || curve.length <= 0) return t;
        return curve.Evaluate(t);
    }

    /// <summary>
    /// Maps Perlin output from about 0..1 to about -1..1, so the shake swings both ways around the
    /// base.
    /// </summary>
    private static float NoiseSigned(float x, float y)
    {
        return (Mathf.PerlinNoise(x, y) - 0.5f) * 2f;
    }

    /// <summary>
    /// Stops every coroutine, releases the baseline, clears a temporary offset and the camera
    /// locks, gives back stop control, restores speeds instantly and ends the shake. The base
    /// yaw/pitch and framing values stay as they are.
    /// </summary>
    private void CleanupRuntimeState(bool restoreSpeed)
    {
        if (_cameraRoutine != null) StopCoroutine(_cameraRoutine);
        if (_musicRoutine != null) StopCoroutine(_musicRoutine);
        if (_speedRoutine != null) StopCoroutine(_speedRoutine);
        if (_speedDelayRoutine != null) StopCoroutine(_speedDelayRoutine);
        if (_playerStopRoutine != null) StopCoroutine(_playerStopRoutine);
        if (_shakeDelayRoutine != null) StopCoroutine(_shakeDelayRoutine);
        _cameraRoutine = _musicRoutine = _speedRoutine = _speedDelayRoutine = _playerStopRoutine = _shakeDelayRoutine = null;
        // La baseline n'est valable que pendant le framing visuel.
        CameraRigBaseline.MarkFramingInactive(this);

        // Only the cached controller is used, so nothing is searched for during disable or
        // destroy.
        if (_temporaryCameraOffsetActive && _thirdPersonController != null)
        {
            _thirdPersonController.ClearCameraRotationOffset();
            _temporaryCameraOffsetActive = false;
        }

        _transitionMoveLockActive = false;
        _cameraLookLockActive = false;
        _holdMoveLockActive = false;
        _cameraLookLockActive = false;
        RestorePlayerControl();
        if (restoreSpeed) RestorePlayerSpeedImmediate();
        StopCameraShake();
    }

    /// <summary>
    /// Same result as a restore blend, but set in one step and raising the end event at once.
    /// </summary>
    private void RestorePlayerSpeedImmediate()
    {
        ThirdPersonController controller = ResolveThirdPersonController(null);
        if (controller == null || !_savedOriginalSpeeds) return;
        controller.MoveSpeed = _originalMoveSpeed;
        controller.SprintSpeed = _originalSprintSpeed;
        _savedOriginalSpeeds = false;
        onSpeedOverrideEnded?.Invoke();
    }

    /// <summary>
    /// The object is passed as context, so the console links the message to this trigger.
    /// </summary>
    private void Warn(string message)
    {
        if (debugLogs) Debug.LogWarning("[ChapelEntranceTrigger] " + message, this);
    }

    /// <summary>
    /// Draws a line to the look target, an arrow for rotationOffset applied to the trigger's
    /// rotation, and the trigger volume.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.35f, 0.7f, 0.8f);
        if (lookAtTarget != null) Gizmos.DrawLine(transform.position, lookAtTarget.position);
        Vector3 from = transform.position + Vector3.up * 0.3f;
        Quaternion orientation = transform.rotation * Quaternion.Euler(rotationOffset.y, rotationOffset.x, 0f);
        Vector3 dir = orientation * Vector3.forward;
        Gizmos.DrawLine(from, from + dir * 2f);
        // Two short strokes back from the tip form the arrowhead.
        Gizmos.DrawLine(from + dir * 2f, from + dir * 1.65f + orientation * Vector3.right * 0.18f);
        Gizmos.DrawLine(from + dir * 2f, from + dir * 1.65f - orientation * Vector3.right * 0.18f);

        Collider triggerCollider = GetComponent<Collider>();
        if (triggerCollider is BoxCollider box)
        {
            // The local-to-world matrix draws the box with the trigger's rotation and scale; it is
            // reset after so later gizmos are unaffected.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = new Color(1f, 0.35f, 0.7f, 0.18f);
            Gizmos.DrawCube(box.center, box.size);
            Gizmos.color = new Color(1f, 0.35f, 0.7f, 0.7f);
            Gizmos.DrawWireCube(box.center, box.size);
            Gizmos.matrix = Matrix4x4.identity;
        }
        else if (triggerCollider is SphereCollider sphere)
        {
            Gizmos.color = new Color(1f, 0.35f, 0.7f, 0.35f);
            // The radius is scaled by the largest axis, so a non-uniformly scaled sphere is drawn
            // as its bounding sphere.
            Gizmos.DrawWireSphere(transform.TransformPoint(sphere.center), sphere.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.y, transform.lossyScale.z));
        }
    }

    /// <summary>
    /// Mutable record of one blend's endpoints. The Has flags mark which properties are driven, and
    /// the component fields are where ApplyCameraFraming writes them.
    /// </summary>
    private sealed class CameraFramingState
    {
        public CinemachineCamera CinemachineCamera;
        public Camera UnityCamera;
        public bool HasFov;
        public float StartFov;
        public float TargetFov;
        public bool HasDutch;
        public float StartDutch;
        public float TargetDutch;
        public CinemachineFollow CinemachineFollow;
        public bool HasFollowOffset;
        public Vector3 StartFollowOffset;
        public Vector3 TargetFollowOffset;
        public Transform AimTransform;
        public bool HasAimLocalPosition;
        public Vector3 StartAimLocalPosition;
        public Vector3 TargetAimLocalPosition;
    }
}
