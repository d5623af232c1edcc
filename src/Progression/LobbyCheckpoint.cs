/*
 * Marks the lobby as the player's respawn point with a GameProgressionManager and can hand pending
 * fragments to the main painting. Activation goes through ActivateCheckpoint, which can be called
 * directly, from inspector events, or from OnTriggerEnter when the trigger fallback is on.
 * ActivateCheckpointAndDeliverFragments runs activation first and delivery second. The manager
 * reference is looked up in Awake and again at each entry point, so a scene-wide search runs only
 * while it is still missing. A private flag remembers the first activation so the objective
 * message can be limited to once.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Progression
{
    /// <summary>
    /// Optional lobby checkpoint. Activating it records a respawn point with the progression manager.
    /// It can also deliver pending fragments to the main painting.
    /// </summary>
    [DisallowMultipleComponent]
    public class LobbyCheckpoint : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Progression manager. Auto-found in the scene if left empty.")]
        public GameProgressionManager manager;

        [Tooltip("Where the player respawns after reaching the lobby. Defaults to this object's transform.")]
        public Transform spawnPoint;

        [Header("Objective hint (optional)")]
        [Tooltip("Shown via the manager's status text when the checkpoint is first activated.")]
        [TextArea(2, 4)]
        public string objectiveMessage = "The painting is incomplete. Find the four fragments.";
        [Tooltip("Only show the objective message the first time the checkpoint is unlocked.")]
        public bool showMessageOnce = true;

        [Header("Fallback activation")]
        [Tooltip("Also unlock the checkpoint when the player enters a trigger collider on this object.")]
        public bool activateOnTriggerEnter;
        public string playerTag = "Player";

        [Header("Delivery")]
        [Tooltip("When the main painting is interacted with, also install all pending fragments.")]
        public bool deliverPendingOnActivate = true;

        [Header("Events")]
        public UnityEvent onCheckpointActivated;
        [Tooltip("Raised (with the number newly delivered) when pending fragments are installed.")]
        public UnityEvent onFragmentsDelivered;

        /// <summary>
        /// Set at the end of the first successful ActivateCheckpoint; a call that returns early
        /// because no manager was found leaves it false.
        /// </summary>
        bool _activatedOnce;

        void Awake()
        {
            if (manager == null)
                manager = FindAnyObjectByType<GameProgressionManager>();
            if (spawnPoint == null)
                spawnPoint = transform;
        }

        /// <summary>Unlock the checkpoint for the lobby: record checkpoint flags and a respawn point.</summary>
        public void ActivateCheckpoint()
        {
            if (manager == null)
                manager = FindAnyObjectByType<GameProgressionManager>();
            if (manager == null)
            {
                Debug.LogWarning("[LobbyCheckpoint] No GameProgressionManager in scene.", this);
                return;
            }

            // Falls back to this transform when the spawn point reference has been cleared or
            // destroyed since Awake assigned it.
            manager.SetLobbyCheckpoint(spawnPoint != null ? spawnPoint : transform);

            // Read before the flag is set below, so the first call sees true and every later call
            // sees false.
            bool firstActivation = !_activatedOnce;
            if (firstActivation || !showMessageOnce)
            {
                if (!string.IsNullOrEmpty(objectiveMessage))
                    manager.ShowStatus(objectiveMessage);
            }
            _activatedOnce = true;

            onCheckpointActivated?.Invoke();
        }

        /// <summary>
        /// Unlock the checkpoint and deliver any pending fragments.
        /// </summary>
        public void ActivateCheckpointAndDeliverFragments()
        {
            ActivateCheckpoint();
            DeliverPendingFragments();
        }

        /// <summary>Install any unlocked-but-not-yet-installed fragments on the main painting.</summary>
        public void DeliverPendingFragments()
        {
            // This flag gates delivery even when the method is called directly, not only through
            // ActivateCheckpointAndDeliverFragments.
            if (!deliverPendingOnActivate)
                return;

            // Prefer the painting's debug auto-complete when enabled.
            if (MainPaintingProgress.Instance != null && MainPaintingProgress.Instance.debugAutoCompleteOnInteraction)
            {
                MainPaintingProgress.Instance.TriggerDebugAutoComplete();
                onFragmentsDelivered?.Invoke();
                return;
            }

            if (manager == null)
                manager = FindAnyObjectByType<GameProgressionManager>();
            if (manager == null)
                return;

            // The event fires only when the manager reports at least one fragment delivered; a
            // return of zero stays silent.
            int delivered = manager.DeliverPendingFragments();
            if (delivered > 0)
                onFragmentsDelivered?.Invoke();
        }

        void OnTriggerEnter(Collider other)
        {
            if (!activateOnTriggerEnter)
                return;
            // An empty tag disables the filter, so any collider entering the trigger activates the
            // checkpoint.
            if (!string.IsNullOrEmpty(playerTag) && !other.CompareTag(playerTag))
                return;
            ActivateCheckpoint();
        }
    }
}
