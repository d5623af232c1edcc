using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Interaction
{
    /// <summary>
    /// Screen-space panel shown while a painting is inspected: title, body (optionally typed
    /// letter by letter) and a hint line. Builds its own canvas on this object, so the controller
    /// can add it to a bare GameObject. Runs on unscaled time, so it still types and fades while
    /// the game is paused.
    /// </summary>
    [DisallowMultipleComponent]
    public class PaintingInspectionUI : MonoBehaviour
    {
        public TMP_FontAsset defaultFont;
        [Tooltip("Optional style profile. If empty, the built panel look is kept.")]
        public InteractionUIStyleProfile styleProfile;
        [Tooltip("Type the body text letter by letter instead of showing it at once.")]
        public bool typewriter = true;
        [Tooltip("Characters per second of the typewriter.")]
        public float typewriterSpeed = 40f;

        const float HideFadeDuration = 0.25f;
        // TMP's own default for maxVisibleCharacters: every character shows.
        const int AllCharacters = 99999;

        GameObject _panel;
        CanvasGroup _group;
        Image _background;
        TMP_Text _title;
        TMP_Text _body;
        TMP_Text _hint;
        Coroutine _typeRoutine;
        Coroutine _fadeRoutine;

        /// <summary>
        /// Only builds the panel. The controller sets the fields, then calls ApplyStyle and
        /// HideImmediate itself; the panel is built inactive, so it starts hidden either way.
        /// </summary>
        void Awake()
        {
            if (_panel == null)
                BuildDefaultUI();
        }

        public void ApplyStyle()
        {
            if (_title == null) return;

            // Same font priority as the prompt; a null result keeps the labels' current font.
            TMP_FontAsset font = InteractionPromptUI.ResolveFont(styleProfile, defaultFont);

            if (font != null)
            {
                _title.font = font;
                _body.font = font;
                _hint.font = font;
            }

            // Without a profile, only the font changes.
            if (styleProfile == null)
                return;

            // The profile's size is the title's; body and hint keep the built proportions to it.
            _title.fontSize = styleProfile.fontSize;
            _body.fontSize = styleProfile.fontSize * 0.7f;
            _hint.fontSize = styleProfile.fontSize * 0.55f;
            _title.fontStyle = styleProfile.fontStyle;
            _title.characterSpacing = styleProfile.characterSpacing;
            _title.alignment = styleProfile.alignment;
            _title.color = styleProfile.textColor;
            _body.color = styleProfile.textColor;
            // The hint reads as secondary: the same colour at a lower alpha.
            Color hintColor = styleProfile.textColor;
            hintColor.a *= 0.75f;
            _hint.color = hintColor;
            // The outline is set the prompt's way, on each label's own material.
            InteractionPromptUI.ApplyOutline(_title, styleProfile);
            InteractionPromptUI.ApplyOutline(_body, styleProfile);

            _background.enabled = styleProfile.useBackground;
            _background.color = styleProfile.backgroundColor;
            _background.raycastTarget = styleProfile.blockRaycasts;
            _group.blocksRaycasts = styleProfile.blockRaycasts;
        }

        public void Show(string title, string body, string hint)
        {
            if (_panel == null) return;
            // A Show during the closing fade takes the panel back at full alpha.
            StopRoutine(ref _fadeRoutine);
            StopRoutine(ref _typeRoutine);
            // Styling is reapplied on every Show, as the prompt does.
            ApplyStyle();

            _title.text = title ?? string.Empty;
            _hint.text = hint ?? string.Empty;
            _body.text = body ?? string.Empty;

            _panel.SetActive(true);
            _group.alpha = 1f;

            if (typewriter && typewriterSpeed > 0f && !string.IsNullOrEmpty(body))
            {
                _body.maxVisibleCharacters = 0;
                _typeRoutine = StartCoroutine(TypeBody());
            }
            else
            {
                _body.maxVisibleCharacters = AllCharacters;
            }
        }

        public void SetHint(string hint)
        {
            if (_hint == null) return;
            _hint.text = hint ?? string.Empty;
        }

        public void Hide()
        {
            // Nothing to fade when already closed or already closing.
            if (_panel == null || !_panel.activeSelf || _fadeRoutine != null) return;
            StopRoutine(ref _typeRoutine);
            _fadeRoutine = StartCoroutine(FadeOut());
        }

        public void HideImmediate()
        {
            StopRoutine(ref _typeRoutine);
            StopRoutine(ref _fadeRoutine);
            if (_panel == null) return;
            _group.alpha = 0f;
            _body.maxVisibleCharacters = AllCharacters;
            _panel.SetActive(false);
        }

        IEnumerator TypeBody()
        {
            // Counts visible characters only, so rich-text tags are not typed out.
            _body.ForceMeshUpdate(true);
            int total = _body.textInfo.characterCount;
            float typed = 0f;
            while (_body.maxVisibleCharacters < total)
            {
                typed += Time.unscaledDeltaTime * typewriterSpeed;
                _body.maxVisibleCharacters = Mathf.Min(total, Mathf.FloorToInt(typed));
                yield return null;
            }
            _body.maxVisibleCharacters = AllCharacters;
            _typeRoutine = null;
        }

        IEnumerator FadeOut()
        {
            float start = _group.alpha;
            float elapsed = 0f;
            while (elapsed < HideFadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                _group.alpha = Mathf.Lerp(start, 0f, elapsed / HideFadeDuration);
                yield return null;
            }
            _group.alpha = 0f;
            _panel.SetActive(false);
            _fadeRoutine = null;
        }

        void StopRoutine(ref Coroutine routine)
        {
            if (routine == null) return;
            StopCoroutine(routine);
            routine = null;
        }

        // Builds a bottom panel across the middle of the screen: title on top, body, then the
        // hint line. The panel is a child, so this object stays active and its coroutines run.
        void BuildDefaultUI()
        {
            // Just above the interaction prompt (500).
            InteractionPromptUI.BuildOverlayCanvas(gameObject, 510);

            _panel = new GameObject("InspectionPanel", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            _panel.SetActive(false);
            _panel.transform.SetParent(transform, false);
            var rt = (RectTransform)_panel.transform;
            // The lower third, 60% of the width, centred.
            rt.anchorMin = new Vector2(0.2f, 0.05f);
            rt.anchorMax = new Vector2(0.8f, 0.33f);
            rt.sizeDelta = Vector2.zero;

            _background = _panel.GetComponent<Image>();
            _background.color = new Color(0.03f, 0.03f, 0.05f, 0.8f);
            _background.raycastTarget = false;

            _group = _panel.GetComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;

            _title = BuildLabel("Title", new Vector2(0.05f, 0.7f), new Vector2(0.95f, 0.95f), 34f);
            _title.fontStyle = FontStyles.Bold;
            _body = BuildLabel("Body", new Vector2(0.05f, 0.25f), new Vector2(0.95f, 0.7f), 24f);
            _hint = BuildLabel("Hint", new Vector2(0.05f, 0.04f), new Vector2(0.95f, 0.22f), 18f);
            _hint.color = new Color(0.95f, 0.95f, 0.97f, 0.7f);
        }

        TMP_Text BuildLabel(string name, Vector2 anchorMin, Vector2 anchorMax, float size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(_panel.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.sizeDelta = Vector2.zero;
            var tmp = go.GetComponent<TextMeshProUGUI>();
            tmp.text = string.Empty;
            tmp.fontSize = size;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = new Color(0.95f, 0.95f, 0.97f, 1f);
            tmp.raycastTarget = false;
            return tmp;
        }
    }
}
