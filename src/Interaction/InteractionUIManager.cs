using Progression;
using TMPro;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// Scene entry point for interaction UI: timed, non-blocking screen messages and the shared
    /// reading font. Messages are handed on to <see cref="FragmentMessageOverlay"/>, so they look
    /// and fade like every other in-game message.
    /// </summary>
    [DisallowMultipleComponent]
    public class InteractionUIManager : MonoBehaviour
    {
        /// <summary>
        /// Resources path of the project's reading font (TMP's "Fonts &amp; Materials" folder).
        /// </summary>
        const string DehutiAltBookFontPath = "Fonts & Materials/Dehuti Alt Book SDF";

        /// <summary>
        /// The live manager, or null. Cleared in OnDestroy, because callers test it with ??,
        /// which does not see a destroyed object as null.
        /// </summary>
        public static InteractionUIManager Instance { get; private set; }

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            // Only the current manager clears the reference, so a stray copy leaves it intact.
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// The project's Dehuti Alt Book TMP font, else TMP's default font asset, else null.
        /// Static because Awake paths call it with no manager in the scene.
        /// </summary>
        public static TMP_FontAsset ResolveDehutiAltBookFont()
        {
            var font = Resources.Load<TMP_FontAsset>(DehutiAltBookFontPath);
            return font != null ? font : TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Shows a timed message styled by the profile (may be null). Duration is the override,
        /// else the profile's, else 3.5 s; the offset is the override, else the profile's, else 200.
        /// </summary>
        public void ShowMessage(string message, InteractionUIStyleProfile profile, float? durationOverride, float? screenYOffsetOverride)
        {
            FragmentMessageOverlay.Show(message, profile, null, durationOverride, screenYOffsetOverride);
        }
    }
}
