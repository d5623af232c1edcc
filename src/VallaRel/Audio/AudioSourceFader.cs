using System.Collections;
using UnityEngine;
using UnityEngine.Audio;

namespace VallaRel.Audio
{
    /// <summary>
    /// Pilote une UNE SEULE AudioSource en fondu in / fondu out, utilisable sur tous les types de
    /// sons (musique d'ambiance, OST, etc.). Volume cible lu dans un AudioMixer (paramètre exposé
    /// en dB), fallback sur un float si aucun mixer.
    ///
    /// Comportement spécifique à cette AudioSource :
    ///  - Lecture à partir d'une position configurable via le champ "Start Time" (en secondes),
    ///    uniquement au démarrage depuis le début (arrêt complet). Les reprises après Pause
    ///    continuent exactement là où elles s'étaient arrêtées.
    ///  - Support optionnel de la Pause au lieu du Stop en fin de fondu de disparition pour
    ///    permettre un redémarrage là où on en était.
    ///  - Option d'état d'origine au réveil (PlayOnAwake) exposée dans l'Inspecteur.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    [DisallowMultipleComponent]
    public class AudioSourceFader : MonoBehaviour
    {
        [Header("Fondu")]
        [Tooltip("Durée du fondu, en secondes.")]
        [SerializeField, Min(0f)] private float fadeDuration = 0.5f;

        [Tooltip("Utilise un temps non affecté par Time.timeScale (fonctionne jeu en pause).")]
        [SerializeField] private bool useUnscaledTime = true;

        [Header("Départ")]
        [Tooltip("Position de lecture (en secondes) utilisée quand la piste démarre depuis le début (après un Stop). Ignoré lors d'une reprise après Pause.")]
        [SerializeField, Min(0f)] private float startTime = 0f;

        [Header("Volume max (via mixer exposé)")]
        [Tooltip("Nom EXACT du paramètre de volume exposé dans le mixer (ex. \"MusiquesVolume\").")]
        [SerializeField] private string exposedParameter = "MusiquesVolume";

        [Tooltip("Mixer d'où lire le volume max. Laissé vide → utilise Fallback Volume.")]
        [SerializeField] private AudioMixer mixer;

        [Tooltip("Volume max de repli (linéaire 0→1) utilisé si aucun mixer/paramètre n'est branché.")]
        [SerializeField, Range(0f, 1f)] private float fallbackVolume = 1f;

        [Header("État initial")]
        [Tooltip("Si vrai, la source démarre en fondu d'apparition au réveil.")]
        [SerializeField] private bool playOnAwake = false;

        [Header("Options")]
        [Tooltip("En fin de fondu de disparition : Pause() au lieu de Stop() (reprend là où elle en était au prochain FadeIn).")]
        [SerializeField] private bool pauseInsteadOfStop = false;

        [Header("Fondu de fin de piste automatique (Menu inactif)")]
        [Tooltip("Activer la détection automatique des X dernières secondes du morceau pour faire un Fade Out vers le silence.")]
        [SerializeField] private bool enableAutoEndFadeOut = true;

        [Tooltip("Nombre de secondes avant la fin du morceau où le fondu de fermeture automatique commence (ex: 5.0s).")]
        [SerializeField, Min(0.5f)] private float endFadeOutDuration = 5f;

        [Tooltip("Redémarrer automatiquement la musique en Fade In (depuis startTime) après le fondu de fin de morceau.")]
        [SerializeField] private bool loopWithFadeIn = true;

        private AudioSource _source;
        private Coroutine _routine;
        private float? _seekOnPlay;
        private bool _isAutoFadingOut;

        /// <summary>true quand la source est en cours de fondu in ou considérée "playing" par l'état interne.</summary>
        public bool IsPlaying { get; private set; }

        public event System.Action FadedIn;
        public event System.Action FadedOut;

        /// <summary>Volume max réel actuellement appliqué (lu dans le mixer ou via Fallback Volume).</summary>
        public float TargetVolume => ResolveTargetVolume();

        /// <summary>Change le secours linéaire s'il est utilisé comme fallback du mixer.</summary>
        public float FallbackVolume { get => fallbackVolume; set => fallbackVolume = Mathf.Clamp01(value); }

        private void Awake()
        {
            // Volume is forced to zero and the source stopped so the first FadeIn always ramps up
            // from silence, even if the AudioSource had PlayOnAwake set in the Inspector.
            _source = GetComponent<AudioSource>();
            if (_source != null)
            {
                _source.playOnAwake = false;
                _source.volume = 0f;
                _source.Stop();
            }

            if (playOnAwake)
            {
                FadeIn();
            }
        }

        private void Update()
        {
            // Only runs while the internal state says playing and no auto fade is already under
            // way, so the end fade starts once per pass through the track.
            if (!enableAutoEndFadeOut || !IsPlaying || _isAutoFadingOut || _source == null || !_source.isPlaying || _source.clip == null)
            {
                return;
            }

            // For a 120 s clip at time 116 s, remaining is 4 s, which falls inside a 5 s window
            // and triggers the fade.
            float remainingTime = _source.clip.length - _source.time;

            if (remainingTime > 0f && remainingTime <= endFadeOutDuration)
            {
                // Set before starting the routine so later frames skip this block while the fade
                // runs.
                _isAutoFadingOut = true;

                if (_routine != null)
                {
                    StopCoroutine(_routine);
                }
                // Replaces any manual fade in progress; the end of the track takes priority.
                _routine = StartCoroutine(AutoEndFadeOutRoutine(remainingTime));
            }
        }

        private IEnumerator AutoEndFadeOutRoutine(float remainingTime)
        {
            // The fade never outlasts the audio left, otherwise the clip would end before silence
            // is reached.
            float fadeDur = Mathf.Min(endFadeOutDuration, remainingTime);
            float elapsed = 0f;

            float currentLinear = _source.volume;
            float startDB = LinearToDB(currentLinear);
            // -80 dB is the floor that DBToLinear maps to zero.
            float targetDB = -80f;

            // Stops early if the clip finishes or playback is stopped elsewhere.
            while (elapsed < fadeDur && _source != null && _source.isPlaying)
            {
                elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / fadeDur);
                float currentDB = Mathf.Lerp(startDB, targetDB, t);
                _source.volume = DBToLinear(currentDB);
                yield return null;
            }

            if (_source != null)
            {
                _source.volume = 0f;
                _source.Stop();
            }

            _isAutoFadingOut = false;
            _routine = null;

            // IsPlaying is still true unless FadeOut was called meanwhile, so the loop restarts
            // only if no one asked to stop.
            if (loopWithFadeIn && IsPlaying)
            {
                FadeIn();
            }
        }

        /// <summary>Démarre la piste (depuis la position de Start Time, ou reprend si déjà en pause) et la joue en fondu d'apparition (volume → max du mixer).</summary>
        public void FadeIn() => SetPlaying(true);

        /// <summary>Démarre la piste directement à une position donnée (remplace le Start Time), puis FadeIn.</summary>
        public void FadeInFrom(float atTime)
        {
            _seekOnPlay = Mathf.Max(0f, atTime);
            SetPlaying(true);
        }

        /// <summary>Estompe (volume → 0) puis arrête la lecture à la fin du fondu.</summary>
        public void FadeOut() => SetPlaying(false);

        /// <summary>Inverse l'état courant (bascule entre fondu in et fondu out).</summary>
        public void Toggle() => SetPlaying(!IsPlaying);

        /// <summary>Aller à un état explicite (true = fondu in, false = fondu out).</summary>
        public void SetPlaying(bool play)
        {
            IsPlaying = play;
            // A manual request cancels the auto end fade flag so Update can detect the next end of
            // track.
            _isAutoFadingOut = false;

            // Coroutines cannot start on an inactive object, so the state is applied at once and
            // the event fires synchronously.
            if (!isActiveAndEnabled)
            {
                ApplyImmediate(play);
                (play ? FadedIn : FadedOut)?.Invoke();
                return;
            }

            if (_routine != null)
            {
                StopCoroutine(_routine);
            }
            // Any running fade is dropped; the new one starts from the current volume, so
            // reversing mid fade has no jump.
            _routine = StartCoroutine(FadeRoutine(play));
        }

        public void SetPlayingImmediate(bool play)
        {
            IsPlaying = play;
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
            }
            ApplyImmediate(play);
            (play ? FadedIn : FadedOut)?.Invoke();
        }

        /// <summary>Détache l'objet de son parent, l'empêche d'être détruit au chargement, puis lance le fondu de disparition.</summary>
        public void FadeOutPersistent()
        {
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
            FadeOut();
        }

        private IEnumerator FadeRoutine(bool play)
        {
            // Target is read once when the fade starts; later mixer changes do not alter this
            // fade.
            float targetLinear = play ? ResolveTargetVolume() : 0f;
            float currentLinear = _source.volume;

            if (play)
            {
                // A paused source is resumed first; if it then reports playing, the track
                // continues where it was instead of restarting.
                if (_seekOnPlay == null && !_source.isPlaying)
                {
                    _source.UnPause();
                }
                // Restart happens when a seek was requested or the source was fully stopped.
                bool needStartOver = _seekOnPlay != null || !_source.isPlaying;
                if (needStartOver)
                {
                    _source.volume = 0f;
                    _source.Stop();
                    _source.Play();
                    // The seek is applied after Play, since setting time on a stopped source would
                    // be lost on restart.
                    ApplyStartTime();
                    currentLinear = 0f;
                }
            }

            // Interpolating in dB makes the fade sound even; a linear ramp would seem to drop too
            // fast at the end.
            float startDB = LinearToDB(currentLinear);
            float targetDB = LinearToDB(targetLinear);

            if (fadeDuration > 0f)
            {
                float elapsed = 0f;
                while (elapsed < fadeDuration)
                {
                    elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / fadeDuration);
                    float currentDB = Mathf.Lerp(startDB, targetDB, t);
                    _source.volume = DBToLinear(currentDB);
                    yield return null;
                }
            }

            // Snaps to the exact target, since the last dB step or a zero duration can leave it
            // short.
            _source.volume = targetLinear;
            if (!play)
            {
                if (pauseInsteadOfStop)
                {
                    _source.Pause();
                }
                else
                {
                    _source.Stop();
                }
            }

            // The seek from FadeInFrom is used once; the next plain FadeIn goes back to startTime
            // or resumes.
            _seekOnPlay = null;
            _routine = null;
            (play ? FadedIn : FadedOut)?.Invoke();
        }

        /// <summary>Linéaire 0→1 → dB (-80 à 0), du plancher à la valeur exposable (0 dB).</summary>
        private static float LinearToDB(float linear) => linear <= 0.0001f ? -80f : Mathf.Log10(Mathf.Clamp01(linear)) * 20f;

        /// <summary>dB (-80 à 0) → linéaire 0→1.</summary>
        private static float DBToLinear(float dB) => dB <= -79.9f ? 0f : Mathf.Pow(10f, dB / 20f);

        private void ApplyImmediate(bool play)
        {
            if (play)
            {
                _source.volume = ResolveTargetVolume();
                // UnPause resumes a paused track; only if it is still silent is Play called and
                // the start position applied.
                _source.UnPause();
                bool wasPlaying = _source.isPlaying;
                if (!_source.isPlaying)
                {
                    _source.Play();
                    wasPlaying = false;
                }

                if (!wasPlaying)
                {
                    ApplyStartTime();
                }
                _seekOnPlay = null;
            }
            else
            {
                _source.volume = 0f;
                if (pauseInsteadOfStop)
                {
                    _source.Pause();
                }
                else
                {
                    _source.Stop();
                }
            }
        }

        /// <summary>Volume linéaire max : lu dans le mixer si un paramètre valide y est branché, sinon Fallback Volume.</summary>
        private float ResolveTargetVolume()
        {
            if (mixer != null && !string.IsNullOrEmpty(exposedParameter) && mixer.GetFloat(exposedParameter, out float dB))
            {
                // Exposed value is in dB: -6 dB gives about 0.5, 0 dB gives 1; at or below -80 dB
                // counts as silence.
                return Mathf.Clamp01(dB <= -80f ? 0f : Mathf.Pow(10f, dB / 20f));
            }
            return Mathf.Clamp01(fallbackVolume);
        }

        private void ApplyStartTime()
        {
            if (_source.clip == null) return;
            float target = _seekOnPlay.HasValue ? _seekOnPlay.Value : startTime;
            // Zero or negative means play from the start, so no seek is done.
            if (target <= 0f) return;
            // Kept 0.01 s short of the clip length so seeking never lands at the very end.
            _source.time = Mathf.Clamp(target, 0f, Mathf.Max(0f, _source.clip.length - 0.01f));
        }
    }
}
