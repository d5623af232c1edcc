using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace VallaRel.SceneTransition
{
    /// <summary>
    /// Fondu noir plein écran avant/après changement de scène.
    ///
    /// Fonctionnement : un Canvas overlay + une Image noire sont créés automatiquement
    /// (rien à câbler dans l'Inspector). L'image monte à alpha 1 (fondu vers le noir),
    /// on charge la nouvelle scène en Additive, on retire l'ancienne, puis on redescend
    /// à alpha 0. Un verrou empêche les transitions simultanées.
    /// </summary>
    [DisallowMultipleComponent]
    public class SceneTransitionManager : MonoBehaviour
    {
        [Header("Durées (secondes)")]
        [Tooltip("Durée du fondu VERS le noir (alpha 0 → 1).")]
        [Min(0f)]
        [SerializeField] private float fadeInDuration = 0.5f;

        [Tooltip("Durée du fondu DEPUIS le noir (alpha 1 → 0).")]
        [Min(0f)]
        [SerializeField] private float fadeOutDuration = 0.5f;

        [Header("Options")]
        [Tooltip("Rend l'instance persistante entre les scènes (DontDestroyOnLoad + singleton unique).")]
        [SerializeField] private bool persistBetweenScenes = true;

        [Tooltip("Écran noir au démarrage puis fade out automatique (utile pour l'entrée de scène).")]
        [SerializeField] private bool startFullyVisible = false;

        [Tooltip("Bloque les clics UI pendant la transition (l'image noire capture les raycasts).")]
        [SerializeField] private bool blockInputDuringTransition = true;

        [Tooltip("Utilise un temps non affecté par Time.timeScale (transition OK même jeu en pause).")]
        [SerializeField] private bool useUnscaledTime = true;

        [Header("Références UI (laissées vides = créées automatiquement)")]
        [Tooltip("Canvas plein écran qui contient l'image noire de transition.")]
        [SerializeField] private Canvas transitionCanvas;

        [Tooltip("Image noire plein écran dont on anime l'alpha.")]
        [SerializeField] private Image fadeImage;

        /// <summary>Instance active (null s'il n'y en a pas dans la scène).</summary>
        public static SceneTransitionManager Instance { get; private set; }

        /// <summary>True pendant toute la séquence fade-in → load → unload → fade-out.</summary>
        public bool IsTransitioning { get; private set; }

        private Coroutine _entryFade;

        // ------------------------------------------------------------------

        private void Awake()
        {
            if (persistBetweenScenes)
            {
                // Singleton en "first instance wins" : la première créée survit, les
                // doublons se détruisent. On enlève d'abord un éventuel parent, car
                // DontDestroyOnLoad est inopérant sur les objets enfants.
                if (Instance != null && Instance != this)
                {
                    // Duplicate instances leave here, before EnsureOverlay, so they never build a
                    // second overlay.
                    Destroy(gameObject);
                    return;
                }
                Instance = this;
                transform.SetParent(null);
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                // Without persistence, the last instance to wake replaces any earlier one.
                Instance = this;
            }

            EnsureOverlay();
            // The alpha and visibility are set in Awake so the first frame already shows the right
            // state.
            SetAlpha(startFullyVisible ? 1f : 0f);
            SetOverlayActive(startFullyVisible);
        }

        private void Start()
        {
            if (startFullyVisible)
            {
                // This entry fade does not set IsTransitioning; a transition stops it.
                _entryFade = StartCoroutine(FadeRoutine(1f, 0f, fadeOutDuration, deactivateAtEnd: true));
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ------------------------------------------------------------------
        // API publique
        // ------------------------------------------------------------------

        /// <summary>Charge une scène par son nom (doit figurer dans les Build Settings).</summary>
        public void LoadSceneWithTransition(string sceneName)
        {
            if (!CanStartTransition()) return;

            if (string.IsNullOrWhiteSpace(sceneName))
            {
                Debug.LogWarning("[SceneTransitionManager] Nom de scène vide ou nul : transition annulée.");
                return;
            }

            // This checks the Build Settings before anything is faded, so a bad name leaves the
            // screen untouched.
            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogWarning(
                    $"[SceneTransitionManager] La scène « {sceneName} » est introuvable. " +
                    "Vérifiez qu'elle est ajoutée dans File ▸ Build Settings ▸ Scenes In Build.");
                return;
            }

            // The lambdas delay the load until the screen is fully black.
            StartCoroutine(TransitionRoutine(
                () => SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive),
                () => SceneManager.GetSceneByName(sceneName)));
        }

        /// <summary>Charge une scène par son index dans les Build Settings.</summary>
        public void LoadSceneWithTransition(int buildIndex)
        {
            if (!CanStartTransition()) return;

            // With no scenes in the build, every index fails here.
            if (buildIndex < 0 || buildIndex >= SceneManager.sceneCountInBuildSettings)
            {
                Debug.LogWarning(
                    $"[SceneTransitionManager] Index de build invalide : {buildIndex}. " +
                    $"Attendu entre 0 et {SceneManager.sceneCountInBuildSettings - 1}.");
                return;
            }

            StartCoroutine(TransitionRoutine(
                () => SceneManager.LoadSceneAsync(buildIndex, LoadSceneMode.Additive),
                () => SceneManager.GetSceneByBuildIndex(buildIndex)));
        }

        private bool CanStartTransition()
        {
            if (IsTransitioning)
            {
                Debug.Log("[SceneTransitionManager] Transition déjà en cours : appel ignoré.");
                return false;
            }
            return true;
        }

        // ------------------------------------------------------------------
        // Coroutines
        // ------------------------------------------------------------------

        private IEnumerator TransitionRoutine(System.Func<AsyncOperation> loadAdditive,
                                              System.Func<Scene> getLoadedScene)
        {
            // This is set before the first yield, so a second call in the same frame is refused by
            // CanStartTransition.
            IsTransitioning = true;
            if (_entryFade != null)
            {
                StopCoroutine(_entryFade);
            }
            SetOverlayActive(true);
            SetRaycastBlocking(blockInputDuringTransition);

            // The scene is captured before loading, because SetActiveScene below changes which
            // scene is active.
            var previousScene = SceneManager.GetActiveScene();

            // 1) Monte à alpha 1 depuis l'alpha courant (pas de saut de couleur).
            yield return FadeRoutine(GetAlpha(), 1f, fadeInDuration, deactivateAtEnd: false);

            // 2) Charge la nouvelle scène en additif.
            var load = loadAdditive();
            // A null operation means there is nothing to wait on, so the loop is skipped.
            if (load != null)
            {
                while (!load.isDone)
                {
                    yield return null;
                }
            }

            // 3) Nouvelle scène devient la scène active.
            var newScene = getLoadedScene();
            // An invalid handle means the new scene is never made active.
            if (newScene.IsValid())
            {
                SceneManager.SetActiveScene(newScene);
            }

            // 4) Retire l'ancienne scène (jamais l'overlay, qui vit dans DontDestroyOnLoad).
            if (previousScene.IsValid() && previousScene != newScene)
            {
                // The unload is only started after the new scene is active.
                var unload = SceneManager.UnloadSceneAsync(previousScene);
                if (unload != null)
                {
                    while (!unload.isDone)
                    {
                        yield return null;
                    }
                }
            }

            // 5) Une frame d'attente avant le fondu de sortie.
            yield return null;

            // 6) Redescend à alpha 0 puis masque l'overlay.
            yield return FadeRoutine(1f, 0f, fadeOutDuration, deactivateAtEnd: true);

            // The click blocking stays on until the fade back in has finished.
            SetRaycastBlocking(false);
            IsTransitioning = false;
        }

        /// <summary>Anime l'alpha de l'overlay. Respecte useUnscaledTime.</summary>
        private IEnumerator FadeRoutine(float from, float to, float duration, bool deactivateAtEnd)
        {
            SetOverlayActive(true);

            // A zero duration jumps straight to the target in the same frame, with no yield.
            if (duration <= 0f)
            {
                SetAlpha(to);
            }
            else
            {
                float elapsed = 0f;
                while (elapsed < duration)
                {
                    // Elapsed time usually overshoots on the last frame. With a duration of 0.5
                    // and 0.2 s frames, the alpha goes 0.4, 0.8, then 1 after Clamp01 limits 0.6 /
                    // 0.5.
                    elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                    SetAlpha(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
                    yield return null;
                }
                // This sets the exact target, free of any rounding left by Lerp.
                SetAlpha(to);
            }

            // The overlay is only hidden when the fade ends at zero. Fading to black keeps it
            // shown.
            if (deactivateAtEnd && Mathf.Approximately(to, 0f))
            {
                SetOverlayActive(false);
            }
        }

        // ------------------------------------------------------------------
        // Overlay UI
        // ------------------------------------------------------------------

        /// <summary>
        /// Crée le Canvas overlay et son Image noire à l'exécution si l'Inspector ne
        /// les fournit pas. Sans le moindre asset Unity manuel.
        /// </summary>
        private void EnsureOverlay()
        {
            // When both references come from the Inspector, nothing is created.
            if (fadeImage != null && transitionCanvas != null)
            {
                return;
            }

            if (transitionCanvas == null)
            {
                var canvasGO = new GameObject("Transition Canvas");
                canvasGO.transform.SetParent(transform, worldPositionStays: false);

                transitionCanvas = canvasGO.AddComponent<Canvas>();
                transitionCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // 32767 is the largest 16-bit signed value, so no other canvas can sort above it.
                transitionCanvas.sortingOrder = 32767; // au-dessus de tout le reste

                // Permet à l'image noire de capter les raycasts UI.
                canvasGO.AddComponent<GraphicRaycaster>();
            }

            if (fadeImage == null)
            {
                var imageGO = new GameObject("Fade Image");
                imageGO.transform.SetParent(transitionCanvas.transform, worldPositionStays: false);

                fadeImage = imageGO.AddComponent<Image>();
                fadeImage.color = Color.black;

                // Stretching the anchors with zero offsets makes the image fill the canvas at any
                // resolution.
                var rt = fadeImage.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }
        }

        private void SetOverlayActive(bool active)
        {
            // Turning off this GameObject would disable the manager itself and stop its
            // coroutines.
            if (transitionCanvas != null && transitionCanvas.gameObject != gameObject)
            {
                transitionCanvas.gameObject.SetActive(active);
            }
            else if (fadeImage != null)
            {
                // Cas rare : le Canvas est sur le même GameObject que ce composant —
                // on ne peut pas le désactiver, on active/désactive seulement l'Image.
                fadeImage.enabled = active;
            }
        }

        /// <summary>
        /// Active ou désactive la capture des clics par l'image noire.
        /// </summary>
        private void SetRaycastBlocking(bool block)
        {
            if (fadeImage != null)
            {
                fadeImage.raycastTarget = block;
            }
        }

        /// <summary>
        /// With no image, the alpha counts as 0, so a fade starts from transparent.
        /// </summary>
        private float GetAlpha() => fadeImage != null ? fadeImage.color.a : 0f;

        private void SetAlpha(float a)
        {
            if (fadeImage == null) return;
            var c = fadeImage.color;
            // Callers may pass values outside 0–1; the color alpha is always kept in range.
            c.a = Mathf.Clamp01(a);
            fadeImage.color = c;
        }
    }
}
