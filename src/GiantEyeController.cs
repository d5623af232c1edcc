/*
 * Drives a large animated eye on a Unity object: it scales a pupil, moves or rotates two eyelids,
 * turns a pivot toward a tagged player, blends renderer colors and emission, and fades a looping
 * sound. Awake finds child references, picks the pivot, caches rest transforms and prepares
 * materials; Start applies the starting mode. Each frame Update eases _visualBlend toward 0 or 1
 * and repaints the materials, and LateUpdate rebuilds the pivot's rotation and scale from the
 * cached rest pose. Pupil, eyelid and loop-audio animations each run as one coroutine, and
 * starting a new one stops the previous one on that channel. EnterMadMode and ExitMadMode switch
 * the shared madMode flag that every per-frame step reads.
 */
using System;
using System.Collections;
using UnityEngine;

public class GiantEyeController : MonoBehaviour
{
    [Header("Auto Setup")]
    public bool autoFindChildReferences = true;

    [Header("Activation")]
    public bool startsMad;
    public bool activateOnStart;
    /// <summary>
    /// Shared state read every frame by the color blend, look, pulse, shake and fear steps;
    /// EnterMadMode and ExitMadMode set it along with their side effects.
    /// </summary>
    public bool madMode;
    public bool debugLogs;

    [Header("Pupil Opening")]
    public Transform pupilTransform;
    public Vector3 closedPupilScale = new Vector3(0.15f, 0.15f, 0.15f);
    public Vector3 openPupilScale = Vector3.one;
    /// <summary>
    /// Target scale after the mad contraction; the default shrinks X and Z and keeps a tall Y,
    /// giving a narrow vertical pupil.
    /// </summary>
    public Vector3 madPupilScale = new Vector3(0.08f, 0.8f, 0.08f);
    public float pupilOpenDuration = 1.5f;
    public float madPupilContractDuration = 0.35f;
    public AnimationCurve pupilOpenCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    public AnimationCurve madPupilCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    public bool openPupilOnMad = true;
    public bool contractPupilOnMad = true;

    /// <summary>
    /// Gates OpenEyelids, CloseEyelids and StartEyelidAnimation alike; when false no eyelid
    /// coroutine starts.
    /// </summary>
    public bool animateEyelids = true;
    [Header("Eyelids")]
    public Transform upperEyelidTransform;
    public Transform lowerEyelidTransform;
    public bool openEyelidsOnMad = true;
    public bool closeEyelidsOnExitMad;
    public float eyelidOpenDuration = 1f;
    public AnimationCurve eyelidOpenCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [Header("Eyelid Positions")]
    public Vector3 upperClosedLocalPosition;
    public Vector3 upperOpenLocalPosition;
    public Vector3 lowerClosedLocalPosition;
    public Vector3 lowerOpenLocalPosition;
    [Header("Eyelid Rotations Optional")]
    public Vector3 upperClosedLocalEuler;
    public Vector3 upperOpenLocalEuler;
    public Vector3 lowerClosedLocalEuler;
    public Vector3 lowerOpenLocalEuler;
    public bool useEyelidLocalPosition = true;
    public bool useEyelidLocalRotation;
    /// <summary>
    /// Lets the Euler fields drive rotation without useEyelidLocalRotation when an eyelid's open
    /// and closed positions match but its angles differ; see ShouldUseEyelidRotation.
    /// </summary>
    public bool autoUseEyelidRotationWhenPositionsMatch = true;
    public bool validateHierarchyOnStart = true;

    [Header("Eye Hierarchy")]
    public Transform eyePivot;
    public Transform scleraTransform;
    public Transform irisTransform;

    [Header("Look At Player")]
    public bool lookAtPlayer = true;
    public string playerTag = "Player";
    public Transform playerTarget;
    /// <summary>
    /// Radius, in world units, from the pivot beyond which the eye stops tracking; also drawn as
    /// the gizmo sphere.
    /// </summary>
    public float detectionDistance = 40f;
    public float lookSpeed = 2.5f;
    public float madLookSpeedMultiplier = 2f;
    /// <summary>
    /// SmoothDamp time for the point the eye aims at, so the gaze trails a moving player instead of
    /// snapping onto it.
    /// </summary>
    public float lookLag = 0.45f;
    /// <summary>
    /// Limits, in degrees, on yaw and pitch relative to the pivot's rest rotation; their absolute
    /// values are used, so a negative entry acts as positive.
    /// </summary>
    public float maxYawAngle = 70f;
    public float maxPitchAngle = 35f;
    public bool onlyLookWhenMad = true;
    /// <summary>
    /// When set, a raycast from the pivot must hit nothing, or hit the player or one of its parents
    /// or children, before tracking is allowed.
    /// </summary>
    public bool requireLineOfSight;

    [Header("Mad Mode Visuals")]
    public bool pulseWhenMad = true;
    public float pulseSpeed = 3f;
    public float pulseAmount = 0.08f;
    public bool shakeWhenMad = true;
    public float shakeAmount = 0.03f;
    public float shakeSpeed = 18f;
    public bool breatheWhenCalm = true;
    public float calmBreatheSpeed = 0.8f;
    public float calmBreatheAmount = 0.025f;

    [Header("Renderer / Material")]
    public Renderer eyeRenderer;
    public Renderer irisRenderer;
    public Renderer pupilRenderer;
    public bool useMaterialColor = true;
    public bool useEmissionIntensity = true;
    public string baseColorPropertyName = "_BaseColor";
    public string emissionPropertyName = "_EmissionColor";
    [Header("DA - Direction Artistique")]
    public Color normalColor = new Color(0.9f, 0.9f, 0.88f, 1f);
    public Color madColor = new Color(1f, 0.35f, 0.7f, 1f);
    public Color pupilColor = Color.black;
    public float normalEmissionIntensity = 0.3f;
    public float madEmissionIntensity = 2.5f;
    public bool keepPupilPureBlack = true;
    public float colorTransitionDuration = 1f;
    public bool forceEnableEmissionKeyword = true;
    /// <summary>
    /// Together with useEmissionIntensity plus forceEnableEmissionKeyword, this selects editing
    /// per-renderer material instances instead of a MaterialPropertyBlock.
    /// </summary>
    public bool useRuntimeMaterialInstance = true;
    /// <summary>
    /// When set, madColor is ignored and a fixed color equal to madColor's default is used as the
    /// mad target.
    /// </summary>
    public bool useSakuraPinkMadMode = true;

    [Header("Animator Optional")]
    public Animator animator;
    public bool useAnimator;
    public string openTriggerName = "OpenPupil";
    public string closeTriggerName = "ClosePupil";
    public string madBoolName = "Mad";

    [Header("Fear Aura Optional")]
    public bool applyFearAura;
    public float fearRadius = 20f;
    public float fearPerSecond = 8f;
    public bool onlyApplyFearWhenMad = true;

    [Header("Audio")]
    public AudioSource audioSource;
    public AudioClip openSound;
    public AudioClip madSound;
    public AudioClip loopMadSound;
    public float audioVolume = 1f;
    public bool loopMadAudio = true;
    public float madLoopFadeDuration = 1f;

    /// <summary>
    /// Smoothed aim point and its SmoothDamp velocity; the flag below marks whether they hold valid
    /// data or must be reseeded from the player position.
    /// </summary>
    Vector3 _laggedLookPosition;
    Vector3 _lookLagVelocity;
    bool _hasLaggedLookPosition;
    /// <summary>
    /// 0 means fully calm colors and 1 fully mad colors; Update moves it toward the madMode target
    /// at a rate set by colorTransitionDuration.
    /// </summary>
    float _visualBlend;
    /// <summary>
    /// One coroutine handle per channel so a new pupil, eyelid or audio animation can stop the one
    /// already running; each routine clears its own handle when it finishes.
    /// </summary>
    Coroutine _pupilRoutine;
    Coroutine _eyelidRoutine;
    Coroutine _madLoopRoutine;
    bool _fearAuraWarned;
    MaterialPropertyBlock _propertyBlock;
    /// <summary>
    /// Rest pose captured in Awake; LateUpdate builds on it each frame and OnDisable writes it
    /// back.
    /// </summary>
    Vector3 _eyeInitialLocalScale = Vector3.one;
    Quaternion _eyeInitialLocalRotation = Quaternion.identity;
    Vector3 _pupilInitialScale = Vector3.one;
    Vector3 _upperInitialLocalPosition;
    Vector3 _lowerInitialLocalPosition;
    Quaternion _upperInitialLocalRotation = Quaternion.identity;
    Quaternion _lowerInitialLocalRotation = Quaternion.identity;
    /// <summary>
    /// Look-at offset relative to the rest rotation, eased every frame and then combined with the
    /// shake in ApplyOrganicMotion.
    /// </summary>
    Quaternion _lookLocalRotation = Quaternion.identity;
    /// <summary>
    /// Records that eyePivot was empty before the fallback, since after Awake the field is never
    /// null and ValidateHierarchy could not tell otherwise.
    /// </summary>
    bool _usingFallbackEyePivot;

    void Awake()
    {
        // Runs first so the transforms it finds are the ones cached below and the renderers it
        // finds are included in material preparation.
        if (autoFindChildReferences)
        {
            AutoFindChildReferences();
        }

        _usingFallbackEyePivot = eyePivot == null;
        if (eyePivot == null)
        {
            eyePivot = transform;
        }

        CacheInitialTransforms();
        PrepareRuntimeMaterials();
        _propertyBlock = new MaterialPropertyBlock();
    }

    void Start()
    {
        if (validateHierarchyOnStart)
        {
            ValidateHierarchy();
        }

        // Snapping the blend to the end value means the first frame already shows the final colors
        // instead of fading in from calm.
        madMode = madMode || startsMad;
        _visualBlend = madMode ? 1f : 0f;
        ApplyVisualMaterials();

        if (activateOnStart)
        {
            // Called before EnterMadMode, so when both flags are set the mad pupil sequence that
            // follows stops this open animation and replaces it.
            OpenPupil();
        }

        if (madMode)
        {
            EnterMadMode();
        }
    }

    void Update()
    {
        float targetBlend = madMode ? 1f : 0f;
        // The 0.01 floor keeps the division valid for a zero or negative duration. Example:
        // duration 1 and deltaTime 0.02 move the blend by 0.02 per frame, about 50 frames from
        // calm to mad.
        float duration = Mathf.Max(0.01f, colorTransitionDuration);
        _visualBlend = Mathf.MoveTowards(_visualBlend, targetBlend, Time.deltaTime / duration);
        ApplyVisualMaterials();
        UpdateFearAura();
    }

    void LateUpdate()
    {
        // Runs in LateUpdate so the pivot's final rotation and scale are written after other
        // scripts and animation for the frame; look must be computed before the motion step reads
        // it.
        UpdateLookRotation();
        ApplyOrganicMotion();
    }

    void OnDisable()
    {
        if (_pupilRoutine != null)
        {
            StopCoroutine(_pupilRoutine);
        }

        if (_eyelidRoutine != null)
        {
            StopCoroutine(_eyelidRoutine);
        }

        if (_madLoopRoutine != null)
        {
            StopCoroutine(_madLoopRoutine);
        }

        if (audioSource != null && audioSource.clip == loopMadSound)
        {
            audioSource.Stop();
        }

        // Puts the pivot, pupil and eyelids back to their Awake values so a disabled eye does not
        // stay mid-animation or mid-pulse.
        RestoreInitialTransforms();
    }

    public void OpenPupil()
    {
        TriggerAnimator(openTriggerName);
        PlayOneShot(openSound);
        // Sound and animator trigger fire immediately even when pupilTransform is missing and
        // StartPupilScale only logs a warning.
        StartPupilScale(openPupilScale, pupilOpenDuration, pupilOpenCurve);
    }

    public void ClosePupil()
    {
        TriggerAnimator(closeTriggerName);
        // Reuses pupilOpenDuration and pupilOpenCurve for closing; no separate close timing
        // exists.
        StartPupilScale(closedPupilScale, pupilOpenDuration, pupilOpenCurve);
    }

    public void OpenEyelids()
    {
        if (!animateEyelids)
        {
            return;
        }

        StartEyelidAnimation(true);
    }

    public void CloseEyelids()
    {
        if (!animateEyelids)
        {
            return;
        }

        StartEyelidAnimation(false);
    }

    public void OpenEyeFully()
    {
        OpenEyelids();
        OpenPupil();
    }

    public void CloseEyeFully()
    {
        CloseEyelids();
        ClosePupil();
    }

    public void EnterMadMode()
    {
        madMode = true;
        // The animator bool and one-shot fire regardless of which pupil branch runs below.
        SetAnimatorMad(true);

        if (openEyelidsOnMad)
        {
            OpenEyelids();
        }

        PlayOneShot(madSound);
        StartMadLoopAudio();

        // With both options on, the pupil first opens fully and then contracts, in one coroutine
        // so the second phase starts only after the first ends; with neither option the pupil is
        // left as it is.
        if (openPupilOnMad && contractPupilOnMad)
        {
            if (_pupilRoutine != null)
            {
                StopCoroutine(_pupilRoutine);
            }

            _pupilRoutine = StartCoroutine(MadPupilSequence());
        }
        else if (openPupilOnMad)
        {
            OpenPupil();
        }
        else if (contractPupilOnMad)
        {
            StartPupilScale(madPupilScale, madPupilContractDuration, madPupilCurve);
        }
    }

    /// <summary>
    /// Leaves the pupil scale untouched; only the flag, animator bool, optional eyelid close and
    /// loop audio change, and the colors fade back through Update.
    /// </summary>
    public void ExitMadMode()
    {
        madMode = false;
        SetAnimatorMad(false);

        if (closeEyelidsOnExitMad)
        {
            CloseEyelids();
        }

        StopMadLoopAudio();
    }

    public void SetMadMode(bool value)
    {
        if (value)
        {
            EnterMadMode();
        }
        else
        {
            ExitMadMode();
        }
    }

    public void ToggleMadMode()
    {
        SetMadMode(!madMode);
    }

    public void SetPlayerTarget(Transform target)
    {
        playerTarget = target;
        // Clearing the flag makes the next look update seed the smoothed aim point at the new
        // target, instead of sweeping over from the old one.
        _hasLaggedLookPosition = false;
    }

    IEnumerator MadPupilSequence()
    {
        // Nesting another IEnumerator in yield return runs it to completion inside this coroutine,
        // so _pupilRoutine stops both phases at once if interrupted.
        yield return AnimatePupilScale(openPupilScale, Mathf.Max(0.01f, pupilOpenDuration), pupilOpenCurve);
        yield return AnimatePupilScale(madPupilScale, Mathf.Max(0.01f, madPupilContractDuration), madPupilCurve);
        _pupilRoutine = null;
    }

    void StartPupilScale(Vector3 targetScale, float duration, AnimationCurve curve)
    {
        if (pupilTransform == null)
        {
            Warn("Pupil scale skipped: pupilTransform is not assigned.", true);
            return;
        }

        if (_pupilRoutine != null)
        {
            StopCoroutine(_pupilRoutine);
        }

        // Duration is floored at 0.01 so the routine's division by it cannot reach zero.
        _pupilRoutine = StartCoroutine(PupilScaleRoutine(targetScale, Mathf.Max(0.01f, duration), curve));
    }

    IEnumerator PupilScaleRoutine(Vector3 targetScale, float duration, AnimationCurve curve)
    {
        yield return AnimatePupilScale(targetScale, duration, curve);
        _pupilRoutine = null;
    }

    IEnumerator AnimatePupilScale(Vector3 targetScale, float duration, AnimationCurve curve)
    {
        if (pupilTransform == null)
        {
            yield break;
        }

        Vector3 start = pupilTransform.localScale;
        float elapsed = 0f;
        // Example: duration 1.5 at deltaTime 0.02 gives about 75 steps; Unclamped lerp lets curves
        // that overshoot 1 push the scale past the target.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = EvaluateCurve(curve, elapsed / duration);
            pupilTransform.localScale = Vector3.LerpUnclamped(start, targetScale, t);
            yield return null;
        }

        // Snaps exactly to the target, since the last loop step may land on an eased value
        // slightly off it.
        pupilTransform.localScale = targetScale;
    }

    void StartEyelidAnimation(bool open)
    {
        if (!animateEyelids)
        {
            return;
        }

        // Proceeds with only one eyelid assigned; ApplyEyelidPose skips the missing one.
        if (upperEyelidTransform == null && lowerEyelidTransform == null)
        {
            Warn("Eyelid animation skipped: no eyelid transforms assigned.", true);
            return;
        }

        if (_eyelidRoutine != null)
        {
            StopCoroutine(_eyelidRoutine);
        }

        _eyelidRoutine = StartCoroutine(EyelidAnimationRoutine(open));
    }

    IEnumerator EyelidAnimationRoutine(bool open)
    {
        float duration = Mathf.Max(0.01f, eyelidOpenDuration);
        float elapsed = 0f;

        // Start pose is read when the animation begins, so interrupting a close with an open
        // continues from the current mid-way pose rather than jumping.
        Vector3 upperStartPos = upperEyelidTransform != null ? upperEyelidTransform.localPosition : Vector3.zero;
        Vector3 lowerStartPos = lowerEyelidTransform != null ? lowerEyelidTransform.localPosition : Vector3.zero;
        Quaternion upperStartRot = upperEyelidTransform != null ? upperEyelidTransform.localRotation : Quaternion.identity;
        Quaternion lowerStartRot = lowerEyelidTransform != null ? lowerEyelidTransform.localRotation : Quaternion.identity;

        Vector3 upperTargetPos = open ? upperOpenLocalPosition : upperClosedLocalPosition;
        Vector3 lowerTargetPos = open ? lowerOpenLocalPosition : lowerClosedLocalPosition;
        Quaternion upperTargetRot = Quaternion.Euler(open ? upperOpenLocalEuler : upperClosedLocalEuler);
        Quaternion lowerTargetRot = Quaternion.Euler(open ? lowerOpenLocalEuler : lowerClosedLocalEuler);

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float eased = EvaluateCurve(eyelidOpenCurve, elapsed / duration);
            ApplyEyelidPose(eased, upperStartPos, upperTargetPos, lowerStartPos, lowerTargetPos, upperStartRot, upperTargetRot, lowerStartRot, lowerTargetRot);
            yield return null;
        }

        // Final call with t = 1 lands exactly on the targets regardless of the last frame's eased
        // value.
        ApplyEyelidPose(1f, upperStartPos, upperTargetPos, lowerStartPos, lowerTargetPos, upperStartRot, upperTargetRot, lowerStartRot, lowerTargetRot);
        _eyelidRoutine = null;
    }

    /// <summary>
    /// Shared by every frame of the eyelid coroutine; which of position and rotation it writes
    /// depends on useEyelidLocalPosition and ShouldUseEyelidRotation for each lid.
    /// </summary>
    void ApplyEyelidPose(
        float t,
        Vector3 upperStartPos,
        Vector3 upperTargetPos,
        Vector3 lowerStartPos,
        Vector3 lowerTargetPos,
        Quaternion upperStartRot,
        Quaternion upperTargetRot,
        Quaternion lowerStartRot,
        Quaternion lowerTargetRot)
    {
        if (upperEyelidTransform != null)
        {
            if (useEyelidLocalPosition)
            {
                upperEyelidTransform.localPosition = Vector3.LerpUnclamped(upperStartPos, upperTargetPos, t);
            }

            if (ShouldUseEyelidRotation(true))
            {
                upperEyelidTransform.localRotation = Quaternion.SlerpUnclamped(upperStartRot, upperTargetRot, t);
            }
        }

        if (lowerEyelidTransform != null)
        {
            if (useEyelidLocalPosition)
            {
                lowerEyelidTransform.localPosition = Vector3.LerpUnclamped(lowerStartPos, lowerTargetPos, t);
            }

            if (ShouldUseEyelidRotation(false))
            {
                lowerEyelidTransform.localRotation = Quaternion.SlerpUnclamped(lowerStartRot, lowerTargetRot, t);
            }
        }
    }

    /// <summary>
    /// Instant version of the eyelid pose used by the preview context-menu commands, writing the
    /// target values directly with the same position and rotation rules.
    /// </summary>
    void ApplyEyelidState(bool open)
    {
        if (upperEyelidTransform != null)
        {
            if (useEyelidLocalPosition)
            {
                upperEyelidTransform.localPosition = open ? upperOpenLocalPosition : upperClosedLocalPosition;
            }

            if (ShouldUseEyelidRotation(true))
            {
                upperEyelidTransform.localRotation = Quaternion.Euler(open ? upperOpenLocalEuler : upperClosedLocalEuler);
            }
        }

        if (lowerEyelidTransform != null)
        {
            if (useEyelidLocalPosition)
            {
                lowerEyelidTransform.localPosition = open ? lowerOpenLocalPosition : lowerClosedLocalPosition;
            }

            if (ShouldUseEyelidRotation(false))
            {
                lowerEyelidTransform.localRotation = Quaternion.Euler(open ? lowerOpenLocalEuler : lowerClosedLocalEuler);
            }
        }
    }

    /// <summary>
    /// Decides per lid whether rotation is written. Example: closed and open positions both (0,
    /// 0.1, 0) give samePosition (squared distance below 0.000001, i.e. under 0.001 units apart),
    /// and closed Euler (0,0,0) versus open (40,0,0) differ by 40 degrees, above the 0.01
    /// threshold, so rotation is used.
    /// </summary>
    bool ShouldUseEyelidRotation(bool upper)
    {
        if (useEyelidLocalRotation)
        {
            return true;
        }

        // Auto mode only applies when positions are being animated, because matching positions are
        // what signal a rotation-driven lid.
        if (!autoUseEyelidRotationWhenPositionsMatch || !useEyelidLocalPosition)
        {
            return false;
        }

        Vector3 closedPosition = upper ? upperClosedLocalPosition : lowerClosedLocalPosition;
        Vector3 openPosition = upper ? upperOpenLocalPosition : lowerOpenLocalPosition;
        Vector3 closedEuler = upper ? upperClosedLocalEuler : lowerClosedLocalEuler;
        Vector3 openEuler = upper ? upperOpenLocalEuler : lowerOpenLocalEuler;

        bool samePosition = (closedPosition - openPosition).sqrMagnitude < 0.000001f;
        bool differentRotation = Quaternion.Angle(Quaternion.Euler(closedEuler), Quaternion.Euler(openEuler)) > 0.01f;
        return samePosition && differentRotation;
    }

    void StartMadLoopAudio()
    {
        if (!loopMadAudio || audioSource == null || loopMadSound == null)
        {
            return;
        }

        if (_madLoopRoutine != null)
        {
            StopCoroutine(_madLoopRoutine);
        }

        // A running fade-out is stopped first, so re-entering mad mode fades up from whatever
        // volume the loop currently has.
        _madLoopRoutine = StartCoroutine(MadLoopFadeRoutine(true));
    }

    void StopMadLoopAudio()
    {
        // Only a source that holds the mad loop is faded out and stopped, so a loop that was never
        // started leaves the volume of later one-shots and any other clip alone.
        if (audioSource == null || loopMadSound == null || audioSource.clip != loopMadSound)
        {
            return;
        }

        if (_madLoopRoutine != null)
        {
            StopCoroutine(_madLoopRoutine);
        }

        _madLoopRoutine = StartCoroutine(MadLoopFadeRoutine(false));
    }

    IEnumerator MadLoopFadeRoutine(bool fadeIn)
    {
        float duration = Mathf.Max(0.01f, madLoopFadeDuration);
        // Fading starts from the source's current volume, so a fade-in after a partial fade-out
        // rises from that level, not from zero.
        float startVolume = audioSource.volume;
        float targetVolume = fadeIn ? Mathf.Clamp01(audioVolume) : 0f;

        if (fadeIn)
        {
            // Assigning the loop clip here is what later lets StopMadLoopAudio and OnDisable
            // recognise that this source holds the mad loop.
            audioSource.clip = loopMadSound;
            audioSource.loop = true;
            if (!audioSource.isPlaying)
            {
                audioSource.Play();
            }
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // SmoothStep eases the fade at both ends; the lerp factor stays within 0..1 because
            // SmoothStep clamps its input.
            audioSource.volume = Mathf.Lerp(startVolume, targetVolume, Mathf.SmoothStep(0f, 1f, elapsed / duration));
            yield return null;
        }

        audioSource.volume = targetVolume;
        if (!fadeIn)
        {
            // Stopping only after reaching zero avoids an audible cut while the loop is still
            // loud.
            audioSource.Stop();
        }

        _madLoopRoutine = null;
    }

    void UpdateLookRotation()
    {
        if (eyePivot == null)
        {
            _lookLocalRotation = Quaternion.identity;
            return;
        }

        // When not tracking, the offset eases back toward the rest pose and the lag flag is
        // cleared so a later target is reseeded instead of smoothed from a stale point.
        if (!ShouldLookAtPlayer(out Vector3 playerPosition))
        {
            // 1 - exp(-speed * dt) is a frame-rate independent blend factor. Example: lookSpeed
            // 2.5 at dt 0.02 gives about 0.049 of the remaining angle per frame.
            _lookLocalRotation = Quaternion.Slerp(_lookLocalRotation, Quaternion.identity, 1f - Mathf.Exp(-lookSpeed * Time.deltaTime));
            _hasLaggedLookPosition = false;
            return;
        }

        if (!_hasLaggedLookPosition)
        {
            _laggedLookPosition = playerPosition;
            _lookLagVelocity = Vector3.zero;
            _hasLaggedLookPosition = true;
        }

        _laggedLookPosition = Vector3.SmoothDamp(_laggedLookPosition, playerPosition, ref _lookLagVelocity, Mathf.Max(0.01f, lookLag));

        Vector3 worldDirection = _laggedLookPosition - eyePivot.position;
        // A target almost on top of the pivot has no usable direction, so the previous offset is
        // kept for this frame.
        if (worldDirection.sqrMagnitude < 0.0001f)
        {
            return;
        }

        // Converts the aim direction into the parent's space and then undoes the rest rotation, so
        // yaw and pitch are measured from the pose cached in Awake, matching how
        // ApplyOrganicMotion composes the rotation.
        Vector3 parentLocalDirection = Quaternion.Inverse(eyePivot.parent != null ? eyePivot.parent.rotation : Quaternion.identity) * worldDirection.normalized;
        Quaternion inverseBase = Quaternion.Inverse(_eyeInitialLocalRotation);
        Vector3 localDirection = inverseBase * parentLocalDirection;

        // Yaw from the forward plane and pitch from the vertical component; pitch is negated
        // because a positive X rotation turns forward downward. Example: local direction (0.707,
        // 0, 0.707) gives yaw 45 and pitch 0.
        float yaw = Mathf.Atan2(localDirection.x, localDirection.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Asin(Mathf.Clamp(localDirection.y, -1f, 1f)) * Mathf.Rad2Deg;

        yaw = Mathf.Clamp(yaw, -Mathf.Abs(maxYawAngle), Mathf.Abs(maxYawAngle));
        pitch = Mathf.Clamp(pitch, -Mathf.Abs(maxPitchAngle), Mathf.Abs(maxPitchAngle));

        Quaternion targetLocalRotation = Quaternion.Euler(pitch, yaw, 0f);
        // Mad mode multiplies the turn speed; with defaults 2.5 and 2 the rate becomes 5, giving
        // about 0.095 per frame at dt 0.02.
        float speed = lookSpeed * (madMode ? Mathf.Max(0.01f, madLookSpeedMultiplier) : 1f);
        _lookLocalRotation = Quaternion.Slerp(_lookLocalRotation, targetLocalRotation, 1f - Mathf.Exp(-speed * Time.deltaTime));
    }

    bool ShouldLookAtPlayer(out Vector3 targetPosition)
    {
        targetPosition = Vector3.zero;
        if (!lookAtPlayer)
        {
            return false;
        }

        if (onlyLookWhenMad && !madMode)
        {
            return false;
        }

        // While no target is set, the tag lookup repeats every call until an object with that tag
        // exists.
        if (playerTarget == null && !string.IsNullOrEmpty(playerTag))
        {
            GameObject playerObject = GameObject.FindGameObjectWithTag(playerTag);
            if (playerObject != null)
            {
                playerTarget = playerObject.transform;
            }
        }

        if (playerTarget == null || eyePivot == null)
        {
            return false;
        }

        targetPosition = playerTarget.position;
        float distance = Vector3.Distance(eyePivot.position, targetPosition);
        if (distance > detectionDistance)
        {
            return false;
        }

        if (!requireLineOfSight)
        {
            return true;
        }

        Vector3 direction = targetPosition - eyePivot.position;
        // Casts against all layers and ignores trigger colliders; the ray length equals the
        // distance, so a clear ray means nothing stands between pivot and target.
        if (!Physics.Raycast(eyePivot.position, direction.normalized, out RaycastHit hit, distance, ~0, QueryTriggerInteraction.Ignore))
        {
            return true;
        }

        // Accepts a hit on the player, on a child of it, or on one of its parents, so colliders
        // placed above or below the tagged transform still count as the player.
        return hit.transform == playerTarget || hit.transform.IsChildOf(playerTarget) || playerTarget.IsChildOf(hit.transform);
    }

    void ApplyOrganicMotion()
    {
        if (eyePivot == null)
        {
            return;
        }

        float lift = 0f;

        // Pulse and breathing are exclusive, chosen by madMode. Example: pulseAmount 0.08 swings
        // the scale factor between 0.92 and 1.08 of the rest scale.
        if (madMode && pulseWhenMad)
        {
            lift += Mathf.Sin(Time.time * pulseSpeed) * pulseAmount;
        }
        else if (!madMode && breatheWhenCalm)
        {
            lift += Mathf.Sin(Time.time * calmBreatheSpeed) * calmBreatheAmount;
        }

        Quaternion shakeRotation = Quaternion.identity;
        if (madMode && shakeWhenMad && shakeAmount > 0f)
        {
            float time = Time.time * shakeSpeed;
            // Example: shakeAmount 0.03 becomes about 0.6 degrees of tilt on X and Y and half that
            // on Z, each driven by a different Perlin sample so the axes do not move in step.
            float tiltMagnitude = shakeAmount * 20f;
            shakeRotation = Quaternion.Euler(
                NoiseSigned(time, 0.1f) * tiltMagnitude,
                NoiseSigned(0.2f, time) * tiltMagnitude,
                NoiseSigned(time, time + 0.3f) * tiltMagnitude * 0.5f);
        }

        // Rotation is rebuilt from the rest pose each frame rather than accumulated, so look and
        // shake never drift.
        eyePivot.localRotation = _eyeInitialLocalRotation * _lookLocalRotation * shakeRotation;
        // The 0.01 floor keeps the scale positive even when a large pulse or breathe amount would
        // push the factor to zero or below.
        eyePivot.localScale = _eyeInitialLocalScale * Mathf.Max(0.01f, 1f + lift);
    }

    void ApplyVisualMaterials()
    {
        if (!useMaterialColor && !useEmissionIntensity)
        {
            return;
        }

        Color targetColor = useSakuraPinkMadMode ? new Color(1f, 0.35f, 0.7f, 1f) : madColor;
        Color eyeColor = Color.Lerp(normalColor, targetColor, _visualBlend);
        // Example: at blend 0.5 with defaults, emission is halfway between 0.3 and 2.5, namely
        // 1.4.
        float eyeEmission = Mathf.Lerp(normalEmissionIntensity, madEmissionIntensity, _visualBlend);

        ApplyRendererVisual(eyeRenderer, eyeColor, eyeEmission, false);
        ApplyRendererVisual(irisRenderer, eyeColor, eyeEmission, false);
        // The pupil gets zero emission and either black or pupilColor, with no blend toward the
        // mad color.
        ApplyRendererVisual(pupilRenderer, keepPupilPureBlack ? Color.black : pupilColor, 0f, true);
    }

    void ApplyRendererVisual(Renderer targetRenderer, Color color, float emissionIntensity, bool pupil)
    {
        if (targetRenderer == null)
        {
            return;
        }

        // Same condition PrepareRuntimeMaterials uses in Awake. Reading Renderer.materials yields
        // per-renderer material instances, so changes here affect only this renderer.
        bool usingMaterialInstances = useRuntimeMaterialInstance || (useEmissionIntensity && forceEnableEmissionKeyword);
        if (usingMaterialInstances)
        {
            Material[] materials = targetRenderer.materials;
            foreach (Material mat in materials)
            {
                if (mat == null)
                {
                    continue;
                }

                ApplyMaterial(mat, color, emissionIntensity, pupil);
            }
            return;
        }

        // Property-block path: reads the renderer's existing block so unrelated overrides survive,
        // then sets only the configured properties.
        targetRenderer.GetPropertyBlock(_propertyBlock);

        if (useMaterialColor && !string.IsNullOrEmpty(baseColorPropertyName))
        {
            _propertyBlock.SetColor(baseColorPropertyName, color);
        }

        if (useEmissionIntensity && !string.IsNullOrEmpty(emissionPropertyName))
        {
            // Color times intensity scales all four channels, alpha included. Example: (1, 0.35,
            // 0.7, 1) at 2.5 gives (2.5, 0.875, 1.75, 2.5).
            _propertyBlock.SetColor(emissionPropertyName, color * emissionIntensity);
        }

        targetRenderer.SetPropertyBlock(_propertyBlock);
    }

    void ApplyMaterial(Material mat, Color color, float emissionIntensity, bool pupil)
    {
        if (mat == null)
        {
            return;
        }

        if (useMaterialColor)
        {
            // Falls back to the "_Color" property when the configured base color property is empty
            // or absent on the material.
            if (!string.IsNullOrEmpty(baseColorPropertyName) && mat.HasProperty(baseColorPropertyName))
            {
                mat.SetColor(baseColorPropertyName, color);
            }
            else if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", color);
            }
        }

        if (useEmissionIntensity && !pupil)
        {
            if (forceEnableEmissionKeyword)
            {
                mat.EnableKeyword("_EMISSION");
            }

            // Clears the EmissiveIsBlack flag so global illumination treats the material as
            // emissive.
            mat.globalIlluminationFlags &= ~MaterialGlobalIlluminationFlags.EmissiveIsBlack;

            if (!string.IsNullOrEmpty(emissionPropertyName) && mat.HasProperty(emissionPropertyName))
            {
                mat.SetColor(emissionPropertyName, color * emissionIntensity);
            }
        }
        else if (pupil && mat.HasProperty(emissionPropertyName))
        {
            mat.SetColor(emissionPropertyName, Color.black);
        }
    }

    [ContextMenu("Capture Current Eyelids As Closed")]
    void CaptureCurrentEyelidsAsClosed()
    {
        if (upperEyelidTransform != null)
        {
            upperClosedLocalPosition = upperEyelidTransform.localPosition;
            // localEulerAngles returns angles in the 0 to 360 range; Quaternion.Euler produces the
            // same rotation from them, so the stored values round-trip.
            upperClosedLocalEuler = upperEyelidTransform.localEulerAngles;
        }

        if (lowerEyelidTransform != null)
        {
            lowerClosedLocalPosition = lowerEyelidTransform.localPosition;
            lowerClosedLocalEuler = lowerEyelidTransform.localEulerAngles;
        }
    }

    [ContextMenu("Capture Current Eyelids As Open")]
    void CaptureCurrentEyelidsAsOpen()
    {
        if (upperEyelidTransform != null)
        {
            upperOpenLocalPosition = upperEyelidTransform.localPosition;
            upperOpenLocalEuler = upperEyelidTransform.localEulerAngles;
        }

        if (lowerEyelidTransform != null)
        {
            lowerOpenLocalPosition = lowerEyelidTransform.localPosition;
            lowerOpenLocalEuler = lowerEyelidTransform.localEulerAngles;
        }
    }

    [ContextMenu("Preview Open Eyelids")]
    void PreviewOpenEyelids()
    {
        ApplyEyelidState(true);
    }

    [ContextMenu("Preview Closed Eyelids")]
    void PreviewClosedEyelids()
    {
        ApplyEyelidState(false);
    }

    /// <summary>
    /// Each lookup runs only for an empty field, so references set in the Inspector are never
    /// replaced; the pupil renderer is taken from the pupil transform found just before.
    /// </summary>
    void AutoFindChildReferences()
    {
        if (pupilTransform == null)
        {
            AssignTransformByName(ref pupilTransform, "Pupille");
        }

        if (upperEyelidTransform == null)
        {
            AssignTransformByName(ref upperEyelidTransform, "paupiere haute", "paupière haute");
        }

        if (lowerEyelidTransform == null)
        {
            AssignTransformByName(ref lowerEyelidTransform, "paupiere basse", "paupière basse");
        }

        if (eyeRenderer == null)
        {
            Transform eyeMesh = FindChildByName("Oeil", "Œil");
            if (eyeMesh != null)
            {
                eyeRenderer = eyeMesh.GetComponent<Renderer>();
                if (debugLogs && eyeRenderer != null)
                {
                    Debug.Log($"[{nameof(GiantEyeController)}] Auto-assigned eyeRenderer from child '{eyeMesh.name}'.", this);
                }
            }
        }

        if (pupilRenderer == null)
        {
            if (pupilTransform != null)
            {
                pupilRenderer = pupilTransform.GetComponent<Renderer>();
                if (debugLogs && pupilRenderer != null)
                {
                    Debug.Log($"[{nameof(GiantEyeController)}] Auto-assigned pupilRenderer from pupilTransform.", this);
                }
            }
        }
    }

    /// <summary>
    /// Leaves the field untouched when no child matches, so it stays null and later steps skip or
    /// warn.
    /// </summary>
    void AssignTransformByName(ref Transform field, params string[] names)
    {
        Transform found = FindChildByName(names);
        if (found == null)
        {
            return;
        }

        field = found;
        if (debugLogs)
        {
            Debug.Log($"[{nameof(GiantEyeController)}] Auto-assigned {found.name}.", this);
        }
    }

    Transform FindChildByName(params string[] names)
    {
        if (names == null || names.Length == 0)
        {
            return null;
        }

        // The search includes inactive children and returns the first transform in hierarchy order
        // whose name matches any entry, compared case-insensitively; this object's own transform
        // is skipped.
        Transform[] all = GetComponentsInChildren<Transform>(true);
        foreach (Transform t in all)
        {
            if (t == null || t == transform)
            {
                continue;
            }

            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(t.name, names[i], StringComparison.OrdinalIgnoreCase))
                {
                    return t;
                }
            }
        }

        return null;
    }

    void PrepareRuntimeMaterials()
    {
        // Runs only under the same condition that makes ApplyRendererVisual use material
        // instances, so both paths agree.
        if (!useRuntimeMaterialInstance && !(useEmissionIntensity && forceEnableEmissionKeyword))
        {
            return;
        }

        PrepareRendererMaterials(eyeRenderer);
        PrepareRendererMaterials(irisRenderer);
        PrepareRendererMaterials(pupilRenderer);
    }

    void PrepareRendererMaterials(Renderer targetRenderer)
    {
        if (targetRenderer == null)
        {
            return;
        }

        // Reading materials here creates the per-renderer instances in Awake, before the first
        // color update.
        Material[] materials = targetRenderer.materials;
        for (int i = 0; i < materials.Length; i++)
        {
            Material mat = materials[i];
            if (mat == null)
            {
                continue;
            }

            if (useEmissionIntensity && forceEnableEmissionKeyword)
            {
                mat.EnableKeyword("_EMISSION");
            }
        }
    }

    /// <summary>
    /// eyePivot is never null after Awake's fallback, so this guard only matters if the method is
    /// called elsewhere.
    /// </summary>
    void CacheInitialTransforms()
    {
        if (eyePivot == null)
        {
            return;
        }

        _eyeInitialLocalRotation = eyePivot.localRotation;
        _eyeInitialLocalScale = eyePivot.localScale;

        if (pupilTransform != null)
        {
            _pupilInitialScale = pupilTransform.localScale;
        }

        if (upperEyelidTransform != null)
        {
            _upperInitialLocalPosition = upperEyelidTransform.localPosition;
            _upperInitialLocalRotation = upperEyelidTransform.localRotation;
        }

        if (lowerEyelidTransform != null)
        {
            _lowerInitialLocalPosition = lowerEyelidTransform.localPosition;
            _lowerInitialLocalRotation = lowerEyelidTransform.localRotation;
        }
    }

    void RestoreInitialTransforms()
    {
        if (eyePivot != null)
        {
            eyePivot.localRotation = _eyeInitialLocalRotation;
            eyePivot.localScale = _eyeInitialLocalScale;
        }

        if (pupilTransform != null)
        {
            pupilTransform.localScale = _pupilInitialScale;
        }

        if (upperEyelidTransform != null)
        {
            upperEyelidTransform.localPosition = _upperInitialLocalPosition;
            upperEyelidTransform.localRotation = _upperInitialLocalRotation;
        }

        if (lowerEyelidTransform != null)
        {
            lowerEyelidTransform.localPosition = _lowerInitialLocalPosition;
            lowerEyelidTransform.localRotation = _lowerInitialLocalRotation;
        }
    }

    void ValidateHierarchy()
    {
        if (_usingFallbackEyePivot)
        {
            Warn("eyePivot was not assigned; using this transform as fallback. This works for Oeil_Final, but a centered EyePivot child is cleaner if rotation looks odd.", debugLogs);
        }

        // The pupil check runs only when a mad option would move the pupil.
        if ((openPupilOnMad || contractPupilOnMad) && pupilTransform == null)
        {
            Warn("pupilTransform is missing. Pupil opening/contraction cannot run on a fused mesh.", true);
        }

        if (animateEyelids && upperEyelidTransform == null && lowerEyelidTransform == null)
        {
            Warn("animateEyelids is enabled but no eyelid transforms are assigned or auto-found.", true);
        }

        // Color and emission warnings apply only when at least one material feature is enabled.
        if ((useMaterialColor || useEmissionIntensity) && eyeRenderer == null && irisRenderer == null)
        {
            Warn("No eyeRenderer/irisRenderer assigned. Eye surface color and emission will not change.", true);
        }

        if ((useMaterialColor || useEmissionIntensity) && pupilRenderer == null)
        {
            Warn("pupilRenderer is missing. The script cannot force the pupil material to pure black.", true);
        }

        if (useAnimator && animator == null)
        {
            Warn("useAnimator is enabled but animator is not assigned.", true);
        }
    }

    /// <summary>
    /// Reaches no fear target; once enabled and active it logs one warning and sets the flag so the
    /// message is not repeated every frame.
    /// </summary>
    void UpdateFearAura()
    {
        if (!applyFearAura)
        {
            return;
        }

        if (onlyApplyFearWhenMad && !madMode)
        {
            return;
        }

        if (!_fearAuraWarned)
        {
            Warn("Fear aura is enabled, but TraumaManager has no clean additive fear API. Leave this wired through UnityEvents or add a dedicated bridge if needed.", true);
            _fearAuraWarned = true;
        }
    }

    void TriggerAnimator(string triggerName)
    {
        if (!useAnimator || animator == null || string.IsNullOrEmpty(triggerName))
        {
            return;
        }

        animator.SetTrigger(triggerName);
    }

    void SetAnimatorMad(bool value)
    {
        if (!useAnimator || animator == null || string.IsNullOrEmpty(madBoolName))
        {
            return;
        }

        animator.SetBool(madBoolName, value);
    }

    void PlayOneShot(AudioClip clip)
    {
        if (audioSource == null || clip == null)
        {
            return;
        }

        // One-shots are clamped to 0..1 volume and do not change the source's clip, so they layer
        // over the mad loop.
        audioSource.PlayOneShot(clip, Mathf.Clamp01(audioVolume));
    }

    /// <summary>
    /// Messages flagged as a feature that cannot work are always logged; others appear only with
    /// debugLogs on.
    /// </summary>
    void Warn(string message, bool optionCannotWork = false)
    {
        if (!debugLogs && !optionCannotWork)
        {
            return;
        }

        Debug.LogWarning($"[{nameof(GiantEyeController)}] {message}", this);
    }

    /// <summary>
    /// Clamps t to 0..1 before evaluating; a null or keyless curve falls back to linear, returning
    /// t itself.
    /// </summary>
    static float EvaluateCurve(AnimationCurve curve, float t)
    {
        t = Mathf.Clamp01(t);
        if (curve == null || curve.length <= 0)
        {
            return t;
        }

        return curve.Evaluate(t);
    }

    static float NoiseSigned(float x, float y)
    {
        // Maps Perlin output, roughly 0..1, to roughly -1..1 so the shake tilts both ways around
        // the rest pose.
        return (Mathf.PerlinNoise(x, y) - 0.5f) * 2f;
    }

    /// <summary>
    /// Editor-only drawing: the detection sphere, a line to the current target, the forward axis,
    /// and four lines at the yaw and pitch limits, all around the pivot's current rotation.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        Transform gizmoOrigin = eyePivot != null ? eyePivot : transform;

        Gizmos.color = new Color(1f, 0.35f, 0.7f, 0.25f);
        Gizmos.DrawWireSphere(gizmoOrigin.position, detectionDistance);

        if (playerTarget != null)
        {
            Gizmos.color = new Color(1f, 0.35f, 0.7f, 0.9f);
            Gizmos.DrawLine(gizmoOrigin.position, playerTarget.position);
        }

        Gizmos.color = Color.white;
        Gizmos.DrawLine(gizmoOrigin.position, gizmoOrigin.position + gizmoOrigin.forward * 3f);

        Gizmos.color = new Color(1f, 0.35f, 0.7f, 0.6f);
        Quaternion leftYaw = gizmoOrigin.rotation * Quaternion.Euler(0f, -Mathf.Abs(maxYawAngle), 0f);
        Quaternion rightYaw = gizmoOrigin.rotation * Quaternion.Euler(0f, Mathf.Abs(maxYawAngle), 0f);
        Quaternion upPitch = gizmoOrigin.rotation * Quaternion.Euler(-Mathf.Abs(maxPitchAngle), 0f, 0f);
        Quaternion downPitch = gizmoOrigin.rotation * Quaternion.Euler(Mathf.Abs(maxPitchAngle), 0f, 0f);

        Gizmos.DrawLine(gizmoOrigin.position, gizmoOrigin.position + leftYaw * Vector3.forward * 2.5f);
        Gizmos.DrawLine(gizmoOrigin.position, gizmoOrigin.position + rightYaw * Vector3.forward * 2.5f);
        Gizmos.DrawLine(gizmoOrigin.position, gizmoOrigin.position + upPitch * Vector3.forward * 2.5f);
        Gizmos.DrawLine(gizmoOrigin.position, gizmoOrigin.position + downPitch * Vector3.forward * 2.5f);
    }
}
