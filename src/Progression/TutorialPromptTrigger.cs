using UnityEngine;
using UnityEngine.Events;

namespace Progression
{
    /// <summary>
    /// Simple reusable tutorial/area prompt trigger.
    ///
    /// Common uses for this horror response mechanic:
    /// - "Avoid the eyes" warning before a patrol zone.
    /// - "Do not get too close" near an enemy line.
    /// - A non-blocking TV/prop-style message near the Logic Gate (optional).
    ///
    /// It avoids depending on a specific HUD: route the message text to any TMP label you like, show a
    /// World Space GameObject, call your own popup code from UnityEvents, or use the GameProgressionManager
    /// helper if you already have its status text in the scene.
    /// </summary>
    [DisallowMultipleComponent]
    public class TutorialPromptTrigger : MonoBehaviour
    {
        [Header("Message")]
        [TextArea(2, 4)]
        public string message = "Avoid the eyes. Do not get too close.";

        [Header("Output (all optional)")]
        [Tooltip("Prompt object toggled on for the duration below (e.g. a world/screen label).")]
        public GameObject promptObject;
        [Tooltip("TMP label written directly with the message.")]
        public TMPro.TMP_Text promptLabel;
        public GameProgressionManager manager;

        [Tooltip("Only fire the first time the player enters.")]
        public bool onlyOnce = true;
        [Tooltip("Route the message through the progression manager's status text.")]
        public bool useManagerStatus = true;
        [Min(0f)] public float visibleDuration = 3f;

        public string playerTag = "Player";

        [Header("Events")]
        public UnityEvent onShown;

        private bool _shown;
        private float _hideAt = -1f;

        private void Awake()
        {
            if (useManagerStatus && manager == null) manager = FindAnyObjectByType<GameProgressionManager>();
            // Hidden at start so the prompt appears only when triggered.
            if (promptObject != null) promptObject.SetActive(false);
        }

        private void Update()
        {
            // Unscaled time keeps the hide timer running while the game is paused or slowed.
            if (_hideAt >= 0f && Time.unscaledTime >= _hideAt)
            {
                if (promptObject != null) promptObject.SetActive(false);
                // -1 means no hide is pending; a zero visibleDuration also leaves it here, so the
                // prompt stays visible.
                _hideAt = -1f;
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (onlyOnce && _shown) return;
            // An empty playerTag accepts any collider entering the trigger.
            if (!string.IsNullOrEmpty(playerTag) && !other.CompareTag(playerTag)) return;
            Show();
        }

        public void Show()
        {
            // Marked shown even when called directly, so a later OnTriggerEnter is ignored when
            // onlyOnce is set.
            _shown = true;
            if (promptLabel != null) promptLabel.text = message;
            if (promptObject != null) promptObject.SetActive(true);
            if (useManagerStatus)
            {
                if (manager == null) manager = FindAnyObjectByType<GameProgressionManager>();
                if (manager != null) manager.ShowStatus(message);
            }
            // Showing again restarts the timer from now.
            _hideAt = visibleDuration > 0f ? Time.unscaledTime + visibleDuration : -1f;
            onShown?.Invoke();
        }
    }
}
