/*
 * Holds styling and timing settings as a project asset created from the UI asset menu, so several
 * interaction UIs can share one look. InteractionPromptUI copies its font, text, outline and
 * background fields onto its label and background, and places the background vertically with
 * screenYOffset.
 */
using TMPro;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// Shared visual + timing profile for blocking and non-blocking UI interactions.
    /// </summary>
    [CreateAssetMenu(menuName = "UI/Interaction UI Style Profile", fileName = "InteractionUIStyleProfile")]
    public class InteractionUIStyleProfile : ScriptableObject
    {
        [Header("Font / Text")]
        public TMP_FontAsset font;
        [Header("Behaviour")]
        public bool blockRaycasts = false;
        /// <summary>
        /// The inspector keeps this at 1 or above.
        /// </summary>
        [Min(1f)] public float fontSize = 40f;
        /// <summary>
        /// Flags combine, so the default renders text both bold and italic.
        /// </summary>
        public FontStyles fontStyle = FontStyles.Bold | FontStyles.Italic;
        public Color textColor = new Color(1f, 0.95f, 0.85f, 1f);
        public float characterSpacing = 2f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.Center;

        [Header("Outline")]
        public bool useOutline = true;
        public Color outlineColor = Color.black;
        /// <summary>
        /// Passed as the TextMeshPro shader's outline width; zero has the same effect as turning
        /// the outline off.
        /// </summary>
        [Range(0f, 1f)] public float outlineWidth = 0.22f;

        [Header("Background")]
        public bool useBackground = true;
        public Color backgroundColor = new Color(0.02f, 0.02f, 0.04f, 0.75f);
        public Vector2 backgroundPadding = new Vector2(40f, 18f);

        [Header("Position / Timing")]
        public float screenYOffset = 200f;
        [Min(0f)] public float duration = 3.5f;
        [Min(0f)] public float fadeInDuration = 0.5f;
        [Min(0f)] public float fadeOutDuration = 0.5f;
        public bool useUnscaledTime = true;
    }
}
