using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace VallaRel.Boot
{
    /// <summary>
    /// Séquence de boot / splash d'une scène dédiée (Boot → MainMenu).
    ///
    /// Gère, dans l'ordre défini dans l'Inspector :
    ///   1. (déjà fait à l'Awake : contenu invisible)
    ///   2. OnBootStart invoqué (PAS de musique démarrée ici)
    ///   3..n. Pour chaque splash non nul de la liste :
    ///          fade-in texte(s) + logo puis attente puis fade-out
    ///   Puis écran final vide pendant finalBlankScreenDuration secondes.
    ///   Fin : OnBootSequenceFinished invoqué (point de sortie pour la musique + MainMenu).
    ///
    /// AUTONOME : ne dépend d'aucun code audio existant. C'est votre UnityEvent
    /// OnBootStart qui instancie/démarre la musique ; OnBootSequenceFinished
    /// ouvre le MainMenu. Ce script ne charge donc aucune scène.
    ///
    /// Skip : touche clavier, bouton manette, clic, tap (InputSystem). Configurable :
    /// - skip simple sur un splash (la séquence continue normalement ensuite)
    /// - skip qui termine toute la séquence (passe direct à l'écran vide puis à la fin)
    /// Les attentes des splash sont interruptibles ; seul l'écran vide final
    /// va toujours à son terme.
    /// </summary>
    [DisallowMultipleComponent]
    public class BootSequenceManager : MonoBehaviour
    {
        // =====================================================================
        // LANCEMENT
        // =====================================================================
        [Header("Lancement")]
        [Tooltip("Lance automatiquement la séquence au démarrage de la scène (Start).")]
        [SerializeField] private bool playOnStart = true;

        // =====================================================================
        // RÉFÉRENCES UI (injectées par le builder de scène)
        // =====================================================================
        [Header("Références UI (câblées par le builder, ou à la main)")]
        [Tooltip("CanvasGroup qui regroupe texte + sous-texte + logo. Son alpha est animé pour les fondus.")]
        [SerializeField] private CanvasGroup contentGroup;

        [Tooltip("Texte principal (TextMeshPro).")]
        [SerializeField] private TMP_Text mainText;

        [Tooltip("Sous-texte HAUT optionnel (TextMeshPro).")]
        [SerializeField] private TMP_Text upperSubText;

        [Tooltip("Sous-texte BAS optionnel (TextMeshPro).")]
        [SerializeField] private TMP_Text lowerSubText;

        [Tooltip("Image / logo optionnel.")]
        [SerializeField] private Image logoImage;

        // =====================================================================
        // SPLASH SCREENS
        // =====================================================================
        [Header("Splash screens (liste ordonnée, configurable)")]
        [Tooltip("Suite des splash screens affichés dans l'ordre. Ajoutez / retirez librement.")]
        [SerializeField] private List<SplashScreenData> splashScreens = new List<SplashScreenData>();

        // =====================================================================
        // ÉCRAN FINAL
        // =====================================================================
        [Header("Écran final")]
        [Tooltip("Durée de l'écran vide (sans logo ni texte) affiché à la toute fin.")]
        [Min(0f)]
        [SerializeField] private float finalBlankScreenDuration = 1f;

        // =====================================================================
        // OPTIONS
        // =====================================================================
        [Header("Options")]
        [Tooltip("Utilise un temps non affecté par Time.timeScale (fonctionne même jeu en pause).")]
        [SerializeField] private bool useUnscaledTime = true;

        [Tooltip("Autorise le joueur à passer le splash courant (skip). Désactivable.")]
        [SerializeField] private bool allowSkip = true;

        [Tooltip("Un skip saute directement à la fin de toute la séquence (sinon, splash suivant).")]
        [SerializeField] private bool skipEndsWholeSequence;

        // =====================================================================
        // ÉVÉNEMENTS (UnityEvents branchables dans l'Inspector)
        // =====================================================================
        [Header("Événement de départ (point d'entrée)")]
        [Tooltip("Invoqué au lancement de la séquence. À brancher sur votre audio (ex : AudioSourceFader.FadeIn).")]
        public UnityEvent OnBootStart;

        [Header("Événement de fin (OBLIGATOIRE — point de sortie)")]
        [Tooltip("Invoqué une fois la séquence terminée. À brancher sur la suite (menu, transition…).")]
        public UnityEvent OnBootSequenceFinished;

        // =====================================================================
        // ÉVÉNEMENTS C#
        // =====================================================================
        /// <summary>Indique si la séquence tourne actuellement.</summary>
        public bool IsRunning { get; private set; }

        /// <summary>Indique si la séquence est terminée.</summary>
        public bool HasFinished { get; private set; }

        /// <summary>Émis / appelé au démarrage de la séquence.</summary>
        public event Action BootStarted;

        /// <summary>Émis / appelé lorsque le splash courant s'affiche (index 0..n-1).</summary>
        public event Action<int> SplashShown;

        /// <summary>Émis / appelé à la fin (après écran vide).</summary>
        public event Action BootSequenceFinished;

        // =====================================================================
        // ÉTAT INTERNE
        // =====================================================================

        private bool _skipRequested;
        private Coroutine _routine;

        // =====================================================================
        // CYCLE DE VIE
        // =====================================================================

        private void Awake()
        {
            // État initial : aucun contenu visible (séquence prête et inactive
            // tant que playOnStart/Start() ne l'a pas lancée).
            ApplyContentAlpha(0f);
        }

        /// <summary>
        /// Start rather than Awake, so listeners wired in other Awake methods exist before
        /// OnBootStart fires.
        /// </summary>
        private void Start()
        {
            if (playOnStart)
            {
                StartSequence();
            }
        }

        private void Update()
        {
            // Un splash saute sur une entrée reconnue (clavier, manette,
            // souris, tactile), lue sur les appareils courants.
            if (allowSkip && IsRunning && !_skipRequested && AnySkipInput())
            {
                _skipRequested = true;
            }
        }

        // =====================================================================
        // API PUBLIQUE
        // =====================================================================

        /// <summary>
        /// Démarre la séquence si elle n'est pas déjà en cours ou terminée
        /// (idempotent : un seul appel exécute la séquence).
        /// </summary>
        public void StartSequence()
        {
            // HasFinished makes this a one-shot: once finished, calling again never replays the
            // sequence.
            if (IsRunning || HasFinished)
            {
                return;
            }
            _routine = StartCoroutine(RunSequence());
        }

        /// <summary>
        /// Passe le splash actuellement affiché (le suivant s'enchaîne
        /// normalement). Inopérant si allowSkip est false ou si la séquence
        /// n'est pas en cours.
        /// </summary>
        public void Skip()
        {
            if (allowSkip && IsRunning)
            {
                _skipRequested = true;
            }
        }

        /// <summary>
        /// Passe TOUS les splash et termine immédiatement la séquence.
        /// Inopérant si la séquence est déjà terminée.
        /// </summary>
        public void SkipToEnd()
        {
            if (HasFinished)
            {
                return;
            }
            // _routine is null when SkipToEnd runs before StartSequence; the sequence is then
            // finished without ever firing OnBootStart.
            if (_routine != null)
            {
                StopCoroutine(_routine);
            }
            // IsRunning is cleared before Finish so that listeners on the finish event already see
            // the sequence as stopped.
            IsRunning = false;
            ApplyContentAlpha(0f);
            ClearContent();
            // Unlike the loop's skip, this bypasses the final blank screen wait and finishes at
            // once.
            Finish();
        }

        // =====================================================================
        // LOGIQUE DE LA SÉQUENCE
        // =====================================================================

        private IEnumerator RunSequence()
        {
            IsRunning = true;
            // Unreachable as true here, because StartSequence refuses to run when HasFinished is
            // set; kept as an explicit starting state.
            HasFinished = false;
            _skipRequested = false;

            // Étape 1 : séquence prête / inactive (rien de visible).
            PrepareUI();

            // Étape 2 : avertit les abonnés du démarrage. Aucune musique n'est
            // démarrée ici — c'est OnBootStart (câblé par l'utilisateur) qui
            // instancie / démarre l'audio.
            Debug.Log("[BootSequenceManager] Séquence de boot démarrée → OnBootStart.");
            // UnityEvent runs before the C# event, so Inspector-wired audio starts first.
            OnBootStart?.Invoke();
            BootStarted?.Invoke();

            // Étapes 3..n : splash screens dans l'ordre (ignore les entrées nulles).
            for (int i = 0; i < splashScreens.Count; i++)
            {
                SplashScreenData splash = splashScreens[i];
                if (splash == null)
                {
                    continue;
                }

                ApplySplash(splash);
                // The index is the list position, null entries included, so a skipped null entry
                // leaves a gap in the reported indices.
                SplashShown?.Invoke(i);

                // Fade-in : celui du premier splash n'est pas interruptible.
                yield return Fade(0f, 1f, splash.fadeInDuration, skippable: i > 0);

                // Temps d'affichage, interruptible par Skip().
                yield return WaitInterruptible(splash.displayDuration);

                // Fade-out (interruptible).
                yield return Fade(1f, 0f, splash.fadeOutDuration, skippable: true);

                // Skip « de fin » : on sort de toute la boucle et on passe
                // directement à l'écran vide final.
                if (ConsumeSkip() && skipEndsWholeSequence)
                {
                    break;
                }
            }

            // Étape finale : écran vide strict (aucun logo, aucun texte).
            ClearContent();
            // The clear happens at alpha 0 either way, so labels never vanish while visible.
            ApplyContentAlpha(0f);
            // Not interruptible: a skip here has no effect, and a duration of 0 finishes after
            // zero frames.
            yield return WaitFor(finalBlankScreenDuration);

            // Fin : libère le flag avant d'ouvrir la porte au menu.
            IsRunning = false;
            Finish();
        }

        private void Finish()
        {
            // Guards against SkipToEnd and the normal end both raising the finish events.
            if (HasFinished)
            {
                return;
            }
            HasFinished = true;

            Debug.Log("[BootSequenceManager] Séquence de boot terminée → OnBootSequenceFinished.");
            OnBootSequenceFinished?.Invoke();
            BootSequenceFinished?.Invoke();
        }

        // =====================================================================
        // AFFICHAGE
        // =====================================================================

        private void PrepareUI()
        {
            ClearContent();
            ApplyContentAlpha(0f);
        }

        /// <summary>
        /// Applique les contenus d'un splash. Texte vide → label masqué
        /// (rien n'est affiché pour les texte(s) non renseigné(s)).
        /// </summary>
        private void ApplySplash(SplashScreenData splash)
        {
            SetText(mainText, splash.mainText);
            SetText(upperSubText, splash.upperSubText);
            SetText(lowerSubText, splash.lowerSubText);
            SetLogo(splash.logo);
        }

        private void ClearContent()
        {
            SetText(mainText, "");
            SetText(upperSubText, "");
            SetText(lowerSubText, "");
            SetLogo(null);
        }

        /// <summary>
        /// Assigne un texte. Vide / null → la TextMeshPro est masquée
        /// (SetActive(false)), jamais un objet avec texte invisible inutile.
        /// </summary>
        private static void SetText(TMP_Text label, string value)
        {
            if (label == null)
            {
                return;
            }
            bool hasText = !string.IsNullOrEmpty(value);
            label.text = hasText ? value : "";
            // Toggling the GameObject makes an empty label take no layout space rather than
            // showing a blank text.
            label.gameObject.SetActive(hasText);
        }

        private void SetLogo(Sprite sprite)
        {
            if (logoImage == null)
            {
                return;
            }
            logoImage.sprite = sprite;
            logoImage.enabled = sprite != null;
            // Le GameObject logo est masqué quand aucun sprite n'est assigné.
            logoImage.gameObject.SetActive(sprite != null);
        }

        private void ApplyContentAlpha(float a)
        {
            if (contentGroup != null)
            {
                contentGroup.alpha = Mathf.Clamp01(a);
            }
        }

        /// <summary>
        /// Fondu (fade-in/out) des contenus, interruptible par Skip() si
        /// skippable = true. La fin snap à la valeur cible pour garantir un
        /// état propre avant la transition suivante.
        /// </summary>
        private IEnumerator Fade(float from, float to, float duration, bool skippable = true)
        {
            // With no CanvasGroup or a zero duration the target alpha is set instantly and no
            // frame is spent.
            if (contentGroup == null || duration <= 0f)
            {
                ApplyContentAlpha(to);
                yield break;
            }

            float elapsed = 0f;
            // Lerp factor is clamped so a large delta on the last frame cannot overshoot the
            // target alpha.
            while (elapsed < duration)
            {
                // The skip flag is checked before advancing time, so a skip takes effect on the
                // first frame it is seen.
                if (skippable && _skipRequested)
                {
                    ApplyContentAlpha(to);
                    yield break;
                }
                elapsed += DeltaTime();
                ApplyContentAlpha(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
                yield return null;
            }
            ApplyContentAlpha(to);
        }

        /// <summary>
        /// Attente visible, interruptible par Skip() : le skip ne consomme pas
        /// le flag — il continue jusqu'au fade-out, puis est consommé.
        /// </summary>
        private IEnumerator WaitInterruptible(float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // The flag is left set so the following fade-out also ends immediately;
                // ConsumeSkip clears it afterwards.
                if (_skipRequested)
                {
                    yield break;
                }
                elapsed += DeltaTime();
                yield return null;
            }
        }

        /// <summary>
        /// Attente non interruptible, pour l'écran final : un astucieux
        /// skip pendant cet écran n'a aucun effet, il est terminé de toute
        /// façon.
        /// </summary>
        private IEnumerator WaitFor(float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += DeltaTime();
                yield return null;
            }
        }

        private float DeltaTime()
        {
            // Unscaled time keeps the splashes running when Time.timeScale is 0.
            return useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        }

        /// <summary>
        /// Lit puis consomme le flag de skip. Un skip effectué pendant un
        /// fondu ne survit donc pas au splash suivant.
        /// </summary>
        private bool ConsumeSkip()
        {
            if (!_skipRequested)
            {
                return false;
            }
            _skipRequested = false;
            return true;
        }

        /// <summary>
        /// Détecte un input de l'utilisateur sur les périphériques courants
        /// (n'importe quelle touche du clavier, bouton sud ou Start de la
        /// manette, clic gauche, appui tactile).
        /// </summary>
        private static bool AnySkipInput()
        {
            // wasPressedThisFrame means held keys do not repeat a skip; only a new press counts.
            if (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame)
            {
                return true;
            }
            if (Gamepad.current != null)
            {
                if (Gamepad.current.buttonSouth.wasPressedThisFrame
                    || Gamepad.current.startButton.wasPressedThisFrame)
                {
                    return true;
                }
            }
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            {
                return true;
            }
            if (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame)
            {
                return true;
            }
            return false;
        }
    }
}
