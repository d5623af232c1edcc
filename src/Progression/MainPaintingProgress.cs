/*
 * Mirrors the four-fragment progression of a GameProgressionManager onto the lobby painting
 * through per-fragment child objects, an optional progress label and a material swap once all four
 * are complete. On enable, the component finds the manager if needed, subscribes to its fragment,
 * progress and all-complete events, and then silently rebuilds the whole view with Refresh. Live
 * events then update single fragments and play the delivery sound and per-fragment UnityEvents.
 * Inspecting the painting either runs the debug shortcut that obtains and delivers all four
 * fragments or hands pending fragments to the manager, and both paths end with Refresh.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Progression
{
    /// <summary>
    /// Drives the visual state of the main lobby painting as fragments are returned to it.
    ///
    /// - Assign the main Canvas to targetRenderer, the material shown until completion to incompleteMaterial
    ///   and the completed material to completedMaterial.
    /// - Assign separate child objects / meshes in fragmentVisuals (index 0-3 corresponding to the four shards).
    /// - Each completed fragment activates its child mesh; once all four are completed the Canvas swaps materials.
    /// - Use onPaintingCompleted to react when every fragment is back.
    /// </summary>
    [DisallowMultipleComponent]
    public class MainPaintingProgress : MonoBehaviour
    {
        /// <summary>
        /// When true, both the inspect handler and DeliverPendingFragmentsToPainting take the
        /// auto-complete path instead of a real delivery.
        /// </summary>
        [Header("Debug / Test Rapide (Coché par Défaut)")]
        [Tooltip("Si coché (par défaut), la simple interaction avec la toile simule automatiquement la livraison des 4 fragments et déclenche la complétion/fin.")]
        public bool debugAutoCompleteOnInteraction = true;

        [Header("References")]
        [Tooltip("Progression manager. Auto-found in the scene if left empty.")]
        public GameProgressionManager manager;

        [Header("Material swap (optional)")]
        public Renderer targetRenderer;
        public Material incompleteMaterial;
        public Material completedMaterial;

        [Header("Fragment visuals (index 0-3, all optional)")]
        [Tooltip("Enabled when the matching fragment is completed. Leave empty to skip.")]
        public GameObject[] fragmentVisuals = new GameObject[4];
        [Tooltip("Hide fragment visuals until their fragment is completed (recommended).")]
        public bool hideUncompletedVisuals = true;

        [Header("Progress text (optional)")]
        public TMPro.TMP_Text progressText;
        [Tooltip("{0} = completed count, {1} = total. e.g. \"{0}/{1} fragments\".")]
        public string progressFormat = "{0}/{1}";

        [Header("Audio (Livraison)")]
        [Tooltip("Son joué lorsqu'un fragment / tableau est ramené et affiché sur le tableau principal")]
        public AudioClip fragmentDeliverySound;
        [Tooltip("AudioSource optionnel sur le tableau (laissé vide, utilise PlayClipAtPoint)")]
        public AudioSource deliveryAudioSource;

        [Header("Per-fragment events (optional)")]
        public UnityEvent[] onFragmentShown = new UnityEvent[4];

        [Header("Events")]
        public UnityEvent onPaintingCompleted;

        public static MainPaintingProgress Instance { get; private set; }
        private bool _subscribed;

        private void Awake()
        {
            // Set in both Awake and OnEnable, so the most recently enabled painting is the one
            // exposed.
            Instance = this;
        }

        private void Start()
        {
            Interaction.PaintingInspectable inspectable = GetComponent<Interaction.PaintingInspectable>();
            if (inspectable != null)
            {
                // Start runs once per component, so this listener is added a single time even if
                // the object is toggled on and off.
                inspectable.onInspectStart.AddListener(OnInspectMainPainting);
            }
        }

        private void OnEnable()
        {
            Instance = this;
            EnsureManager();
            // The _subscribed guard inside Subscribe keeps repeated OnEnable calls from adding the
            // manager listeners twice.
            Subscribe();
            // Refresh runs after subscribing so fragments completed while the component was
            // disabled are shown without replaying sounds or events.
            Refresh();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void EnsureManager()
        {
            if (manager == null) manager = FindAnyObjectByType<GameProgressionManager>();
        }

        private void Subscribe()
        {
            if (_subscribed || manager == null) return;
            manager.onFragmentCompleted.AddListener(HandleFragmentCompleted);
            manager.onProgressChanged.AddListener(HandleProgressChanged);
            manager.onAllFragmentsCompleted.AddListener(HandleAllCompleted);
            _subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!_subscribed || manager == null) return;
            manager.onFragmentCompleted.RemoveListener(HandleFragmentCompleted);
            manager.onProgressChanged.RemoveListener(HandleProgressChanged);
            manager.onAllFragmentsCompleted.RemoveListener(HandleAllCompleted);
            _subscribed = false;
        }

        private void OnInspectMainPainting()
        {
            if (debugAutoCompleteOnInteraction)
            {
                TriggerDebugAutoComplete();
                return;
            }

            DeliverPendingFragmentsToPainting();
        }

        public void TriggerDebugAutoComplete()
        {
            EnsureManager();
            if (manager != null)
            {
                // Obtains then delivers each of the four indices in order, and any events the
                // manager raises reach the handlers below; the Refresh that follows rebuilds the
                // view from IsFragmentCompleted either way, even with no listeners attached.
                for (int i = 0; i < 4; i++)
                {
                    manager.ObtainFragment(i);
                    manager.DeliverFragment(i);
                }
            }
            Refresh();
        }

        private void HandleFragmentCompleted(int index)
        {
            ApplyFragmentVisual(index, true);
        }

        private void HandleProgressChanged(int completedCount)
        {
            UpdateText(completedCount);
            // The material swaps to completedMaterial only once the reported count reaches 4; any
            // lower count shows incompleteMaterial.
            UpdateMaterial(completedCount >= 4);
        }

        private void HandleAllCompleted()
        {
            onPaintingCompleted?.Invoke();
        }

        /// <summary>
        /// Delivers any pending fragments harvested by the player directly onto the main painting.
        /// </summary>
        public void DeliverPendingFragmentsToPainting()
        {
            EnsureManager();
            // This flag is also checked here so that external callers of this public method get
            // the same debug shortcut as the inspect handler.
            if (debugAutoCompleteOnInteraction)
            {
                TriggerDebugAutoComplete();
                return;
            }

            if (manager != null)
            {
                manager.DeliverPendingFragments();
            }
            Refresh();
        }

        public void Refresh()
        {
            EnsureManager();
            // Rebuilds everything from the manager's per-index state rather than relying on
            // earlier events; with no manager, every fragment counts as incomplete, which gives
            // "0/4" and the incomplete material.
            int completedCount = 0;
            for (int i = 0; i < 4; i++)
            {
                bool completed = manager != null && manager.IsFragmentCompleted(i);
                if (completed) completedCount++;
                ApplyFragmentVisual(i, completed, true); // silent: no UnityEvent/sound while refreshing
            }
            UpdateText(completedCount);
            UpdateMaterial(completedCount >= 4);
        }

        private void ApplyFragmentVisual(int index, bool completed, bool silent = false)
        {
            // Indices outside 0-3 are ignored, matching the fixed total of four.
            if (index < 0 || index >= 4) return;

            if (fragmentVisuals != null && index < fragmentVisuals.Length && fragmentVisuals[index] != null)
            {
                // Example: with hideUncompletedVisuals off, show is true for every index, so
                // incomplete fragments are visible too.
                bool show = completed || !hideUncompletedVisuals;
                if (fragmentVisuals[index].activeSelf != show)
                    fragmentVisuals[index].SetActive(show);
            }

            // The sound and the per-fragment event fire only for a live completion; Refresh passes
            // silent, so rebuilding four completed fragments plays nothing.
            if (!silent && completed)
            {
                PlayDeliverySound();
                if (onFragmentShown != null && index < onFragmentShown.Length && onFragmentShown[index] != null)
                {
                    onFragmentShown[index].Invoke();
                }
            }
        }

        private void PlayDeliverySound()
        {
            if (fragmentDeliverySound == null) return;
            
            // An assigned source plays the clip with PlayOneShot, overlapping anything it is
            // already playing; otherwise Unity creates a temporary source at the painting's
            // position.
            if (deliveryAudioSource != null)
            {
                deliveryAudioSource.PlayOneShot(fragmentDeliverySound);
            }
            else
            {
                AudioSource.PlayClipAtPoint(fragmentDeliverySound, transform.position);
            }
        }

        private void UpdateText(int completedCount)
        {
            if (progressText == null) return;
            progressText.text = string.Format(progressFormat, completedCount, 4);
        }

        private void UpdateMaterial(bool completed)
        {
            if (targetRenderer == null) return;
            Material target = completed ? completedMaterial : incompleteMaterial;
            // Assigning sharedMaterial changes the renderer's material without creating a
            // per-renderer instance, and a missing target material leaves the current one in
            // place.
            if (target != null && targetRenderer.sharedMaterial != target)
                targetRenderer.sharedMaterial = target;
        }
    }
}
