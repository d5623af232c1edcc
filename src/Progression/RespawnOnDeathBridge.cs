/*
 * Turns a trauma level at or above a threshold, or an explicit call, into a timed
 * death-and-respawn sequence. Update polls TraumaManager each frame. TriggerDeathSequence picks
 * either the first-death durations or the shorter later-death ones, blocks re-entry with an active
 * flag and a time window, raises onDeath, fades the whispers and may start death music on a
 * coroutine. It then hands the timings and a completion callback to
 * GameProgressionManager.RespawnPlayerWithFade. The callback clears pending fragments and resets
 * trauma, whisper state and camera eyes, and only then allows the next death.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace Progression
{
    /// <summary>
    /// Connects TraumaManager trauma to the progression manager's respawn.
    ///
    /// When trauma reaches the threshold (or RespawnPlayerNow is called), this bridge raises onDeath,
    /// fades out whispers, optionally plays death music on the first death, and triggers
    /// GameProgressionManager.RespawnPlayerWithFade(). The first death uses longer fades than later ones.
    /// After the respawn, pending fragments can be cleared, trauma is reset and camera eyes are removed.
    /// </summary>
    [DisallowMultipleComponent]
    public class RespawnOnDeathBridge : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Progression manager. Auto-found in the scene if left empty.")]
        public GameProgressionManager manager;

        [Header("Trauma-based death (optional, reuses TraumaManager)")]
        [Tooltip("When on, reaching the trauma threshold counts as death and respawns the player.")]
        public bool watchTrauma = true;
        [Tooltip("Trauma value (0-1) that triggers death. TraumaManager clamps trauma to maxTrauma.")]
        [Range(0f, 1f)] public float traumaDeathThreshold = 0.99f;
        [Tooltip("Trauma value to reset to after a trauma death, so the player gets a fresh run.")]
        [Range(0f, 1f)] public float traumaAfterRespawn = 0f;

        [Header("Délais & Fondu au Noir — Première Mort")]
        [Tooltip("Temps (secondes) laissé pour que les yeux envahissent l'écran avant le fondu au noir.")]
        public float deathSequenceDelay = 3f;
        [Tooltip("Durée du fondu vers l'écran noir absolu (secondes).")]
        public float fadeToBlackDuration = 5f;
        [Tooltip("Durée de maintien de l'écran noir total pendant la téléportation (secondes).")]
        public float blackHoldDuration = 7f;
        [Tooltip("Durée du fondu de sortie de l'écran noir vers le jeu au checkpoint (secondes).")]
        public float fadeOutDuration = 5f;

        [Header("Délais & Fondu au Noir — Morts Suivantes (accéléré)")]
        [Tooltip("Durée du fondu vers l'écran noir pour les morts suivantes (plus rapide).")]
        public float nextDeathFadeToBlack = 1.5f;
        [Tooltip("Durée de maintien de l'écran noir pour les morts suivantes.")]
        public float nextDeathBlackScreen = 1f;
        [Tooltip("Durée du fondu de sortie pour les morts suivantes.")]
        public float nextDeathFadeOut = 1.5f;

        [Header("Musique de Mort (Death Music — Première Mort Uniquement)")]
        [Tooltip("Clip audio / musique de mort joué pendant la première séquence de mort uniquement.")]
        public AudioClip deathMusicClip;
        [Tooltip("Temps (en secondes) après le début de la séquence avant de lancer la musique.")]
        public float deathMusicDelay = 2f;
        [Tooltip("Volume de la musique de mort.")]
        [Range(0f, 1f)] public float deathMusicVolume = 0.5f;
        [Tooltip("AudioMixerGroup optionnel pour diriger la musique de mort.")]
        public UnityEngine.Audio.AudioMixerGroup deathMusicMixerGroup;
        [Tooltip("AudioSource optionnel (laissé vide, crée un AudioSource 2D temporaire).")]
        public AudioSource deathAudioSource;

        [Header("Death penalty")]
        [Tooltip("On death, lose fragments that were obtained but not yet delivered to the lobby painting.")]
        public bool clearPendingOnDeath = true;

        [Header("Safety")]
        [Tooltip("Ignore further death calls for this long after a respawn (prevents instant re-death).")]
        [Min(0f)] public float deathCooldown = 0.75f;

        [Header("Events")]
        [Tooltip("Raised whenever a death is registered, just before the respawn.")]
        public UnityEvent onDeath;

        /// <summary>
        /// Time.time before which death requests are ignored; starting at -1 lets the first request
        /// through.
        /// </summary>
        private float _ignoreUntil = -1f;
        /// <summary>
        /// Stays set for the whole sequence and is cleared only in the respawn callback or when no
        /// manager exists.
        /// </summary>
        private bool _isDeathSequenceActive;
        /// <summary>
        /// Chooses between the first-death and later-death durations and music; this component
        /// never resets it.
        /// </summary>
        private bool _hasEverDied;

        private void Awake()
        {
            if (manager == null) manager = FindAnyObjectByType<GameProgressionManager>();
        }

        private void Update()
        {
            if (!watchTrauma || _isDeathSequenceActive) return;
            TraumaManager tm = TraumaManager.Instance;
            if (tm == null) return;
            if (Time.time < _ignoreUntil) return;
            if (tm.currentTrauma >= traumaDeathThreshold)
            {
                TriggerDeathSequence(deathSequenceDelay);
            }
        }

        /// <summary>
        /// Wire this to a UnityEvent somewhere if you want an explicit backup button,
        /// for example an overlay button or a test key.
        /// </summary>
        public void RespawnPlayerNow()
        {
            // After the first death the eye delay is skipped, so a manual respawn fades straight
            // to black.
            TriggerDeathSequence(_hasEverDied ? 0f : deathSequenceDelay);
        }

        private void TriggerDeathSequence(float initialEyeDelay)
        {
            // Both the time window and the active flag gate entry, so repeated calls during a
            // sequence or right after it do nothing.
            if (Time.time < _ignoreUntil || _isDeathSequenceActive) return;

            bool isFirstDeath = !_hasEverDied;
            _hasEverDied = true;
            _isDeathSequenceActive = true;

            // استخدام مدد شاشة الموت بناء على ما إذا كانت هذه الوفاة الأولى أم لا
            float fadeToBlackDur = isFirstDeath ? fadeToBlackDuration : nextDeathFadeToBlack;
            float blackHoldDur = isFirstDeath ? blackHoldDuration : nextDeathBlackScreen;
            float fadeOutDur = isFirstDeath ? fadeOutDuration : nextDeathFadeOut;

            // Example with defaults: a first death blocks for 3 + 5 + 7 + 5 + 0.75 = 20.75
            // seconds, a later trauma death for 3 + 1.5 + 1 + 1.5 + 0.75 = 7.75, and a later
            // RespawnPlayerNow for 4.75.
            _ignoreUntil = Time.time + initialEyeDelay + fadeToBlackDur + blackHoldDur + fadeOutDur + deathCooldown;

            // Looked up again in case Awake found none or the referenced manager has since been
            // destroyed.
            if (manager == null) manager = FindAnyObjectByType<GameProgressionManager>();

            onDeath?.Invoke();

            if (TraumaManager.Instance != null)
            {
                // The whisper fade spans the eye delay plus the fade to black, for example 3 + 5 =
                // 8 seconds on a first trauma death.
                TraumaManager.Instance.FadeOutWhispers(fadeToBlackDur + initialEyeDelay);
            }

            // إظهار وتشغيل موسيقى الموت المخصصة فقط في الموت الأول
            if (isFirstDeath && deathMusicClip != null)
            {
                // The coroutine runs on this component, so disabling or destroying it before the
                // delay elapses stops the music from starting.
                StartCoroutine(PlayDeathMusicRoutine(deathMusicDelay));
            }

            if (manager != null)
            {
                manager.RespawnPlayerWithFade(initialEyeDelay, fadeToBlackDur, blackHoldDur, fadeOutDur, () =>
                {
                    // Runs in order: drop undelivered fragments, reset trauma and whisper state,
                    // remove camera eyes, then clear the active flag so deaths can register again.
                    if (clearPendingOnDeath) manager.ClearPendingFragments();
                    if (TraumaManager.Instance != null)
                    {
                        TraumaManager.Instance.currentTrauma = Mathf.Clamp01(traumaAfterRespawn);
                        TraumaManager.Instance.ResetWhisperStateOnRespawn();
                    }
                    if (CameraEyeOverlay.Instance != null)
                    {
                        CameraEyeOverlay.Instance.ClearAllCameraEyes();
                    }

                    // Cleared last so Update cannot start a new sequence before trauma has been
                    // reset.
                    _isDeathSequenceActive = false;
                });
            }
            else
            {
                Debug.LogWarning("[RespawnOnDeathBridge] Aucun GameProgressionManager dans la scène.", this);
                // Without a manager no respawn happens, but the flag is released so later deaths
                // are not blocked; the ignore window set above still applies.
                _isDeathSequenceActive = false;
            }
        }

        private IEnumerator PlayDeathMusicRoutine(float delay)
        {
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }
            PlayDeathMusic();
        }

        private void PlayDeathMusic()
        {
            if (deathMusicClip == null) return;

            AudioSource source = deathAudioSource;
            if (source == null)
            {
                // With no assigned source, a temporary object is created and destroyed half a
                // second after the clip's length, for example 12.5 seconds for a 12-second clip.
                GameObject deathAudioObj = new GameObject("DeathMusic_AudioSource");
                source = deathAudioObj.AddComponent<AudioSource>();
                Destroy(deathAudioObj, deathMusicClip.length + 0.5f);
            }

            // An assigned source has its clip, loop, volume and spatial blend overwritten on every
            // call, replacing whatever it was configured with.
            source.clip = deathMusicClip;
            source.loop = false;
            source.volume = deathMusicVolume;
            source.spatialBlend = 0f; // 2D clip
            if (deathMusicMixerGroup != null)
            {
                // Without a mixer group, the source keeps its current output routing.
                source.outputAudioMixerGroup = deathMusicMixerGroup;
            }
            source.Play();
        }
    }
}
