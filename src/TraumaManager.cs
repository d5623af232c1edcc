/*
 * Runs one trauma gauge that rises every frame. It climbs at a passive rate, or at a faster rate
 * while any registered eye is watching; the rate is scaled by an external multiplier and clamped
 * to maxTrauma. Eyes report in through the watch and haunt setters. Update first drops invalid
 * eyes, then feeds the normalized trauma and the watch state into player speed, eyes grown on the
 * player's bones, render-texture pixelation, URP chromatic aberration and vignette, floating fear
 * texts and a looping whisper source. LateUpdate adds a Perlin-noise camera shake, first removing
 * the previous frame's offset so offsets never pile up.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using TMPro;

/// <summary>
/// The high execution order makes Unity run this component's Update and LateUpdate after components
/// with lower order values. The shake is therefore added on top of whatever camera pose those
/// scripts wrote in the same frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public class TraumaManager : MonoBehaviour
{
    // --- SINGLETON ROBUSTE ---
    public static TraumaManager Instance { get; private set; }

    // --- VARIABLES DE TRAUMA ---
    [Header("Jauge de Trauma")]
    [Tooltip("Niveau actuel de trauma (0.0 = aucun trauma, 1.0 = trauma maximal)")]
    [Range(0f, 1f)]
    public float currentTrauma = 0f;

    [Tooltip("Slider UI optionnel pour afficher la jauge de trauma")]
    public Slider traumaSlider;
    
    /// <summary>
    /// Per-second gain used while no eye watches. Update multiplies it by externalRateMultiplier
    /// and Time.deltaTime, so at multiplier 1 a rate of 0.01 fills a maxTrauma of 1 in 100 seconds.
    /// </summary>
    [Tooltip("Vitesse d'augmentation naturelle et continue de la jauge par seconde (ex: 0.01 = +1% par seconde)")]
    public float passiveTraumaRate = 0.01f;
    
    /// <summary>
    /// Replaces the passive rate rather than adding to it, and the number of watching eyes does not
    /// change it. At 0.08 and multiplier 1, the gauge goes from 0 to 1 in 12.5 seconds.
    /// </summary>
    [Tooltip("Vitesse d'augmentation de la jauge par seconde lorsqu'au moins un œil regarde le joueur (non cumulable)")]
    public float watchedTraumaRate = 0.08f;

    /// <summary>
    /// Every normalization divides by Mathf.Max(0.0001, maxTrauma), so zero or a negative value
    /// never divides by zero. The Range attribute on currentTrauma only limits inspector editing;
    /// Update clamps the gauge to this value instead.
    /// </summary>
    [Header("Compatibilité Système Rêves (DreamFood)")]
    [Tooltip("Valeur maximale autorisée pour le trauma (1.0 par défaut, modulable par les éléments de rêve)")]
    public float maxTrauma = 1.0f;

    /// <summary>
    /// Multiplies both rates. Zero or below makes IsFrozen true, which also suppresses watch
    /// visuals, shake, whispers, fear texts and haunt slowdown. A negative value turns the rate
    /// negative, so the gauge drains toward 0 while the game counts as frozen.
    /// </summary>
    [Tooltip("Multiplicateur externe de vitesse (1.0 = normal, 0.0 = gelé, <1.0 = ralenti, piloté par TraumaGaugeController ou IntroManager)")]
    public float externalRateMultiplier = 1.0f;
    public bool IsFrozen => externalRateMultiplier <= 0f;

    /// <summary>
    /// While set, Update writes 0 to both currentTrauma and externalRateMultiplier at the start of
    /// every frame. Any outside write to the multiplier is therefore overwritten, and the game
    /// stays frozen.
    /// </summary>
    [Tooltip("Verrouillage absolu du trauma à 0 (activé automatiquement par EndingManager pour la fin)")]
    public bool isTraumaPermanentlyLockedAtZero;

    [Header("Caméra Cible (Cinemachine ou Unity Camera)")]
    [Tooltip("Glisser ici ton GameObject Cinemachine ('PlayerFollowCamera' ou Virtual Camera) si souhaité")]
    public GameObject cinemachineCameraTarget;
    /// <summary>
    /// GetActiveCamera uses this camera only while it is active and enabled; otherwise it falls
    /// back to Camera.main.
    /// </summary>
    [Tooltip("Ou glisser ici la Caméra Unity principale (laisser vide pour détection automatique de Camera.main)")]
    public Camera targetCamera;

    /// <summary>
    /// When empty, the object tagged Player is looked up. CachePlayerBones and the invasion update
    /// store the result here, while the registration, cleanup, whisper and fear-text paths look it
    /// up again on each call without storing it.
    /// </summary>
    [Tooltip("Glisser ici le GameObject du Joueur (ou laisser vide pour détection automatique du tag 'Player')")]
    public GameObject playerTarget;

    /// <summary>
    /// Being a set, the same eye registered twice counts once. Its count drives IsBeingWatched and
    /// the shake multiplier.
    /// </summary>
    private readonly HashSet<EyeBlinker> _watchingEyes = new HashSet<EyeBlinker>();

    /// <summary>
    /// Only live eyes are counted here, because Update prunes the set before any consumer reads it
    /// in the same frame.
    /// </summary>
    public bool IsBeingWatched => _watchingEyes.Count > 0;
    public int ActiveWatchingEyesCount => _watchingEyes.Count;

    // --- HAUNT SLOWDOWN INTÉRIEUR (Geler/Ralentir le joueur quand un œil nous fixe) ---
    private readonly Dictionary<EyeBlinker, HauntRequest> _hauntingEyes = new Dictionary<EyeBlinker, HauntRequest>();
    /// <summary>
    /// Smoothed haunt speed factor. It starts at 1 (no slowdown) and is multiplied into
    /// GetCurrentPlayerSpeedMultiplier.
    /// </summary>
    private float _hauntSlowdownCurrent = 1.0f;
    /// <summary>
    /// SmoothDamp velocity state; it must persist across frames, or the damping restarts from rest
    /// every frame.
    /// </summary>
    private float _hauntSlowdownVel = 0f;
    
    // Valeurs cibles des effets visuels de l'Haunt (-1 = aucun effet demandé)
    private float _hauntChromaticTarget = -1f;
    /// <summary>
    /// A value of -1 means no haunting eye asked for this effect. UpdateHauntingSlowdown resets
    /// both targets to -1 every frame before collecting requests.
    /// </summary>
    private float _hauntVignetteTarget = -1f;

    /// <summary>
    /// Counts stored haunt requests regardless of IsFrozen, so callers that also need "not frozen"
    /// must check it themselves, as the whisper and fear-text paths do.
    /// </summary>
    public bool IsBeingHaunted => _hauntingEyes.Count > 0;

    /// <summary>
    /// The speed factor below is computed on request only; nothing in this class applies it to the
    /// player itself.
    /// </summary>
    [Header("Ralentissement du Joueur (selon Trauma)")]
    [Tooltip("Activer la réduction de vitesse de déplacement du joueur selon le niveau de trauma")]
    public bool enableTraumaSpeedReduction = true;
    [Tooltip("Multiplicateur de vitesse à trauma MAX (1.0 = 100% de vitesse, 0.5 = 50% de la vitesse normale à trauma max)")]
    [Range(0.1f, 1f)]
    public float minSpeedMultiplierAtMaxTrauma = 0.5f;

    /// <summary>
    /// Combines the trauma slowdown with the smoothed haunt slowdown by multiplication. Example
    /// with maxTrauma 1, trauma 0.5 and minimum 0.5: Lerp(1, 0.5, 0.5) = 0.75. With a settled haunt
    /// factor of 0.4 the result is 0.75 × 0.4 = 0.3.
    /// </summary>
    public float GetCurrentPlayerSpeedMultiplier()
    {
        float multiplier = 1.0f;
        if (enableTraumaSpeedReduction)
        {
            float maxT = Mathf.Max(0.0001f, maxTrauma);
            // Normalizing against maxTrauma means a raised ceiling slows the player less at the
            // same absolute trauma. Example: 0.5 of 2 gives t = 0.25.
            float t = Mathf.Clamp01(currentTrauma / maxT);
            multiplier = Mathf.Lerp(1.0f, minSpeedMultiplierAtMaxTrauma, t);
        }

        // Ralentissement dynamique si un œil nous regarde en  étant interdit de bouger (Haunt)
        multiplier *= _hauntSlowdownCurrent;

        return multiplier;
    }

    /// <summary>
    /// A shared reusable list, so the per-frame cleanup allocates nothing. Keys are collected first
    /// because removing from a Dictionary while enumerating it throws InvalidOperationException.
    /// </summary>
    private static readonly List<EyeBlinker> _hauntCleanupBuffer = new List<EyeBlinker>();

    /// <summary>
    /// Called once per frame from Update with the resolved player object. It drops haunt entries
    /// whose eye is gone, disabled, inactive, decorative or attached under the player. It then
    /// takes the strongest request and eases _hauntSlowdownCurrent toward it using smoothTime.
    /// </summary>
    private void UpdateHauntingSlowdown(GameObject pObjFilter)
    {
        // 1. Nettoyer les yeux morts, invalides ou rattachés par erreur au Player
        if (_hauntingEyes.Count > 0)
        {
            _hauntCleanupBuffer.Clear();

            foreach (var kvp in _hauntingEyes)
            {
                var eye = kvp.Key;
                // The == null test uses Unity's overloaded equality, so eyes whose objects were
                // destroyed but are still referenced as keys are also caught.
                if (eye == null || !eye.enabled || !eye.gameObject.activeInHierarchy || eye.isDecorativeOrBodyEye || (pObjFilter != null && eye.transform.IsChildOf(pObjFilter.transform)))
                {
                    _hauntCleanupBuffer.Add(eye);
                }
            }

            for (int i = 0; i < _hauntCleanupBuffer.Count; i++)
                _hauntingEyes.Remove(_hauntCleanupBuffer[i]);
        }

        // 2. Calculer le meilleur ralentissement (la valeur la plus basse, donc priorité à l'entité la plus lente)
        float targetMul = 1.0f;
        // Targets are rebuilt from scratch every frame, so an eye that stops haunting loses its
        // effect on the next frame. While frozen the loop is skipped, leaving the target factor at
        // 1 and both visual targets at -1, so the slowdown eases back toward full speed.
        _hauntChromaticTarget = -1f;
        _hauntVignetteTarget = -1f;

        // Si le jeu est gelé, on ignore ralentissements et effets
        if (!IsFrozen)
        {
            // Across all requests the lowest slowdown wins, and so do the highest chromatic and
            // vignette values. Example: requests with slowdown 0.6 and 0.3 give a target of 0.3;
            // chromatic 0.2 and 0.9, both enabled, give 0.9.
            foreach (var req in _hauntingEyes.Values)
            {
                if (req.slowdown < targetMul)
                    targetMul = req.slowdown;
                
                // Requests whose affect flag is false never count toward the visual targets,
                // whatever their stored value.
                if (req.affectChromatic && req.chromatic > _hauntChromaticTarget)
                    _hauntChromaticTarget = req.chromatic;
                
                if (req.affectVignette && req.vignette > _hauntVignetteTarget)
                    _hauntVignetteTarget = req.vignette;
            }
        }

        // 3. Appliquer un SmoothDamp ultra-fluide (pas de saut brutal ni de vibration)
        _hauntSlowdownCurrent = Mathf.SmoothDamp(_hauntSlowdownCurrent, targetMul, ref _hauntSlowdownVel, smoothTime);
    }

    // --- ENREGISTREMENT DES YEUX ---
    public void RegisterWatchingEye(EyeBlinker eye)
    {
        // Rejects null and decorative eyes, and eyes under the player, the assigned camera or
        // Camera.main. The per-frame pruning in Update repeats the decorative and player-child
        // checks, but not the camera checks.
        if (eye == null || eye.isDecorativeOrBodyEye) return;
        
        // Ignorer les yeux qui sont enfants (attachés) du Joueur ou de la Caméra
        GameObject pObj = playerTarget != null ? playerTarget : GameObject.FindWithTag("Player");
        // With playerTarget empty, a tag search runs on every registration call.
        if (pObj != null && eye.transform.IsChildOf(pObj.transform)) return;
        if (targetCamera != null && eye.transform.IsChildOf(targetCamera.transform)) return;
        if (Camera.main != null && eye.transform.IsChildOf(Camera.main.transform)) return;
        
        if (!_watchingEyes.Contains(eye))
        {
            _watchingEyes.Add(eye);
        }
    }

    /// <summary>
    /// Null or unknown eyes are ignored, so repeated unregistering is harmless.
    /// </summary>
    public void UnregisterWatchingEye(EyeBlinker eye)
    {
        if (eye != null && _watchingEyes.Contains(eye))
        {
            _watchingEyes.Remove(eye);
        }
    }

    /// <summary>
    /// Passing false always removes the eye, even one that registration would have rejected.
    /// </summary>
    public void SetEyeWatching(EyeBlinker eye, bool isWatching)
    {
        if (isWatching)
        {
            RegisterWatchingEye(eye);
        }
        else
        {
            UnregisterWatchingEye(eye);
        }
    }

    /// <summary>
    /// Stores one request per eye, replacing any earlier one. The slowdown is clamped to 0.1..1, so
    /// even the strongest haunt leaves at least 10% of the player's speed: an input of 0 becomes
    /// 0.1 and 1.5 becomes 1. Negative chromatic and vignette values become 0.
    /// </summary>
    public void SetEyeHaunting(EyeBlinker eye, bool isHaunting, float slowdownMultiplier, bool affectChromatic = false, float chromatic = 0f, bool affectVignette = false, float vignette = 0f)
    {
        if (eye == null) return;
        
        // A decorative eye with isHaunting true falls through to the removal branch, so it can
        // never hold a request.
        if (isHaunting && !eye.isDecorativeOrBodyEye)
        {
            // Ignorer les yeux qui sont enfants (attachés) du Joueur ou de la Caméra
            GameObject pObj = playerTarget != null ? playerTarget : GameObject.FindWithTag("Player");
            // These early returns leave any earlier request for this eye in place.
            if (pObj != null && eye.transform.IsChildOf(pObj.transform)) return;
            if (targetCamera != null && eye.transform.IsChildOf(targetCamera.transform)) return;
            if (Camera.main != null && eye.transform.IsChildOf(Camera.main.transform)) return;

            // Indexer assignment adds the eye or overwrites its previous request, so repeated
            // calls never duplicate entries.
            _hauntingEyes[eye] = new HauntRequest
            {
                slowdown = Mathf.Clamp(slowdownMultiplier, 0.1f, 1f),
                affectChromatic = affectChromatic,
                chromatic = Mathf.Max(0f, chromatic),
                affectVignette = affectVignette,
                vignette = Mathf.Max(0f, vignette)
            };
        }
        else
        {
            _hauntingEyes.Remove(eye);
        }
    }

    /// <summary>
    /// Removes the eye from both the watching set and the haunt requests in one call.
    /// </summary>
    public void UnregisterEye(EyeBlinker eye)
    {
        UnregisterWatchingEye(eye);
        if (eye != null)
        {
            _hauntingEyes.Remove(eye);
        }
    }

    /// <summary>
    /// Shorthand for an instant change with no fade.
    /// </summary>
    public void SetVisualsSuppressed(bool suppressed)
    {
        SetVisualsSuppressed(suppressed, 0f);
    }

    /// <summary>
    /// Forwards the flag to CameraEyeOverlay when one exists, then shows or hides the body eyes.
    /// While the flag is set, or a fade coroutine is running, the invasion update neither spawns
    /// nor removes body eyes. The count therefore stays as it is and catches up with trauma once
    /// both clear.
    /// </summary>
    public void SetVisualsSuppressed(bool suppressed, float fadeDuration)
    {
        if (CameraEyeOverlay.Instance != null)
        {
            CameraEyeOverlay.Instance.SetVisualsSuppressed(suppressed);
        }

        _bodyEyesSuppressed = suppressed;
        FadeBodyEyes(!suppressed, fadeDuration);
    }

    /// <summary>
    /// Returns true when t is one of the spawned body eyes or lies anywhere below one.
    /// Transform.IsChildOf also returns true for the transform itself. Null entries in the list are
    /// skipped.
    /// </summary>
    public bool IsBodyEyeRenderer(Transform t)
    {
        if (t == null) return false;

        for (int i = 0; i < _activeBodyEyes.Count; i++)
        {
            var bodyEye = _activeBodyEyes[i];
            if (bodyEye != null && t.IsChildOf(bodyEye.transform))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Any running fade is stopped first, so two coroutines never write scales at once. A duration
    /// of 0.001 s or less applies the final state immediately.
    /// </summary>
    private void FadeBodyEyes(bool visible, float duration)
    {
        if (_bodyEyeFadeRoutine != null)
        {
            StopCoroutine(_bodyEyeFadeRoutine);
            _bodyEyeFadeRoutine = null;
        }

        if (duration <= 0.001f)
        {
            for (int i = 0; i < _activeBodyEyes.Count; i++)
            {
                var eyeObj = _activeBodyEyes[i];
                if (eyeObj == null) continue;

                // Showing restores the recorded base scale because an earlier fade-out may have
                // shrunk the object to zero.
                if (visible)
                {
                    eyeObj.SetActive(true);
                    // Eyes with no recorded base scale keep whatever scale they have.
                    if (_bodyEyeBaseScales.TryGetValue(eyeObj, out Vector3 baseScale))
                        eyeObj.transform.localScale = baseScale;
                }
                else
                {
                    eyeObj.SetActive(false);
                }
            }
            return;
        }

        // The stored handle is what makes UpdatePlayerBodyEyeInvasion skip its work until the
        // routine clears it.
        _bodyEyeFadeRoutine = StartCoroutine(FadeBodyEyesRoutine(visible, duration));
    }

    /// <summary>
    /// When fading in, eyes are activated first so the growth is visible. Start and target scales
    /// are captured once; the list cannot change meanwhile because the invasion update is paused
    /// while _bodyEyeFadeRoutine is set. When fading out, eyes are deactivated only after they
    /// reach zero scale.
    /// </summary>
    private IEnumerator FadeBodyEyesRoutine(bool visible, float duration)
    {
        if (visible)
        {
            for (int i = 0; i < _activeBodyEyes.Count; i++)
            {
                if (_activeBodyEyes[i] != null)
                    _activeBodyEyes[i].SetActive(true);
            }
        }

        List<Transform> eyes = new List<Transform>();
        List<Vector3> starts = new List<Vector3>();
        List<Vector3> targets = new List<Vector3>();

        for (int i = 0; i < _activeBodyEyes.Count; i++)
        {
            var eyeObj = _activeBodyEyes[i];
            if (eyeObj == null) continue;

            // Without a recorded base scale, the current scale serves as the visible target.
            Vector3 baseScale = _bodyEyeBaseScales.TryGetValue(eyeObj, out Vector3 b) ? b : eyeObj.transform.localScale;
            eyes.Add(eyeObj.transform);
            starts.Add(eyeObj.transform.localScale);
            // Fade-out always targets zero scale, whatever the starting scale.
            targets.Add(visible ? baseScale : Vector3.zero);
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            // Unscaled time keeps the fade running when Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            // SmoothStep eases in and out. At a quarter of the duration alpha is 0.15625, and at
            // half it is 0.5.
            float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));

            for (int i = 0; i < eyes.Count; i++)
            {
                if (eyes[i] != null)
                    eyes[i].localScale = Vector3.LerpUnclamped(starts[i], targets[i], alpha);
            }

            yield return null;
        }

        // Writes the exact targets once the time has run out, so the end state does not depend on
        // the last frame's interpolation.
        for (int i = 0; i < eyes.Count; i++)
        {
            if (eyes[i] != null)
                eyes[i].localScale = targets[i];
        }

        if (!visible)
        {
            for (int i = 0; i < _activeBodyEyes.Count; i++)
            {
                if (_activeBodyEyes[i] != null)
                    _activeBodyEyes[i].SetActive(false);
            }
        }

        // Clearing the handle lets the invasion update resume adjusting the eye count.
        _bodyEyeFadeRoutine = null;
    }

    /// <summary>
    /// Volume units per second for a forced fade; it is only read while _forceWhisperFadeOut is
    /// set.
    /// </summary>
    private float _customWhisperFadeSpeed = 1.0f;

    /// <summary>
    /// Example: 0.8 s gives a speed of 1.25 per second, so a volume of 0.8 reaches 0 in 0.64 s. The
    /// 0.05 floor caps the speed at 20 per second. While the flag is set, the whispers cannot
    /// restart until the volume has reached 0.
    /// </summary>
    public void FadeOutWhispers(float fadeDuration = 0.8f)
    {
        _forceWhisperFadeOut = true;
        _customWhisperFadeSpeed = 1.0f / Mathf.Max(0.05f, fadeDuration);
    }

    /// <summary>
    /// Prunes only destroyed, disabled or inactive eyes, without the decorative and player-child
    /// checks Update adds. It cuts the volume to 0 at once unless a forced fade is running, in
    /// which case that fade is left to finish.
    /// </summary>
    public void ResetWhisperStateOnRespawn()
    {
        // Retire les yeux détruits ou désactivés
        _watchingEyes.RemoveWhere(eye => eye == null || !eye.enabled || !eye.gameObject.activeInHierarchy);

        if (!_forceWhisperFadeOut)
        {
            _currentWhisperVolume = 0f;
            if (whisperAudioSource != null)
            {
                whisperAudioSource.volume = 0f;
                whisperAudioSource.Pause();
            }
        }
    }

    /// <summary>
    /// Also clears the forced-fade flag, so the whispers can start again on the next frame if the
    /// play conditions hold.
    /// </summary>
    public void ForceStopWhispers()
    {
        _forceWhisperFadeOut = false;
        _currentWhisperVolume = 0f;
        if (whisperAudioSource != null)
        {
            whisperAudioSource.volume = 0f;
            whisperAudioSource.Pause();
        }
    }

    [Header("Tremblement de Caméra Stressant (Quand un Œil Regarde)")]
    [Tooltip("Activer le tremblement de la caméra lorsque au moins un œil regarde le joueur")]
    public bool enableWatchedCameraShake = true;
    /// <summary>
    /// Amplitude in world units per axis: X and Y vary within about ±intensity × multiplier, and Z
    /// within 30% of that.
    /// </summary>
    [Tooltip("Intensité du tremblement en déplacement (en mètres, ex: 0.015m - subtil et stressant sans dérive)")]
    [Range(0.002f, 0.1f)]
    public float cameraShakeIntensity = 0.015f;
    [Tooltip("Intensité du tremblement en rotation (en degrés, ex: 0.3° à 0.8°)")]
    [Range(0.05f, 2f)]
    public float cameraShakeRotationIntensity = 0.4f;
    /// <summary>
    /// Multiplies Time.time to form the noise coordinate, so higher values run through the noise
    /// faster.
    /// </summary>
    [Tooltip("Fréquence de la secousse de la caméra (plus haut = plus nerveux)")]
    public float cameraShakeFrequency = 28f;
    /// <summary>
    /// Adds 0.25 per watching eye beyond the first, capped at 1.8. Two eyes give 1.25, four give
    /// 1.75, and five or more give 1.8.
    /// </summary>
    [Tooltip("Augmenter légèrement la nervosité du tremblement si plusieurs yeux nous regardent en même temps")]
    public bool scaleShakeWithEyeCount = true;

    [Header("Chuchotements Audio (Quand un Œil Regarde ou Mort Ultime)")]
    [Tooltip("Activer la lecture des chuchotements audio lorsque au moins un œil regarde le joueur ou pendant la Mort Ultime")]
    public bool enableWatchedWhispers = true;
    [Tooltip("Volume maximal des chuchotements (0.0 à 1.0, ex: 0.8)")]
    [Range(0f, 1f)]
    public float whisperMaxVolume = 0.8f;
    /// <summary>
    /// Used as 1 / duration volume units per second. The duration is the time to move a full unit,
    /// not the time to reach whisperMaxVolume: with 0.8 s and a maximum of 0.8, the fade-in takes
    /// 0.64 s.
    /// </summary>
    [Tooltip("Durée du fondu d'apparition (Fade In) des chuchotements en secondes")]
    public float whisperFadeInDuration = 0.8f;
    [Tooltip("Durée du fondu de disparition (Fade Out) des chuchotements en secondes")]
    public float whisperFadeOutDuration = 1.0f;
    /// <summary>
    /// When empty, UpdateWhisperAudio looks for the first AudioSource under the player and keeps
    /// it.
    /// </summary>
    [Tooltip("AudioSource posé sur le joueur (laissé vide pour détection automatique de l'AudioSource du Joueur)")]
    public AudioSource whisperAudioSource;
    [Tooltip("Clip audio de chuchotement (optionnel si le clip est déjà assigné sur l'AudioSource du joueur)")]
    public AudioClip whisperAudioClip;
    /// <summary>
    /// Holds the volume between frames; UpdateWhisperAudio writes it to the source at the end of
    /// each call.
    /// </summary>
    private float _currentWhisperVolume = 0f;
    private bool _forceWhisperFadeOut = false;

    // --- CACHE INTERNE DES EFFETS ---
    private ChromaticAberration _chromaticAberration;
    /// <summary>
    /// Cached override components from the profile; either stays null when the profile lacks that
    /// effect, and ApplyPostProcessValues then skips it.
    /// </summary>
    private Vignette _vignette;
    private float _currentChromaticVal = 0f;
    private float _currentVignetteVal = 0f;
    /// <summary>
    /// SmoothDamp velocities that must survive between frames for the smoothing to stay continuous.
    /// </summary>
    private float _chromaticVelocity = 0f;
    private float _vignetteVelocity = 0f;

    // --- CACHE INTERNE DE LA CAMÉRA & DU SHAKE ---
    private Vector3 _shakePosTarget = Vector3.zero;
    /// <summary>
    /// Target shake offset and rotation, recomputed every LateUpdate and eased toward by the
    /// current values.
    /// </summary>
    private Quaternion _shakeRotTarget = Quaternion.identity;
    private Vector3 _shakePosCurrent = Vector3.zero;
    private Quaternion _shakeRotCurrent = Quaternion.identity;
    /// <summary>
    /// Position smoothing velocity; the rotation uses Slerp and needs no velocity state.
    /// </summary>
    private Vector3 _shakePosVelocity = Vector3.zero;
    // Pose de la caméra avant / après le shake de la frame précédente, pour le retirer ensuite
    private Transform _shakenCamera;
    /// <summary>
    /// The camera pose just before and just after last frame's shake, kept so the next frame can
    /// remove the offset only where nothing else has moved the camera since.
    /// </summary>
    private Vector3 _unshakenCamPos, _shakenCamPos;
    private Quaternion _unshakenCamRot, _shakenCamRot;

    /// <summary>
    /// A second instance destroys its whole GameObject, including any other components on it, and
    /// returns before claiming Instance.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    /// <summary>
    /// Runs after every Awake, so the volume, camera and player may have been set up by other
    /// scripts' Awake by then. Bones are resolved and sorted once here instead of during each
    /// spawn.
    /// </summary>
    void Start()
    {
        InitPostProcessing();
        InitPixelTexture();
        // Résolution unique des bones + tri par hauteur au démarrage (évite le garbage/tri par frame)
        CachePlayerBones();
    }

    // ==========================================
    // INVASION PAR LE CORPS DU JOUEUR (Building progress)
    // ==========================================
    [Header("Invasion & Étouffement par les Yeux (Pieds -> Tête)")]
    [Tooltip("Activer l'étouffement/invasion progressive d'yeux sur le corps du joueur selon le niveau de trauma")]
    public bool enablePlayerBodyEyes = true;
    /// <summary>
    /// Without a prefab the invasion update returns at once and no body eyes appear.
    /// </summary>
    [Tooltip("Glisser ici le Prefab de l'œil à faire pousser sur le joueur")]
    public GameObject bodyEyePrefab;
    /// <summary>
    /// Reached only at trauma equal to maxTrauma; the live count is RoundToInt(normalized trauma ×
    /// this value).
    /// </summary>
    [Tooltip("Nombre maximum d'yeux recouvrant et étouffant le corps du joueur à trauma = maxTrauma (ex: 150 à 300 pour une couverture totale)")]
    public int maxBodyEyeCount = 180;
    /// <summary>
    /// A world-space size. The spawn code divides it by the bone's lossyScale so that bone scaling
    /// does not change the visible size.
    /// </summary>
    [Tooltip("Échelle minimale des yeux sur le corps (Vector3)")]
    public Vector3 bodyEyeMinScale = new Vector3(15f, 15f, 15f);
    [Tooltip("Échelle maximale des yeux sur le corps (Vector3)")]
    public Vector3 bodyEyeMaxScale = new Vector3(35f, 35f, 35f);
    /// <summary>
    /// Radius of the random sphere around a bone's position on which each eye is placed.
    /// </summary>
    [Tooltip("Décalage de surface par rapport aux os du joueur (mètres)")]
    public float bodySurfaceOffset = 0.08f;
    [Tooltip("Layer du maillage du joueur pour le Raycast du corps")]
    // -1 équivaut à "Everything"
    public LayerMask playerLayerMask = -1;
    
    /// <summary>
    /// Kept in spawn order, which follows bone height. Removal takes from the end, so the most
    /// recently spawned eyes, usually the highest, go first.
    /// </summary>
    private readonly List<GameObject> _activeBodyEyes = new List<GameObject>();
    // Cache des os du joueur (résolu une seule fois) -> évite de rechercher le squelette à chaque spawn.
    private List<Transform> _cachedPlayerBones = new List<Transform>();
    // Mémorise l'échelle de base de chaque œil du corps -> permet de la restaurer après un fondu.
    private readonly Dictionary<GameObject, Vector3> _bodyEyeBaseScales = new Dictionary<GameObject, Vector3>();

    // ==========================================
    // TEXTES D'ANGOISSE (FEAR TEXTS)
    // ==========================================
    [Header("Textes d'Angoisse (Spawning Dynamique)")]
    [Tooltip("Activer l'apparition de textes de peur dans le monde quand un œil regarde")]
    public bool enableFearTexts = true;
    /// <summary>
    /// Zero or below keeps the prefab's font size.
    /// </summary>
    [Tooltip("Taille de la police (laisser 0 pour garder la taille du Prefab)")]
    public float fearCustomFontSize = 24f;
    /// <summary>
    /// Spawning pauses once this many texts are live.
    /// </summary>
    [Tooltip("Nombre maximum de textes simultanés dans le monde")]
    public int maxFearTextCount = 16;
    [Tooltip("Distance minimale (en mètres) entre deux textes d'angoisse pour éviter les chevauchements")]
    public float minDistanceBetweenTexts = 1.8f;
    [Tooltip("Rayon minimal d'apparition autour de la position actuelle du joueur")]
    public float fearSpawnRadiusMin = 2.0f;
    [Tooltip("Rayon maximal d'apparition autour du joueur")]
    public float fearSpawnRadiusMax = 4.0f;
    [Tooltip("Offset minimal de hauteur par rapport aux pieds du joueur")]
    public float fearMinHeightOffset = 0.5f;
    [Tooltip("Offset maximal de hauteur par rapport aux pieds du joueur")]
    public float fearMaxHeightOffset = 1.5f;
    /// <summary>
    /// Seconds of watched or haunted time between spawn attempts. The timer resets even when no
    /// spot is found.
    /// </summary>
    [Tooltip("Temps (en secondes) entre chaque apparition de texte quand on est regardé")]
    public float fearSpawnInterval = 0.45f;
    [Tooltip("Durée de l'apparition en fondu + écriture lettre par lettre")]
    public float fearFadeInDuration = 0.7f;
    [Tooltip("Durée de la disparition en effacement + fondu de sortie")]
    public float fearFadeOutDuration = 0.4f;
    /// <summary>
    /// While nothing watches or haunts, one text, the oldest, starts fading out each interval.
    /// </summary>
    [Tooltip("Vitesse de suppression des textes un par un lorsque rien ne nous regarde")]
    public float fearDespawnInterval = 0.25f;
    /// <summary>
    /// Used as a per-frame Slerp factor of Time.deltaTime × speed, so texts approach facing the
    /// camera gradually and never snap.
    /// </summary>
    [Tooltip("Vitesse de rotation progressive du texte pour se tourner face à la caméra")]
    public float fearTurnToCameraSpeed = 4.0f;
    [Tooltip("Police personnalisée pour les textes d'angoisse")]
    public TMP_FontAsset fearCustomFont;
    [Tooltip("Glisser ici le Prefab de texte (ex: World Text Canva dans Assets/Font)")]
    public GameObject fearTextPrefab;

    /// <summary>
    /// One phrase is picked uniformly at random per text. A null or empty array disables fear texts
    /// entirely.
    /// </summary>
    [Header("Dictionnaire de Peur")]
    [Tooltip("Phrases et mots d'angoisse tirés aléatoirement")]
    public string[] fearPhrases = new string[]
    {
        "Tu es un échec", "Ils te regardent", "Nulle part où te cacher", "Tu ne peux pas leur échapper",
        "Regarde-moi", "Inutile", "Il est trop tard", "Abandonne", "Tu es seul dans le noir",
        "Ils savent ce que tu as fait", "Ne te retourne pas", "Tes efforts ne servent à rien",
        "Pourquoi résister ?", "Ils sont tout autour de toi", "Tu sombres", "Regarde derrière toi",
        "Le néant t'attend", "Ils n'oublieront pas", "Tu perds le contrôle", "Écoute leur souffle..."
    };

    /// <summary>
    /// Ordered oldest first, which is what the one-by-one despawn relies on.
    /// </summary>
    private readonly List<GameObject> _activeFearTexts = new List<GameObject>();
    private float _fearSpawnTimer = 0f;
    private float _fearDespawnTimer = 0f;

    [Header("Pixellisation Dynamique (RenderTexture)")]
    [Tooltip("Activer la pixellisation progressive selon le niveau de trauma")]
    public bool enablePixelation = true;
    /// <summary>
    /// The base size is used at zero trauma; pixelation interpolates from here down to the minimum
    /// size.
    /// </summary>
    [Tooltip("Résolution de base en largeur (ex: 1920 pour 1080p à trauma = 0)")]
    public int baseWidth = 1920;
    [Tooltip("Résolution de base en hauteur (ex: 1080 pour 1080p à trauma = 0)")]
    public int baseHeight = 1080;
    [Tooltip("Résolution minimale en largeur à trauma = maxTrauma (ex: 192, 240, 320)")]
    public int minWidth = 192;
    [Tooltip("Résolution minimale en hauteur à trauma = maxTrauma (ex: 108, 135, 180)")]
    public int minHeight = 108;
    /// <summary>
    /// Exponent applied to the combined level before quantizing. Example: with 2.0, a raw level of
    /// 0.5 becomes 0.25, so pixelation stays mild for longer.
    /// </summary>
    [Tooltip("Coefficient d'accentuation de la pixellisation (1.0 = parfaitement linéaire de 0 à 1, 1.5 à 2.0 = courbé)")]
    [Range(0.1f, 5f)]
    public float pixelationCoefficient = 1.0f;
    
    /// <summary>
    /// Resized in place by UpdatePixelation. When left empty, the active camera's target texture is
    /// used if it has one.
    /// </summary>
    [Tooltip("Glisser ici l'asset 'Filtre pixel' (RenderTexture)")]
    public RenderTexture pixelRenderTexture;

    /// <summary>
    /// Profile resolution order: targetProfile, then targetVolume's profile, then a Volume on this
    /// GameObject.
    /// </summary>
    [Header("Post Processing Volume (URP)")]
    [Tooltip("Glisser ici le composant Volume (ou laisser vide pour chercher automatiquement sur le GameObject)")]
    public Volume targetVolume;
    [Tooltip("Glisser ici un VolumeProfile si tu préfères cibler directement l'asset")]
    public VolumeProfile targetProfile;

    /// <summary>
    /// The default values apply when no eye watches or while frozen; the watched values apply
    /// otherwise. Both may be raised further by haunt requests.
    /// </summary>
    [Header("Aberration Chromatique")]
    public float defaultChromaticAberration = 0f;
    public float watchedChromaticAberration = 0.75f;

    [Header("Vignette")]
    public float defaultVignetteIntensity = 0.2f;
    public float watchedVignetteIntensity = 0.6f;

    // --- YEUX & PIXELLISATION ---
    [Tooltip("Pixellisation ADDITIONNELLE et douce quand au moins un œil regarde (montée en tension contrôlée)")]
    [Range(0f, 1f)]
    public float eyeWatchPixelationBoost = 0.2f;
    /// <summary>
    /// Smoothing time for the eye boost alone, so the boost ramps independently of the gauge.
    /// </summary>
    [Tooltip("Temps de montée/descente (SmoothDamp) du boost de pixellisation lié aux yeux. Plus haut = plus progressif.")]
    public float eyePixelationSmoothTime = 0.6f;
    // État courant du boost (lissé) et vélocité pour SmoothDamp
    private float _eyePixelationBoostCurrent = 0f;
    private float _eyePixelationBoostVel = 0f;
    /// <summary>
    /// Number of discrete levels between full and minimum resolution. The texture is recreated only
    /// when the level changes.
    /// </summary>
    [Tooltip("Nombre de paliers discrets de pixellisation. Évite de recréer la RenderTexture à chaque frame (perf).")]
    [Range(4, 64)]
    public int pixelationSteps = 24;

    /// <summary>
    /// Shared by the haunt slowdown, chromatic aberration and vignette smoothing.
    /// </summary>
    [Header("Lissage Visuel Anti-Tremblement (SmoothDamp)")]
    [Tooltip("Temps approximatif pour atteindre la valeur cible de façon perfectly fluide (ex: 0.25s)")]
    public float smoothTime = 0.25f;

    // --- Cache du container BodyEye pour éviter Find() répété à chaque frame ---
    private GameObject _bodyEyeContainer;
    // Suppression explicite des yeux du corps avec fondu optionnel
    private bool _bodyEyesSuppressed = false;
    /// <summary>
    /// Non-null while a body-eye fade runs; the invasion update checks it to pause.
    /// </summary>
    private Coroutine _bodyEyeFadeRoutine;

    // ==========================================
    // MÉTHODES PRINCIPALES
    // ==========================================

    void InitPostProcessing()
    {
        // Resolves the profile once at Start.
        VolumeProfile p = targetProfile;
        if (p == null)
        {
            if (targetVolume == null) targetVolume = GetComponent<Volume>();
            if (targetVolume != null) p = targetVolume.profile;
        }

        if (p != null)
        {
            // Setting overrideState makes the values written later take effect over lower-priority
            // volumes.
            if (p.TryGet(out ChromaticAberration chroma))
            {
                _chromaticAberration = chroma;
                _chromaticAberration.intensity.overrideState = true;
            }
            if (p.TryGet(out Vignette vig))
            {
                _vignette = vig;
                _vignette.intensity.overrideState = true;
            }
        }
    }

    /// <summary>
    /// Called again every frame from UpdatePixelation, but only searches while the field is still
    /// empty, so a camera assigned later is still found.
    /// </summary>
    void InitPixelTexture()
    {
        if (pixelRenderTexture == null)
        {
            Camera mainCam = GetActiveCamera();
            if (mainCam != null && mainCam.targetTexture != null)
            {
                pixelRenderTexture = mainCam.targetTexture;
            }
        }
    }

    /// <summary>
    /// Runs in a fixed order: lock, pruning, haunt smoothing, gauge, slider, body eyes, pixelation,
    /// post effects, fear texts and whispers. Pruning comes first so that every later step sees
    /// IsBeingWatched and IsBeingHaunted for live eyes only.
    /// </summary>
    void Update()
    {
        if (isTraumaPermanentlyLockedAtZero)
        {
            currentTrauma = 0f;
            externalRateMultiplier = 0f;
        }

        // 0. NETTOYAGE DES YEUX INVALIDES
        GameObject pObjFilter = playerTarget != null ? playerTarget : GameObject.FindWithTag("Player");
        
        // Same exclusions as registration minus the camera-child checks; the player object is
        // resolved once and shared with the haunt cleanup.
        _watchingEyes.RemoveWhere(eye => 
            eye == null || 
            !eye.enabled || 
            !eye.gameObject.activeInHierarchy || 
            eye.isDecorativeOrBodyEye || 
            (pObjFilter != null && eye.transform.IsChildOf(pObjFilter.transform))
        );

        // 1. GESTION ET SMOOTH DU RALENTISSEMENT INTERNE DES YEUX (HAUNT SLOWDOWN)
        UpdateHauntingSlowdown(pObjFilter);

        // externalRateMultiplier est le paramètre maître pour geler/accélérer la jauge (0 = gelé)
        float rate = (IsBeingWatched && !isTraumaPermanentlyLockedAtZero ? watchedTraumaRate : passiveTraumaRate) * externalRateMultiplier;
        // Example with a watching eye, multiplier 0.5 and 60 fps: 0.08 × 0.5 / 60 ≈ 0.00067 per
        // frame, so the gauge takes 25 s to go from 0 to 1.
        float maxT = Mathf.Max(0.0001f, maxTrauma);

        if (isTraumaPermanentlyLockedAtZero)
        {
            currentTrauma = 0f;
        }
        else
        {
            // The clamp keeps the gauge within 0..maxTrauma even with a negative rate or a lowered
            // maximum.
            currentTrauma = Mathf.Clamp(currentTrauma + rate * Time.deltaTime, 0f, maxT);
        }

        // The slider maximum follows maxTrauma every frame, so a raised ceiling rescales the bar
        // rather than overflowing it.
        if (traumaSlider != null)
        {
            traumaSlider.maxValue = maxT;
            traumaSlider.value = currentTrauma;
        }

        // 2. GESTION DE L'INVASION DU CORPS (YEUX SUR LE JOUEUR)
        UpdatePlayerBodyEyeInvasion();

        // 3. GESTION DE LA PIXELLISATION
        UpdatePixelation();

        // 4. GESTION DE LA VIGNETTE / ABERRATION
        float targetChromatic = (IsBeingWatched && !IsFrozen) ? watchedChromaticAberration : defaultChromaticAberration;
        float targetVignette = (IsBeingWatched && !IsFrozen) ? watchedVignetteIntensity : defaultVignetteIntensity;

        // Superposition des effets visuels de l'Haunt (seulement s'ils sont plus forts que la cible de base)
        if (!IsFrozen)
        {
            // Haunt visuals can only raise the base targets, never lower them. Example: a watched
            // chromatic of 0.75 with a haunt of 1.0 gives 1.0, while a haunt of 0.3 leaves 0.75.
            if (_hauntChromaticTarget >= 0f)
                targetChromatic = Mathf.Max(targetChromatic, _hauntChromaticTarget);
            if (_hauntVignetteTarget >= 0f)
                targetVignette = Mathf.Max(targetVignette, _hauntVignetteTarget);
        }

        // Application d'un SmoothDamp sur les effets visuels pour éliminer les vibrations
        _currentChromaticVal = Mathf.SmoothDamp(_currentChromaticVal, targetChromatic, ref _chromaticVelocity, smoothTime);
        // Smoothing avoids visible jumps when eyes start or stop watching; the values reach their
        // target in about smoothTime.
        _currentVignetteVal = Mathf.SmoothDamp(_currentVignetteVal, targetVignette, ref _vignetteVelocity, smoothTime);
        
        ApplyPostProcessValues(_currentChromaticVal, _currentVignetteVal);

        // 5. GESTION DE L'APPARITION DES TEXTES D'ANGOISSE (FEAR TEXTS)
        UpdateFearTextSpawning();

        // 6. GESTION ET FONDU DES CHUCHOTEMENTS AUDIO
        UpdateWhisperAudio();
    }

    /// <summary>
    /// Running after Update of this and lower-ordered scripts means the shake goes onto the final
    /// camera pose for the frame.
    /// </summary>
    void LateUpdate()
    {
        // On apply le shake AU FINAL de la frame, juste avant le rendering
        UpdateCameraShake();
    }

    // ==========================================
    // GESTION DES CHUCHOTEMENTS AUDIO
    // ==========================================
    private void UpdateWhisperAudio()
    {
        // Resolves the source, forces looping and a configured clip, then eases the volume toward
        // whisperMaxVolume or 0. A forced fade-out wins over every play condition until it ends.
        if (!enableWatchedWhispers) return;

        // --- AUTO-DÉTECTION DE L'AUDIO SOURCE SUR LE JOUEUR ---
        if (whisperAudioSource == null)
        {
            GameObject pObj = playerTarget != null ? playerTarget : GameObject.FindWithTag("Player");
            if (pObj != null)
            {
                // Recherche en profondeur (enfants inclus) pour être compatible avec tous les modèles 3D
                whisperAudioSource = pObj.GetComponentInChildren<AudioSource>();
            }
        }

        if (whisperAudioSource == null) return;

        // --- ASSIGNATION AUTOMATIQUE DU CLIP ---
        if (whisperAudioClip != null && whisperAudioSource.clip != whisperAudioClip)
        {
            whisperAudioSource.clip = whisperAudioClip;
        }
        // Looping is set every frame, so the whisper keeps playing for as long as the conditions
        // hold.
        whisperAudioSource.loop = true;

        // --- VÉRIFICATION DE LA CONDITION D'AUDIO ---
        // Audio déclenché si : le jeu n'est pas gelé ET (IsBeingWatched OU IsBeingHaunted OU yeux de caméra actifs)
        // ET aucun fondu de sortie forcé n'est en cours
        bool hasCameraEyes = CameraEyeOverlay.Instance != null && CameraEyeOverlay.Instance.HasActiveCameraEyes;
        // Camera eyes reported by CameraEyeOverlay also trigger whispers, even when no world eye
        // is registered.
        bool shouldPlay = !IsFrozen && (IsBeingWatched || IsBeingHaunted || hasCameraEyes) && !_forceWhisperFadeOut;

        if (shouldPlay)
        {
            // Playback restarts at the stored volume, so the fade-in continues from where a
            // previous fade-out paused.
            if (!whisperAudioSource.isPlaying)
            {
                whisperAudioSource.volume = _currentWhisperVolume;
                whisperAudioSource.Play();
            }

            // Fondu d'apparition (Fade In)
            float fadeSpeedIn = 1.0f / Mathf.Max(0.05f, whisperFadeInDuration);
            // MoveTowards never overshoots, so the volume settles exactly at whisperMaxVolume.
            _currentWhisperVolume = Mathf.MoveTowards(_currentWhisperVolume, whisperMaxVolume, Time.deltaTime * fadeSpeedIn);
        }
        else
        {
            // Fondu d'extinction (Fade Out)
            float fadeSpeedOut = _forceWhisperFadeOut ? _customWhisperFadeSpeed : (1.0f / Mathf.Max(0.05f, whisperFadeOutDuration));
            // A forced fade uses the speed set by FadeOutWhispers; otherwise the regular fade-out
            // duration applies.
            _currentWhisperVolume = Mathf.MoveTowards(_currentWhisperVolume, 0f, Time.deltaTime * fadeSpeedOut);
            
            // The forced fade flag clears once the volume is at 0, whether or not the source was
            // still playing.
            if (_currentWhisperVolume <= 0.001f)
            {
                whisperAudioSource.Pause();
                _forceWhisperFadeOut = false; // Réinitialise le fondu forcé une fois arrêté
            }
        }

        // Written last, so the source always ends the frame at the stored volume, including after
        // Pause.
        whisperAudioSource.volume = _currentWhisperVolume;
    }

    // ==========================================
    // GESTION DU TREMBLEMENT DE CAMÉRA (CAMERA SHAKE)
    // ==========================================
    private void UpdateCameraShake()
    {
        // Removes the previous frame's offset, computes a new noise target while watched and not
        // frozen, and eases toward it. The offset is applied relative to the camera's own axes,
        // and the resulting pose is recorded for removal next frame.
        if (!enableWatchedCameraShake) return;

        Camera mainCam = GetActiveCamera();
        if (mainCam == null) return;

        Transform camTransform = mainCam.transform;

        // Retire le shake de la frame précédente là où aucun autre script n'a réécrit la pose
        // depuis ; sinon les décalages s'additionneraient d'une frame à l'autre.
        if (camTransform == _shakenCamera)
        {
            // Position and rotation are restored separately. Whichever one another script has
            // overwritten since the last frame already dropped the old offset, so restoring it
            // would undo that script's write.
            if (camTransform.position == _shakenCamPos) camTransform.position = _unshakenCamPos;
            if (camTransform.rotation == _shakenCamRot) camTransform.rotation = _unshakenCamRot;
        }
        // Cleared so that, when no shake is applied this frame, nothing is removed next frame.
        _shakenCamera = null;
        
        if (IsBeingWatched && !IsFrozen)
        {
            // Scales both amplitudes; see scaleShakeWithEyeCount for the values.
            float mul = scaleShakeWithEyeCount ? Mathf.Clamp(1f + (ActiveWatchingEyesCount - 1) * 0.25f, 1f, 1.8f) : 1f;

            // Mathf.PerlinNoise returns roughly 0..1, so (n - 0.5) × 2 maps it to about -1..1.
            // Each axis samples a different coordinate line, so the axes move independently.
            float t = Time.time * cameraShakeFrequency;
            
            // Bruit Perlin continu pour un tremblement déplacent stressant et cohérent
            float posX = (Mathf.PerlinNoise(t, 0f) - 0.5f) * 2f * cameraShakeIntensity * mul;
            float posY = (Mathf.PerlinNoise(0f, t) - 0.5f) * 2f * cameraShakeIntensity * mul;
            float posZ = (Mathf.PerlinNoise(t, t) - 0.5f) * 2f * (cameraShakeIntensity * 0.3f) * mul;

            // Micro-rotations (Roll / Yaw / Pitch)
            float rotX = (Mathf.PerlinNoise(t + 15f, 0f) - 0.5f) * 2f * cameraShakeRotationIntensity * mul;
            // Rotation amplitudes are in degrees; the roll (Z) axis gets half the amplitude of
            // pitch and yaw.
            float rotY = (Mathf.PerlinNoise(0f, t + 15f) - 0.5f) * 2f * cameraShakeRotationIntensity * mul;
            float rotZ = (Mathf.PerlinNoise(t + 30f, t + 30f) - 0.5f) * 2f * (cameraShakeRotationIntensity * 0.5f) * mul;

            _shakePosTarget = new Vector3(posX, posY, posZ);
            _shakeRotTarget = Quaternion.Euler(rotX, rotY, rotZ);
        }
        else
        {
            // Zero targets let the offset ease out over the next frames rather than snapping off.
            _shakePosTarget = Vector3.zero;
            _shakeRotTarget = Quaternion.identity;
        }

        // SmoothDamp de la position du shake
        _shakePosCurrent = Vector3.SmoothDamp(_shakePosCurrent, _shakePosTarget, ref _shakePosVelocity, 0.03f);
        
        // Slerp rapide pour la rotation du shake (petit tremblement visuel instantané pour l'effet "stressé")
        _shakeRotCurrent = Quaternion.Slerp(_shakeRotCurrent, _shakeRotTarget, Time.deltaTime * 25f);

        // Application additive sur la caméra
        if (_shakePosCurrent.sqrMagnitude > 0.000001f || Quaternion.Angle(_shakeRotCurrent, Quaternion.identity) > 0.01f)
        {
            // The pose is recorded only when the offset is large enough to matter, keeping the
            // removal step consistent with what was applied.
            _shakenCamera = camTransform;
            _unshakenCamPos = camTransform.position;
            _unshakenCamRot = camTransform.rotation;
            // Rotating the offset by the camera's rotation applies it along the camera's local
            // axes.
            camTransform.position += camTransform.rotation * _shakePosCurrent;
            // Application directe du delta local de micro-rotations sur la rotation actuelle de la caméra
            camTransform.rotation *= _shakeRotCurrent;
            // Stored after both writes so next frame's equality test compares against exactly what
            // this frame left.
            _shakenCamPos = camTransform.position;
            _shakenCamRot = camTransform.rotation;
        }
    }

    // ==========================================
    // GESTION DE L'INVASION PAR LES YEUX
    // ==========================================

    // --- DÉTECTION AUTOMATIQUE DES OS JOINTÉS (SkinnedMeshRenderer.bones) ---
    private List<Transform> GetPlayerSkeletonBones(GameObject targetObj)
    {
        // Gathers bones in three stages: SkinnedMeshRenderer bone lists; transforms whose
        // lowercase names match common body-part keywords; and, only if both found nothing, every
        // descendant except those named with "camera". The root itself is never included, and no
        // transform is added twice.
        List<Transform> bones = new List<Transform>();
        if (targetObj == null) return bones;

        // 1. Extraction des os liés au SkinnedMeshRenderer (sans doublons)
        SkinnedMeshRenderer[] skinners = targetObj.GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (SkinnedMeshRenderer skin in skinners)
        {
            if (skin != null && skin.bones != null && skin.bones.Length > 0)
            {
                foreach (Transform b in skin.bones)
                {
                    // List.Contains makes deduplication linear per insert; this runs only when the
                    // cache is rebuilt.
                    if (b != null && !bones.Contains(b))
                    {
                        bones.Add(b);
                    }
                }
            }
        }

        // 2. Filtre de secours ciblant les os standards Mixamo/Rig (nommage auto-détecté)
        Transform[] allTransforms = targetObj.GetComponentsInChildren<Transform>();
        foreach (Transform t in allTransforms)
        {
            if (t == null || t == targetObj.transform) continue;

            // Case-insensitive substring matching: "LeftForeArm" matches "arm", and "Main Camera"
            // is skipped by the exclusion before it.
            string tName = t.name.ToLower();
            // Exclure les objets non-corporels / utilitaires
            if (tName.Contains("camera") || tName.Contains("audio") || tName.Contains("particle") || tName.Contains("light")) 
                continue;

            if (tName.Contains("mixamorig") || tName.Contains("hips") || tName.Contains("spine") || 
                tName.Contains("leg") || tName.Contains("arm") || tName.Contains("head") || 
                tName.Contains("neck") || tName.Contains("foot") || tName.Contains("shoulder"))
            {
                // Exclure les maillages statiques (MeshFilter sans SkinnedMeshRenderer)
                if (t.GetComponent<MeshFilter>() == null || t.GetComponent<SkinnedMeshRenderer>() != null)
                {
                    if (!bones.Contains(t))
                    {
                        bones.Add(t);
                    }
                }
            }
        }

        // 3. Si aucun os spécifique n'est trouvé, on ajoute tous les enfants transforms comme attaches de secours
        if (bones.Count == 0)
        {
            // With no skin and no name match, any descendant serves as an anchor so the invasion
            // can still spread over the model.
            foreach (Transform t in allTransforms)
            {
                if (t != null && t != targetObj.transform && !t.name.ToLower().Contains("camera"))
                {
                    bones.Add(t);
                }
            }
        }

        return bones;
    }

    // Re-cache les os du joueur. Appelée au démarrage et lorsque le cache est vide,
    // pour ne pas refaire un GetComponentsInChildren + un Sort à chaque spawn d'œil.
    private void CachePlayerBones()
    {
        // Sorts by world height at the moment of caching, so the pose at that moment fixes the
        // feet-to-head order for every later spawn.
        if (playerTarget == null)
            playerTarget = GameObject.FindWithTag("Player");

        if (playerTarget != null)
        {
            _cachedPlayerBones = GetPlayerSkeletonBones(playerTarget);
            // Tri UNIQUE des os par hauteur croissante (pieds -> tête) -> l'invasion monte
            // du bas vers le haut sans refaire un tri O(n log n) à chaque spawn d'œil.
            _cachedPlayerBones.Sort((a, b) => a.position.y.CompareTo(b.position.y));
        }
    }

    /// <summary>
    /// Matches the number of body eyes to normalized trauma. Eyes are added in bone-height order
    /// and removed newest first. It does nothing while disabled, without a prefab, while suppressed
    /// or fading, or without a player and bones.
    /// </summary>
    void UpdatePlayerBodyEyeInvasion()
    {
        // Suppression explicite temporaire des yeux du corps
        if (!enablePlayerBodyEyes || bodyEyePrefab == null) return;
        if (_bodyEyesSuppressed || _bodyEyeFadeRoutine != null) return;

        if (playerTarget == null)
        {
            playerTarget = GameObject.FindWithTag("Player");
            if (playerTarget == null) return;
        }

        // An empty cache, for example after a destroyed bone cleared it, triggers one rebuild
        // attempt per frame.
        if (_cachedPlayerBones == null || _cachedPlayerBones.Count == 0)
        {
            CachePlayerBones();
            if (_cachedPlayerBones == null || _cachedPlayerBones.Count == 0) return;
        }

        // Conteneur des yeux du corps
        if (_bodyEyeContainer == null)
        {
            // The container is found or created once under the player and then cached; the eyes
            // themselves are parented to bones.
            Transform existing = playerTarget.transform.Find("BodyEye_Container");
            if (existing != null)
                _bodyEyeContainer = existing.gameObject;
            else
            {
                _bodyEyeContainer = new GameObject("BodyEye_Container");
                _bodyEyeContainer.transform.SetParent(playerTarget.transform, false);
            }
        }

        float maxT = Mathf.Max(0.0001f, maxTrauma);
        // Example: trauma 0.5 of 1 with maxBodyEyeCount 180 gives RoundToInt(90) = 90 target eyes.
        float normalizedT = Mathf.Clamp01(currentTrauma / maxT);

        // Nombre d'yeux selon le trauma (étouffement direct indexé sur la progression du trauma)
        int targetEyeCount = Mathf.RoundToInt(normalizedT * maxBodyEyeCount);

        // SPAWN PROPORTIONNEL AU NOMBRE DE BONES (au lieu d'une sélection aléatoire d'os)
        // -> l'invasion recouvre l'INTÉGRALITÉ du corps (de la base vers la tête) selon l'avance du trauma.
        while (_activeBodyEyes.Count < targetEyeCount)
        {
            // The bone index grows with the eye count. Example with 180 maximum and 30 bones: the
            // eye spawned when 90 exist gets floor(90 / 179 × 30) = 15, and the one at 179 gets
            // 30, clamped to 29. Eyes therefore spread evenly from the lowest bone to the highest.
            if (_cachedPlayerBones.Count <= 0) break;

            // Index proportionnel à l'avance de l'invasion : progresse de façon égale
            int boneIdx = Mathf.Clamp(
                Mathf.FloorToInt(_activeBodyEyes.Count / (float)Mathf.Max(1, maxBodyEyeCount - 1) * _cachedPlayerBones.Count),
                0,
                _cachedPlayerBones.Count - 1);
            Transform selectedBone = _cachedPlayerBones[boneIdx];

            if (selectedBone != null)
            {
                // ---- PROJECTION EN SURFACE : position aléatoire sur une sphère unitaire,
                // ancrée au bone + marge de surface -> l'œil est EN SURFACE du corps dès le
                // spawn. Zéro Raycast/MeshCollider.
                Vector3 spawnDir = Random.onUnitSphere;
                // The point lies bodySurfaceOffset away from the bone's pivot in a random
                // direction.
                Vector3 spawnPoint = selectedBone.position + spawnDir * bodySurfaceOffset;
                // The eye's forward axis points outward along the spawn direction.
                Quaternion surfaceRotation = Quaternion.LookRotation(spawnDir);

                // PARENTAGE DIRECT AU BONE : l'œil devient ENFANT du bone -> il suit
                // toutes les animations et postures du corps.

                GameObject bodyEyeObj = Instantiate(bodyEyePrefab, spawnPoint, surfaceRotation, selectedBone);

                // Picks one factor for all axes, so each eye keeps the proportions of the min and
                // max vectors.
                float scaleFactor = Random.Range(0f, 1f);
                Vector3 finalScale = Vector3.Lerp(bodyEyeMinScale, bodyEyeMaxScale, scaleFactor);

                // Dividing by the bone's world scale gives the intended world size. Example: a
                // world size of 20 on a bone with lossyScale 0.01 needs a localScale of 2000. The
                // 0.0001 floor avoids dividing by zero.
                Vector3 boneScale = selectedBone.lossyScale;
                bodyEyeObj.transform.localScale = new Vector3(
                    finalScale.x / Mathf.Max(0.0001f, boneScale.x),
                    finalScale.y / Mathf.Max(0.0001f, boneScale.y),
                    finalScale.z / Mathf.Max(0.0001f, boneScale.z));

                // Supprime les colliders pour ne pas gêner la navigation du joueur
                foreach (Collider col in bodyEyeObj.GetComponentsInChildren<Collider>())
                    Destroy(col);

                // Marking the eye decorative keeps it out of watching registration and haunt
                // requests, since the registration, haunt and cleanup paths all reject that flag.
                EyeBlinker bodyBlinker = bodyEyeObj.GetComponentInChildren<EyeBlinker>();
                if (bodyBlinker != null)
                {
                    bodyBlinker.isDecorativeOrBodyEye = true; // Ne jamais tuer le joueur
                    bodyBlinker.requiresPlayerInFrontToOpen = false; // Toujours ouverts sur le corps
                    bodyBlinker.eyeMode = EyeBlinker.EyeMode.Normal; // Retirer effets attirés
                    bodyBlinker.enabled = true; // Démarre le cycle clignotement
                }

                _activeBodyEyes.Add(bodyEyeObj);
                // Recorded after the scale adjustment, so fades restore exactly this size.
                _bodyEyeBaseScales[bodyEyeObj] = bodyEyeObj.transform.localScale;
            }
            else
            {
                // Os détruit : on vide le cache pour le reconstruire à la prochaine frame
                _cachedPlayerBones.Clear();
                // A destroyed bone stops spawning for this frame; the emptied cache is rebuilt by
                // the check above on the next frame.
                break;
            }
        }

        // SUPPRESSION PROGRESSIVE (Quand on baisse le trauma, les yeux se détachent du corps)
        while (_activeBodyEyes.Count > targetEyeCount && _activeBodyEyes.Count > 0)
        {
            // Removal is LIFO, matching the spawn order, so eyes leave from the top of the body
            // first as trauma falls.
            int lastIdx = _activeBodyEyes.Count - 1;
            GameObject toRemove = _activeBodyEyes[lastIdx];
            _activeBodyEyes.RemoveAt(lastIdx);
            // The base-scale entry is removed even when the object is already destroyed, so the
            // dictionary does not keep stale keys.
            _bodyEyeBaseScales.Remove(toRemove);
            if (toRemove != null)
                Destroy(toRemove);
        }
    }

    // ==========================================
    // GESTION DE LA PIXELLISATION
    // ==========================================
    void UpdatePixelation()
    {
        // Combines normalized trauma with a smoothed watch boost, bends it with the coefficient,
        // quantizes it into steps and resizes the render texture only when the quantized size
        // changes.
        if (!enablePixelation) return;

        InitPixelTexture();
        if (pixelRenderTexture == null) return;

        float maxT = Mathf.Max(0.0001f, maxTrauma);
        float normalizedT = Mathf.Clamp01(currentTrauma / maxT);
        
        // --- BOOST DOUX AVEC RAMPE (SmoothDamp) ---
        // On SmoothDamp le boost lié aux yeux vers sa cible -> montée/descente fluide
        // et indépendante du rythme du trauma.
        float targetBoost = IsBeingWatched && !IsFrozen ? eyeWatchPixelationBoost : 0f;
        // The boost eases toward its target over eyePixelationSmoothTime, independent of how fast
        // trauma moves.
        _eyePixelationBoostCurrent = Mathf.SmoothDamp(
            _eyePixelationBoostCurrent,
            targetBoost,
            ref _eyePixelationBoostVel,
            eyePixelationSmoothTime);

        // --- PIXELLISATION QUANTIFIÉE ---
        // Plutôt que de laisser pixelLevel (float) varier à chaque frame -> recréation de la RenderTexture
        // potentiellement des centaines de fois/s -> on quantifie en paliers discrets.
        float pixelLevelRaw = Mathf.Clamp01(normalizedT + _eyePixelationBoostCurrent);
        // Example with coefficient 1 and 24 steps: raw levels 0.5 and 0.51 both give floor(12.x) /
        // 24 = 0.5. Between steps, the width is Lerp(1920, 192, 0.5) = 1056 and the height is 594,
        // and no resize happens.
        float pixelLevel = Mathf.Floor(Mathf.Pow(pixelLevelRaw, pixelationCoefficient) * pixelationSteps) / pixelationSteps;

        int targetWidth = Mathf.RoundToInt(Mathf.Lerp(baseWidth, minWidth, pixelLevel));
        int targetHeight = Mathf.RoundToInt(Mathf.Lerp(baseHeight, minHeight, pixelLevel));

        targetWidth = Mathf.Clamp(targetWidth, minWidth, baseWidth);
        targetHeight = Mathf.Clamp(targetHeight, minHeight, baseHeight);

        // Size changes require releasing the texture, setting the new dimensions, then creating it
        // again; quantization keeps this to step changes.
        if (pixelRenderTexture.width != targetWidth || pixelRenderTexture.height != targetHeight)
        {
            pixelRenderTexture.Release();
            pixelRenderTexture.width = targetWidth;
            pixelRenderTexture.height = targetHeight;
            pixelRenderTexture.Create();
        }
    }

    /// <summary>
    /// Writes straight into the cached overrides; effects missing from the profile are skipped.
    /// </summary>
    private void ApplyPostProcessValues(float chromatic, float vignette)
    {
        if (_chromaticAberration != null)
            _chromaticAberration.intensity.value = chromatic;

        if (_vignette != null)
            _vignette.intensity.value = vignette;
    }

    // ==========================================
    // GESTION DES TEXTES D'ANGOISSE (FEAR TEXTS)
    // ==========================================
    void UpdateFearTextSpawning()
    {
        // Spawns texts at intervals while watched or haunted and not frozen, fades out the oldest
        // at intervals otherwise, and turns all live texts toward the camera every frame. Nothing
        // happens without a prefab, phrases, player or camera.
        if (!enableFearTexts || fearTextPrefab == null || fearPhrases == null || fearPhrases.Length == 0) return;
        GameObject pObj = playerTarget != null ? playerTarget : GameObject.FindWithTag("Player");
        if (pObj == null) return;

        Camera mainCam = GetActiveCamera();
        if (mainCam == null) return;

        // 1. Nettoyage des objets détruits
        _activeFearTexts.RemoveAll(t => t == null);

        // 2. Logique d'apparition / de disparition
        if ((IsBeingWatched || IsBeingHaunted) && !IsFrozen)
        {
            _fearSpawnTimer += Time.deltaTime;
            // The spawn timer resets whether or not a spot is found, so a crowded area retries
            // only after another full interval.
            if (_fearSpawnTimer >= fearSpawnInterval && _activeFearTexts.Count < maxFearTextCount)
            {
                _fearSpawnTimer = 0f;
                Vector3 spawnPos = FindValidFearTextSpawnPos(pObj.transform.position, mainCam);
                // Vector3.zero is the "no free spot found" result of FindValidFearTextSpawnPos.
                if (spawnPos != Vector3.zero)
                {
                    SpawnFearText(spawnPos, mainCam);
                }
            }
        }
        else
        {
            // Leaving the watched state restarts the spawn interval, so the next spawn waits the
            // full time.
            _fearSpawnTimer = 0f;
            if (_activeFearTexts.Count > 0)
            {
                _fearDespawnTimer += Time.deltaTime;
                if (_fearDespawnTimer >= fearDespawnInterval)
                {
                    _fearDespawnTimer = 0f;
                    // Supprimer le plus ancien en remontant la liste
                    GameObject oldest = _activeFearTexts[0];
                    _activeFearTexts.RemoveAt(0);
                    if (oldest != null)
                    {
                        // The text is removed from the list before fading, so it no longer counts
                        // toward the maximum or receives orientation updates.
                        StartCoroutine(FadeOutAndDestroyFearText(oldest));
                    }
                }
            }
        }

        // 3. Orientation progressive des textes vers la caméra
        UpdateFearTextsOrientation(mainCam);
    }

    /// <summary>
    /// Tries up to 15 random points in a horizontal ring between the min and max radius, raised by
    /// a random height, and returns the first one at least minDistanceBetweenTexts from every live
    /// text. Only other texts are checked, not scene geometry. Returns Vector3.zero when all
    /// attempts overlap.
    /// </summary>
    private Vector3 FindValidFearTextSpawnPos(Vector3 playerPos, Camera mainCam)
    {
        for (int attempt = 0; attempt < 15; attempt++)
        {
            float angle = Random.Range(0f, Mathf.PI * 2f);
            float dist = Random.Range(fearSpawnRadiusMin, fearSpawnRadiusMax);
            float heightOff = Random.Range(fearMinHeightOffset, fearMaxHeightOffset);
            
            // The angle and distance give a point on the ring in the XZ plane; the height offset
            // is added separately on Y.
            Vector3 offset = new Vector3(Mathf.Cos(angle) * dist, heightOff, Mathf.Sin(angle) * dist);
            Vector3 pos = playerPos + offset;

            bool overlap = false;
            foreach (GameObject txt in _activeFearTexts)
            {
                if (txt != null && Vector3.Distance(pos, txt.transform.position) < minDistanceBetweenTexts)
                {
                    overlap = true;
                    break;
                }
            }

            if (!overlap)
            {
                return pos;
            }
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Picks a phrase, faces the object horizontally relative to the camera, removes any
    /// WorldTextSpawner from the instance, applies the optional font and size, and starts the
    /// typewriter fade. The object is tracked in _activeFearTexts even when no TMP_Text is found.
    /// </summary>
    private void SpawnFearText(Vector3 spawnPos, Camera mainCam)
    {
        string phrase = fearPhrases[Random.Range(0, fearPhrases.Length)];

        Vector3 dirToCam = mainCam.transform.position - spawnPos;
        dirToCam.y = 0f;
        // Zeroing Y keeps the text upright, and the forward axis points away from the camera. When
        // the camera is almost straight above (horizontal distance under 0.1), the identity
        // rotation avoids LookRotation on a near-zero vector.
        Quaternion rot = dirToCam.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-dirToCam) : Quaternion.identity;

        GameObject textObj = Instantiate(fearTextPrefab, spawnPos, rot);
        _activeFearTexts.Add(textObj);

        // On détruit la composante d'écriture WorldTextSpawner du prefab pour garder le contrôle
        WorldTextSpawner spawner = textObj.GetComponent<WorldTextSpawner>();
        if (spawner != null) Destroy(spawner);

        TMP_Text tmp = textObj.GetComponentInChildren<TMP_Text>();
        if (tmp != null)
        {
            tmp.text = phrase;
            if (fearCustomFont != null) tmp.font = fearCustomFont;
            if (fearCustomFontSize > 0f) tmp.fontSize = fearCustomFontSize;

            // Started on this manager, so the coroutine does not depend on components on the text
            // object.
            StartCoroutine(FadeInAndTypewriterFearText(tmp));
        }
    }

    /// <summary>
    /// ForceMeshUpdate makes textInfo reflect the phrase just assigned, so characterCount is
    /// correct before any reveal.
    /// </summary>
    private IEnumerator FadeInAndTypewriterFearText(TMP_Text tmp)
    {
        if (tmp == null) yield break;
        tmp.ForceMeshUpdate(false, false); // False, false pour accélérer le calcul TMP
        int totalChars = tmp.textInfo.characterCount;
        tmp.maxVisibleCharacters = 0;
        
        Color baseCol = tmp.color;
        tmp.color = new Color(baseCol.r, baseCol.g, baseCol.b, 0f);

        float timer = 0f;
        float dur = Mathf.Max(0.05f, fearFadeInDuration);

        while (timer < dur)
        {
            // The text can be destroyed mid-reveal by the despawn fade, so every frame checks
            // before writing.
            if (tmp == null) yield break;
            timer += Time.deltaTime;
            float progress = Mathf.Clamp01(timer / dur);
            
            tmp.color = new Color(baseCol.r, baseCol.g, baseCol.b, progress);
            // Example: 20 characters at progress 0.5 shows 10; the alpha rises linearly alongside
            // the reveal.
            tmp.maxVisibleCharacters = Mathf.FloorToInt(progress * totalChars);
            
            yield return null;
        }

        if (tmp != null)
        {
            tmp.color = new Color(baseCol.r, baseCol.g, baseCol.b, 1f);
            tmp.maxVisibleCharacters = totalChars;
        }
    }

    /// <summary>
    /// Fades the alpha from 1 to 0 over fearFadeOutDuration, keeping the text's current RGB, then
    /// destroys the object. Without a TMP_Text the object is destroyed at once.
    /// </summary>
    private IEnumerator FadeOutAndDestroyFearText(GameObject textObj)
    {
        if (textObj == null) yield break;

        TMP_Text tmp = textObj.GetComponentInChildren<TMP_Text>();
        if (tmp == null)
        {
            Destroy(textObj);
            yield break;
        }

        Color baseCol = tmp.color;
        float timer = 0f;
        float dur = Mathf.Max(0.05f, fearFadeOutDuration);

        while (timer < dur)
        {
            if (tmp == null || textObj == null) yield break;
            timer += Time.deltaTime;
            float progress = Mathf.Clamp01(timer / dur);
            tmp.color = new Color(baseCol.r, baseCol.g, baseCol.b, 1f - progress);
            yield return null;
        }

        if (textObj != null) Destroy(textObj);
    }

    /// <summary>
    /// The Slerp factor is Time.deltaTime × fearTurnToCameraSpeed. At 60 fps and speed 4, each
    /// frame covers about 6.7% of the remaining angle.
    /// </summary>
    private void UpdateFearTextsOrientation(Camera mainCam)
    {
        foreach (GameObject txt in _activeFearTexts)
        {
            if (txt == null) continue;
            Vector3 dir = mainCam.transform.position - txt.transform.position;
            dir.y = 0f;
            
            if (dir.sqrMagnitude > 0.01f)
            {
                Quaternion targetRot = Quaternion.LookRotation(-dir);
                txt.transform.rotation = Quaternion.Slerp(txt.transform.rotation, targetRot, Time.deltaTime * fearTurnToCameraSpeed);
            }
        }
    }

    /// <summary>
    /// Shared by the shake, pixel texture lookup and fear texts.
    /// </summary>
    Camera GetActiveCamera()
    {
        if (targetCamera != null && targetCamera.isActiveAndEnabled)
        {
            return targetCamera;
        }
        return Camera.main;
    }

    /// <summary>
    /// One haunting eye's request. The slowdown is already clamped to 0.1..1, and the visual values
    /// are non-negative and only used when their affect flag is set.
    /// </summary>
    private struct HauntRequest
    {
        public float slowdown;
        public bool affectChromatic;
        public float chromatic;
        public bool affectVignette;
        public float vignette;
    }
}
