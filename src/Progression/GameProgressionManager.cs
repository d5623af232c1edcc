using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Progression
{
    /// <summary>
    /// Scene-wide progression state: the four fragments (0-3), each not collected, obtained
    /// (carried, pending delivery to the main painting) or delivered (installed on the painting),
    /// the lobby checkpoint, a status label and the respawn with a fade to black.
    /// </summary>
    [DisallowMultipleComponent]
    public class GameProgressionManager : MonoBehaviour
    {
        enum FragmentState { NotCollected, Obtained, Delivered }

        const int FragmentCount = 4;

        public static GameProgressionManager Instance { get; private set; }

        /// <summary>True for the whole respawn sequence (painting inspection is closed and refused meanwhile).</summary>
        public bool IsRespawning { get; private set; }

        [Header("Status (optional)")]
        [Tooltip("Label written by ShowStatus (checkpoint objective, tutorial prompts).")]
        [SerializeField] TMP_Text statusText;

        [Header("Respawn")]
        [Tooltip("Full-screen black CanvasGroup faded in and out around the respawn. Optional: without it the timings still run.")]
        [SerializeField] CanvasGroup fadeOverlay;
        [Tooltip("Respawn point until a LobbyCheckpoint records one.")]
        [SerializeField] Transform lobbyCheckpoint;

        [Header("Events")]
        // Created inline: MainPaintingProgress subscribes from its OnEnable, which may run before this Awake.
        public UnityEvent<int> onFragmentCompleted = new UnityEvent<int>();
        public UnityEvent<int> onProgressChanged = new UnityEvent<int>();
        public UnityEvent onAllFragmentsCompleted = new UnityEvent();

        // Inline as well, so queries made before Awake see "not collected".
        readonly FragmentState[] _fragments = new FragmentState[FragmentCount];

        void Awake()
        {
            Instance = this;
            if (fadeOverlay != null) fadeOverlay.alpha = 0f;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ------------------------------------------------------------ Fragments

        static bool Valid(int index) => index >= 0 && index < FragmentCount;

        /// <summary>Picked up: pending delivery. A delivered fragment is never downgraded.</summary>
        public void ObtainFragment(int index)
        {
            if (!Valid(index) || _fragments[index] != FragmentState.NotCollected) return;
            _fragments[index] = FragmentState.Obtained;
        }

        /// <summary>Installs an obtained fragment on the main painting. Nothing on a fragment not obtained or already delivered.</summary>
        public void DeliverFragment(int index)
        {
            if (!Valid(index) || _fragments[index] != FragmentState.Obtained) return;
            SetDelivered(index);
        }

        /// <summary>Straight to delivered (legacy quick-test pickup), whatever the fragment's state.</summary>
        public void CompleteFragment(int index)
        {
            if (!Valid(index) || _fragments[index] == FragmentState.Delivered) return;
            SetDelivered(index);
        }

        /// <summary>Delivers every obtained fragment; returns how many were installed.</summary>
        public int DeliverPendingFragments()
        {
            int delivered = 0;
            for (int i = 0; i < FragmentCount; i++)
            {
                if (_fragments[i] != FragmentState.Obtained) continue;
                SetDelivered(i);
                delivered++;
            }
            return delivered;
        }

        /// <summary>Death penalty: obtained fragments are lost (back to not collected) and their pickups come back.</summary>
        public void ClearPendingFragments()
        {
            for (int i = 0; i < FragmentCount; i++)
            {
                if (_fragments[i] == FragmentState.Obtained)
                    _fragments[i] = FragmentState.NotCollected;
            }
            FragmentObjective.RefreshAll(this);
        }

        public bool IsFragmentObtainedOrDelivered(int index) => Valid(index) && _fragments[index] != FragmentState.NotCollected;

        public bool IsFragmentCompleted(int index) => Valid(index) && _fragments[index] == FragmentState.Delivered;

        public int GetCompletedCount()
        {
            int count = 0;
            for (int i = 0; i < FragmentCount; i++)
            {
                if (_fragments[i] == FragmentState.Delivered) count++;
            }
            return count;
        }

        void SetDelivered(int index)
        {
            // The state changes before the events, so listeners already count this delivery.
            _fragments[index] = FragmentState.Delivered;
            int count = GetCompletedCount();
            onFragmentCompleted?.Invoke(index);
            onProgressChanged?.Invoke(count);
            // Only a delivery can bring the count to four, and delivered fragments never go back,
            // so this fires once.
            if (count == FragmentCount)
                onAllFragmentsCompleted?.Invoke();
        }

        // ------------------------------------------------------------ Checkpoint / status

        public void SetLobbyCheckpoint(Transform checkpoint)
        {
            lobbyCheckpoint = checkpoint;
        }

        public void ShowStatus(string text)
        {
            if (statusText != null) statusText.text = text;
        }

        // ------------------------------------------------------------ Respawn

        /// <summary>
        /// Waits eyeDelay, fades to black, moves the player to the checkpoint, holds the black,
        /// calls onRespawned once, then fades back. IsRespawning stays true throughout.
        /// </summary>
        public void RespawnPlayerWithFade(float eyeDelay, float fadeToBlack, float blackHold, float fadeOut, System.Action onRespawned)
        {
            StartCoroutine(RespawnRoutine(eyeDelay, fadeToBlack, blackHold, fadeOut, onRespawned));
        }

        IEnumerator RespawnRoutine(float eyeDelay, float fadeToBlack, float blackHold, float fadeOut, System.Action onRespawned)
        {
            IsRespawning = true;

            if (eyeDelay > 0f)
                yield return new WaitForSeconds(eyeDelay);

            yield return Fade(0f, 1f, fadeToBlack);

            MovePlayerToCheckpoint();

            if (blackHold > 0f)
                yield return new WaitForSeconds(blackHold);

            // Called while the screen is still black, so the trauma/eye reset is not seen.
            onRespawned?.Invoke();

            yield return Fade(1f, 0f, fadeOut);

            IsRespawning = false;
        }

        IEnumerator Fade(float from, float to, float duration)
        {
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                if (fadeOverlay != null) fadeOverlay.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(t / duration));
                yield return null;
            }
            if (fadeOverlay != null) fadeOverlay.alpha = to;
        }

        void MovePlayerToCheckpoint()
        {
            GameObject player = GameObject.FindWithTag("Player");
            if (player == null || lobbyCheckpoint == null)
            {
                Debug.LogWarning("[GameProgressionManager] Respawn without a player or a checkpoint: the player stays where it is.", this);
                return;
            }

            // The CharacterController would otherwise push the teleported transform back.
            CharacterController controller = player.GetComponent<CharacterController>();
            bool wasEnabled = controller != null && controller.enabled;
            if (controller != null) controller.enabled = false;
            player.transform.position = lobbyCheckpoint.position;
            if (controller != null) controller.enabled = wasEnabled;
        }
    }
}
