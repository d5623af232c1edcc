using System.Collections.Generic;
using Interaction;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Progression
{
    /// <summary>
    /// A world fragment pickup. The player collects the fragment (touch
    /// it, or press the interact key while in range). By default this only obtains
    /// the fragment in GameProgressionManager (pending delivery to the main painting)
    /// and shows a short hint message; in legacy mode the fragment is completed
    /// immediately.
    /// </summary>
    [DisallowMultipleComponent]
    public class FragmentObjective : MonoBehaviour
    {
        /// <summary>Scene-wide registry so a manager re-sync (e.g. after the annex painting is interacted with) can refresh fragment visuals. Populated in Awake.</summary>
        public static readonly List<FragmentObjective> All = new List<FragmentObjective>();
        [Header("Identity")]
        [Range(0, 3)]
        public int fragmentIndex;

        [Header("References")]
        [Tooltip("Progression manager. Auto-found in the scene if left empty.")]
        public GameProgressionManager manager;

        [Header("Delivery model")]
        [Tooltip("ON (recommended): picking this up only OBTAINS it (pending). It is installed into the main lobby painting later, when the player interacts with that painting.\nOFF: legacy quick-test behavior — the fragment is delivered/completed immediately.")]
        public bool requireDeliveryToMainPainting = true;

        [Header("Collection")]
        public bool collectOnTrigger = true;

        public bool collectOnInteract;

        [Tooltip("Interact key used when Collect On Interact is on (new Input System).")]
        public Key interactKey = Key.E;

        public string playerTag = "Player";

        [Tooltip("Optional prompt object shown while the player is in range (Collect On Interact).")]
        public GameObject interactPrompt;

        [Header("Visuals (optional)")]
        [Tooltip("Object shown while uncollected and hidden once collected. Defaults to this GameObject.")]
        public GameObject visualObject;

        public bool disableAfterCollected = true;

        [Header("Obtained message (Dehuti Alt Book TMP hint)")]
        [Tooltip("Show a short painterly hint when the fragment is obtained (pending delivery).")]
        public bool showObtainedMessage = true;

        [TextArea(2, 4)]
        [Tooltip("Editable per-fragment. A mysterious hint that its energy belongs elsewhere.")]
        public string obtainedMessage = "The fragment stirs... its color belongs elsewhere.";

        [Min(0f)]
        public float obtainedMessageDuration = 3.5f;

        [Tooltip("Height above the screen bottom (1080p px). Lower value = message lower on screen.")]
        public float obtainedMessageScreenYOffset = 200f;

        [Tooltip("Optional font. If empty, the project's Dehuti Alt Book TMP font is used, then TMP default.")]
        public TMP_FontAsset obtainedMessageFontOverride;

        [Tooltip("Optional style profile. If empty, the legacy font/duration/y-offset fields are used.")]
        public InteractionUIStyleProfile obtainedMessageProfile;

        [Header("Audio (optional)")]
        public AudioClip collectSound;
        public AudioSource audioSource;

        [Header("Events")]
        [Tooltip("Raised when the fragment is picked up (obtained or, in legacy mode, completed).")]
        public UnityEvent onCollected;

        [Tooltip("Raised if this fragment starts already-collected (obtained or delivered — carried over).")]
        public UnityEvent onAlreadyCollected;

        [Tooltip("Raised right after the obtained hint message is shown.")]
        public UnityEvent onObtainedMessageShown;

        [Tooltip("Raised when a previously-collected fragment is RE-ARMED (e.g. lost on death). Wire this to the annex PaintingInspectable.ResetColorReveal() so it can be revealed again.")]
        public UnityEvent onReArmed;

        private bool _collected;
        private bool _playerInRange;

        private void Awake()
        {
            if (manager == null)
            {
                manager = FindAnyObjectByType<GameProgressionManager>();
            }

            if (visualObject == null)
            {
                visualObject = gameObject;
            }

            // Guards against a duplicate entry if Awake runs again for the same instance;
            // OnDestroy removes it so the static list does not hold destroyed objects across
            // scenes.
            if (!All.Contains(this))
            {
                All.Add(this);
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Start()
        {
            // Runs in Start, after every Awake, so the manager has been located; true raises
            // onAlreadyCollected once for carried-over progress.
            SyncFromManager(true);
        }

        /// <summary>
        /// Re-check the manager for this fragment's current persistent state (Undelivered /
        /// Obtained / Delivered) and update visuals. When an obtained/delivered fragment is
        /// sent back to Undelivered (e.g. on death), this fragment is shown again and re-armed
        /// so it can be collected/delivered once more.
        /// </summary>
        /// <param name="fireAlreadyCollected">When true and the fragment is obtained/delivered, also raises onAlreadyCollected (drives the annex baked-color reveal).</param>
        public void SyncFromManager(bool fireAlreadyCollected = false)
        {
            if (manager == null)
            {
                manager = FindAnyObjectByType<GameProgressionManager>();
            }

            // Captured before _collected changes so the else branch can tell a re-arm (collected,
            // now undelivered) from a first sync.
            bool wasCollected = _collected;

            // Obtained and delivered are both treated as collected here, so a pending fragment
            // stays hidden even before it is installed.
            if (manager != null && manager.IsFragmentObtainedOrDelivered(fragmentIndex))
            {
                // Marking collected here means later pickup and input are ignored; clearing range
                // stops Update from acting on a stale in-range flag.
                _collected = true;
                _playerInRange = false;

                if (interactPrompt != null)
                {
                    interactPrompt.SetActive(false);
                }

                ApplyCollectedVisual();

                if (fireAlreadyCollected)
                {
                    onAlreadyCollected?.Invoke();
                }
            }
            else
            {
                // Undelivered (or manager missing) -> active/revealable/collectible.
                _collected = false;
                _playerInRange = false;

                // Reactivates only when needed, so an already active visual is not toggled.
                if (visualObject != null && !visualObject.activeSelf)
                {
                    visualObject.SetActive(true);
                }

                if (interactPrompt != null)
                {
                    interactPrompt.SetActive(false);
                }

                // Fires only on the transition from collected to undelivered, so a plain sync of a
                // never-collected fragment raises nothing.
                if (wasCollected)
                {
                    // Was collected before, but the manager now reports undelivered
                    // (the fragment was lost on death). Re-arm: the annex color
                    // reveal is allowed to run again.
                    onReArmed?.Invoke();
                }
            }
        }

        /// <summary>Refresh visuals/state on every registered fragment (visibility on re-activate, reveal after the main painting is installed).</summary>
        public static void RefreshAll(GameProgressionManager manager)
        {
            for (int i = 0; i < All.Count; i++)
            {
                FragmentObjective fragment = All[i];
                // Destroyed objects compare equal to null in Unity, so stale entries are skipped
                // rather than removed here.
                if (fragment == null)
                {
                    continue;
                }

                // Fills in only a missing reference; a manager already assigned on the fragment is
                // kept.
                if (manager != null && fragment.manager == null)
                {
                    fragment.manager = manager;
                }

                // Called without fireAlreadyCollected, so a refresh never re-raises
                // onAlreadyCollected; only Start does that.
                fragment.SyncFromManager();
            }
        }

        private void Update()
        {
            // With collectOnTrigger on, Collect already ran on entry, so this path only matters
            // for interact-only pickup.
            if (_collected || !collectOnInteract || !_playerInRange)
            {
                return;
            }

            var kb = Keyboard.current;
            // Key.None disables the key check; a missing keyboard leaves the key path inert.
            if (kb != null && interactKey != Key.None && kb[interactKey].wasPressedThisFrame)
            {
                Collect();
            }
        }

        /// <summary>Picks this fragment up. Obtains it (pending delivery) or completes it immediately in legacy mode.</summary>
        public void Collect()
        {
            if (_collected)
            {
                return;
            }

            // Set before any manager call or event so re-entrant calls from onCollected listeners
            // or a second trigger in the same frame return early.
            _collected = true;

            if (manager == null)
            {
                manager = FindAnyObjectByType<GameProgressionManager>();
            }

            if (manager != null)
            {
                if (requireDeliveryToMainPainting)
                {
                    // Obtain only; the main painting opening is decoupled and installs it later.
                    manager.ObtainFragment(fragmentIndex);
                    // The hint is shown only in delivery mode and only when a manager exists,
                    // never in legacy completion.
                    ShowObtainedMessage();
                }
                else
                {
                    // Legacy / quick-test: deliver and unlock this dimension immediately.
                    manager.CompleteFragment(fragmentIndex);
                }
            }
            else
            {
                // Without a manager the fragment is still marked collected locally and hidden, but
                // no progress is recorded.
                Debug.LogWarning("[FragmentObjective] No GameProgressionManager in scene.", this);
            }

            if (collectSound != null)
            {
                if (audioSource != null)
                {
                    audioSource.PlayOneShot(collectSound);
                }
                else
                {
                    // PlayClipAtPoint creates its own temporary source, so the sound survives this
                    // object being disabled.
                    AudioSource.PlayClipAtPoint(collectSound, transform.position);
                }
            }

            if (interactPrompt != null)
            {
                interactPrompt.SetActive(false);
            }

            onCollected?.Invoke();

            // Runs last so onCollected listeners still see the visual active; if the visual is
            // this GameObject, deactivating it also stops Update and trigger callbacks.
            ApplyCollectedVisual();
        }

        private void ShowObtainedMessage()
        {
            // An empty message skips both the overlay and onObtainedMessageShown.
            if (!showObtainedMessage || string.IsNullOrEmpty(obtainedMessage))
            {
                return;
            }

            // The profile overload takes precedence with the profile's duration and offset; the
            // font override still wins over its font. The duration and offset fields are used only
            // when no profile is set.
            if (obtainedMessageProfile != null)
            {
                FragmentMessageOverlay.Show(
                    obtainedMessage,
                    obtainedMessageProfile,
                    obtainedMessageFontOverride);
            }
            else
            {
                FragmentMessageOverlay.Show(
                    obtainedMessage,
                    obtainedMessageFontOverride,
                    obtainedMessageDuration,
                    obtainedMessageScreenYOffset);
            }

            onObtainedMessageShown?.Invoke();
        }

        private void ApplyCollectedVisual()
        {
            // With disableAfterCollected off, the object stays visible after pickup but _collected
            // still blocks a second collect.
            if (disableAfterCollected && visualObject != null)
            {
                visualObject.SetActive(false);
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (_collected)
            {
                return;
            }

            // An empty playerTag accepts any collider entering or leaving the trigger.
            if (!string.IsNullOrEmpty(playerTag) && !other.CompareTag(playerTag))
            {
                return;
            }

            // When both modes are on, touch wins and the interact prompt is never shown.
            if (collectOnTrigger)
            {
                Collect();
            }
            else if (collectOnInteract)
            {
                _playerInRange = true;

                if (interactPrompt != null)
                {
                    interactPrompt.SetActive(true);
                }
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (!string.IsNullOrEmpty(playerTag) && !other.CompareTag(playerTag))
            {
                return;
            }

            // Not guarded by _collected, so leaving after pickup just hides the prompt again.
            _playerInRange = false;

            if (interactPrompt != null)
            {
                interactPrompt.SetActive(false);
            }
        }
    }
}
