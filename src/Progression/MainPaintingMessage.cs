/*
 * Turns the painting's progress into timed on-screen messages through FragmentMessageOverlay.
 * ShowDeliveredMessage reads the completed-fragment count from a GameProgressionManager, which it
 * finds in the scene if none is assigned. It then shows either the completion text or the
 * formatted per-fragment text. ShowRevealedMessage shows its text without consulting the manager.
 * Both end in ShowOverlay, which chooses the style-profile path or the legacy font path, and each
 * message shown raises its own UnityEvent.
 */
using Interaction;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Progression
{
    /// <summary>
    /// Inspector-friendly entry points for the painting's overlay messages.
    /// </summary>
    [DisallowMultipleComponent]
    public class MainPaintingMessage : MonoBehaviour
    {
        [Header("References")]
        public GameProgressionManager manager;
        public TMP_FontAsset messageFontOverride;
        [Tooltip("Optional style profile for both delivered and revealed messages. If empty, legacy fields are used.")]
        public InteractionUIStyleProfile messageProfile;

        [Header("Delivered message")]
        public bool showDeliveredMessage = true;
        /// <summary>
        /// Format placeholder {0} receives the completed count and {1} the fixed total of four.
        /// </summary>
        [TextArea(2, 4)] public string deliveredMessage = "Un fragment retrouve sa place. ({0}/{1})";
        public float deliveredMessageDuration = 3.5f;
        public float deliveredMessageScreenYOffset = 810f;

        [Header("Completed by delivery message")]
        [Tooltip("Shown instead of the normal delivered message when this delivery brings the painting to 4/4. This is NOT the final reveal message (that stays on ShowRevealedMessage).")]
        public bool showCompletedDeliveryMessage = true;
        [TextArea(2, 4)] public string completedDeliveryMessage = "Les fragments résonnent ensemble. La toile attend d'être révélée.";
        public float completedDeliveryMessageDuration = 4f;
        public float completedDeliveryMessageScreenYOffset = 810f;

        [Header("Revealed message")]
        public bool showRevealedMessage = true;
        [TextArea(2, 4)] public string revealedMessage = "La toile est enfin complète.";
        public float revealedMessageDuration = 4f;
        public float revealedMessageScreenYOffset = 810f;

        [Header("Events")]
        public UnityEvent onDeliveredMessageShown;
        public UnityEvent onCompletedDeliveryMessageShown;
        public UnityEvent onRevealedMessageShown;

        public void ShowDeliveredMessage()
        {
            if (manager == null)
                manager = FindAnyObjectByType<GameProgressionManager>();
            // This branch is taken at a count of four or more; if the completion text is disabled
            // or empty, execution falls through to the normal message, which would then read
            // (4/4).
            if (manager != null && manager.GetCompletedCount() >= 4
                && showCompletedDeliveryMessage && !string.IsNullOrEmpty(completedDeliveryMessage))
            {
                ShowOverlay(completedDeliveryMessage, completedDeliveryMessageDuration, completedDeliveryMessageScreenYOffset);
                onCompletedDeliveryMessageShown?.Invoke();
                return;
            }

            if (!showDeliveredMessage || string.IsNullOrEmpty(deliveredMessage))
                return;

            string message = deliveredMessage;
            // Without a manager the raw template is shown, placeholders included.
            if (manager != null)
            {
                // string.Format throws FormatException on a malformed template, such as an
                // unmatched brace or an index above 1; message still holds the raw template, so
                // the overlay shows that instead.
                try
                {
                    // With two fragments completed, the default template ends in (2/4).
                    message = string.Format(deliveredMessage, manager.GetCompletedCount(), 4);
                }
                catch (System.FormatException)
                {
                    Debug.LogWarning("[MainPaintingMessage] Invalid deliveredMessage format. Using raw text.", this);
                }
            }

            ShowOverlay(message, deliveredMessageDuration, deliveredMessageScreenYOffset);
            onDeliveredMessageShown?.Invoke();
        }

        public void ShowRevealedMessage()
        {
            if (!showRevealedMessage || string.IsNullOrEmpty(revealedMessage))
                return;

            ShowOverlay(revealedMessage, revealedMessageDuration, revealedMessageScreenYOffset);
            onRevealedMessageShown?.Invoke();
        }

        void ShowOverlay(string message, float duration, float screenYOffset)
        {
            // When a profile is set, the profile-based overload is used; otherwise the overload
            // taking only the font override is used, and the font override is passed in both
            // cases.
            if (messageProfile != null)
                FragmentMessageOverlay.Show(message, messageProfile, messageFontOverride, duration, screenYOffset);
            else
                FragmentMessageOverlay.Show(message, messageFontOverride, duration, screenYOffset);
        }
    }
}
