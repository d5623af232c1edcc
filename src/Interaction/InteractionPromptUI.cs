/*
 * Drives an on-screen text prompt that is shown or hidden on request, optionally with a background
 * graphic toggled alongside it. Awake builds a default overlay canvas and pill when no label is
 * assigned, then applies styling and starts hidden. Show re-applies the style profile every call
 * before updating the text, and a private visibility flag keeps repeat Show or Hide calls from
 * toggling GameObjects again. The static helpers (canvas building, font resolution, outline) are
 * internal so other UIs in the assembly can reuse them.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Interaction
{
    /// <summary>
    /// Passive, interaction-driven notice pill. Center-bottom so it can
    /// never sit over the left-side HUD. No timers or queues - shows for
    /// exactly the duration its trigger volume is overlapped.
    /// </summary>
    [DisallowMultipleComponent]
    public class InteractionPromptUI : MonoBehaviour
    {
        [Tooltip("TMP label to drive. Auto-built under this object if left empty.")]
        public TMP_Text label;
        public TMP_FontAsset defaultFont;
        [Tooltip("Optional style profile. If empty, legacy prompt styling is kept.")]
        public InteractionUIStyleProfile styleProfile;
        [Tooltip("Optional background image toggled with the label.")]
        public Graphic background;

        /// <summary>
        /// Tracks whether Show last activated the prompt, so repeated Show calls with new text skip
        /// SetActive.
        /// </summary>
        bool _visible;

        void Awake()
        {
            if (label == null)
                BuildDefaultUI();
            ApplyStyle();
            // Runs even when the label was assigned in the scene, so the prompt always starts
            // inactive until Show is called.
            Hide();
        }

        public void ApplyFont()
        {
            if (label == null) return;
            // Unlike ApplyStyle, this ignores styleProfile: defaultFont wins, then the manager
            // fallback.
            var f = defaultFont != null ? defaultFont : InteractionUIManager.ResolveDehutiAltBookFont();
            if (f != null)
                label.font = f;
        }

        public void ApplyStyle()
        {
            if (label == null) return;

            // The font is chosen even with no profile.
            TMP_FontAsset font = ResolveFont(styleProfile, defaultFont);

            if (font != null)
                label.font = font;

            if (styleProfile == null)
                return;

            // Everything below overrides the values set by BuildDefaultUI, such as font size 26
            // becoming the profile's default of 40.
            label.fontSize = styleProfile.fontSize;
            label.fontStyle = styleProfile.fontStyle;
            label.color = styleProfile.textColor;
            label.characterSpacing = styleProfile.characterSpacing;
            label.alignment = styleProfile.alignment;
            label.raycastTarget = styleProfile.blockRaycasts;
            ApplyOutline(label, styleProfile);

            if (background != null)
            {
                background.enabled = styleProfile.useBackground;
                background.color = styleProfile.backgroundColor;
                background.raycastTarget = styleProfile.blockRaycasts;
                var rt = background.transform as RectTransform;
                if (rt != null)
                {
                    // Only the y changes and x is kept; in the built-in layout the background is
                    // the pill holding the label, so both move, e.g. from 110 to the profile
                    // default of 200 units above the bottom edge.
                    rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, styleProfile.screenYOffset);
                }
            }
        }

        public void Show(string text)
        {
            if (label == null) return;
            // Style is re-applied on every Show, so profile edits take effect the next time the
            // prompt appears.
            ApplyStyle();
            // Assigns the text only when it differs, so calling Show every frame with the same
            // string does not make TextMeshPro rebuild it.
            if (label.text != text)
                label.text = text;
            if (_visible) return;
            _visible = true;
            SetActive(true);
        }

        public void Hide()
        {
            // Skips only when already hidden; a null label falls through so the background is
            // still deactivated.
            if (!_visible && label != null && !label.gameObject.activeSelf)
                return;
            _visible = false;
            SetActive(false);
        }

        void SetActive(bool on)
        {
            if (label != null) label.gameObject.SetActive(on);
            if (background != null) background.gameObject.SetActive(on);
        }

        // The screen overlay canvas that the built-in UIs hang from (PaintingInspectionUI's too).
        internal static void BuildOverlayCanvas(GameObject gameObject, int sortingOrder)
        {
            var canvas = gameObject.GetComponent<Canvas>();
            if (canvas == null) canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;

            var scaler = gameObject.GetComponent<CanvasScaler>();
            if (scaler == null) scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A value of 0.5 blends width and height scaling equally, e.g. at 3840x2160 both
            // ratios are 2 and the UI scales by 2.
            scaler.matchWidthOrHeight = 0.5f;

            gameObject.AddComponent<GraphicRaycaster>();
        }

        // Builds a center-bottom pill: centered, with padding, and
        // explicitly clear of the left-side HUD zone.
        void BuildDefaultUI()
        {
            BuildOverlayCanvas(gameObject, 500);

            // The layout group plus the size fitter make the pill wrap its label: with 26/26/12/12
            // padding, a label 200 units wide gives a pill 252 units wide.
            var pill = new GameObject("PromptPill", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
            pill.transform.SetParent(transform, false);
            var rt = (RectTransform)pill.transform;
            // Anchor and pivot both sit at bottom-center, so the offset of 110 places the pill's
            // bottom edge 110 reference units above the screen bottom, horizontally centered.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0, 110f);

            var bg = pill.GetComponent<Image>();
            bg.color = new Color(0.03f, 0.03f, 0.05f, 0.72f);
            // Neither the pill nor its label catches clicks by default; only a profile with
            // blockRaycasts on changes that.
            bg.raycastTarget = false;
            background = bg;

            var hlg = pill.GetComponent<HorizontalLayoutGroup>();
            hlg.padding = new RectOffset(26, 26, 12, 12);
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.childControlWidth = hlg.childControlHeight = true;
            hlg.childForceExpandWidth = hlg.childForceExpandHeight = false;

            var csf = pill.GetComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var lbl = new GameObject("PromptLabel", typeof(RectTransform), typeof(TextMeshProUGUI));
            lbl.transform.SetParent(pill.transform, false);
            var tmp = lbl.GetComponent<TextMeshProUGUI>();
            tmp.text = "Press E to inspect";
            tmp.fontSize = 26;
            tmp.characterSpacing = 1.5f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = new Color(0.95f, 0.95f, 0.97f, 1f);
            tmp.raycastTarget = false;
            label = tmp;
        }

        // Font priority is profile font, then defaultFont, then the manager fallback.
        internal static TMP_FontAsset ResolveFont(InteractionUIStyleProfile profile, TMP_FontAsset defaultFont)
        {
            if (profile != null && profile.font != null)
                return profile.font;
            if (defaultFont != null)
                return defaultFont;
            return InteractionUIManager.ResolveDehutiAltBookFont();
        }

        internal static void ApplyOutline(TMP_Text target, InteractionUIStyleProfile profile)
        {
            if (target == null || profile == null) return;
            // In TextMeshPro, fontMaterial gives this text object its own material instance, so
            // the outline settings affect only this label.
            var material = target.fontMaterial;
            if (material == null) return;

            if (profile.useOutline)
            {
                material.EnableKeyword(ShaderUtilities.Keyword_Outline);
                material.SetColor(ShaderUtilities.ID_OutlineColor, profile.outlineColor);
                material.SetFloat(ShaderUtilities.ID_OutlineWidth, profile.outlineWidth);
            }
            else
            {
                // Disabling sets the width to zero rather than removing the outline keyword.
                material.SetFloat(ShaderUtilities.ID_OutlineWidth, 0f);
            }
        }
    }
}
