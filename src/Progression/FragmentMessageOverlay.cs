/*
 * Shows a short on-screen text message through one hidden overlay object that is created on first
 * use. The static Show overloads reject empty messages, create the instance if needed, pick a font
 * and hand off to Display. The font comes from the explicit override first, then the profile font,
 * then the shared interaction lookup. Display places the group, applies either profile styling or
 * fixed defaults plus outline settings, sets the text and restarts a single fade coroutine, so a
 * new message replaces one still on screen. The coroutine fades in, holds, then fades out.
 */
using System.Collections;
using Interaction;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Progression
{
    /// <summary>
    /// Builds a stand-alone diegetic message label (used for things like
    /// "FRAGMENT SIGNAL RESTORED") without requiring hand-set-up prefab assets.
    /// The label auto-hides after the requested duration.
    /// </summary>
    [DisallowMultipleComponent]
    public class FragmentMessageOverlay : MonoBehaviour
    {
        /// <summary>
        /// Shared by every Show call. It stays null until the first non-empty message and is
        /// cleared again in OnDestroy.
        /// </summary>
        static FragmentMessageOverlay _instance;

        TMP_Text _label;
        Image _background;
        CanvasGroup _group;
        RectTransform _groupRect;
        /// <summary>
        /// The fade that is running now, or null when idle; only one runs at a time.
        /// </summary>
        Coroutine _routine;

        public static void Show(string message, TMP_FontAsset fontOverride = null, float duration = 3.5f, float screenYOffset = 200f)
        {
            // A null or empty message returns before any object is created.
            if (string.IsNullOrEmpty(message))
                return;

            EnsureInstance();
            _instance.Display(message, fontOverride != null ? fontOverride : ResolveDehutiAltBookFont(), duration, screenYOffset);
        }

        public static void Show(string message, InteractionUIStyleProfile profile, TMP_FontAsset fontOverride = null, float? durationOverride = null, float? screenYOffsetOverride = null)
        {
            if (string.IsNullOrEmpty(message))
                return;

            EnsureInstance();
            if (profile == null)
            {
                // With no profile, the defaults match the first overload (3.5 seconds, 200 units),
                // but any override values passed in still win.
                Show(message, fontOverride, durationOverride ?? 3.5f, screenYOffsetOverride ?? 200f);
                return;
            }

            TMP_FontAsset resolved = fontOverride != null ? fontOverride : (profile.font != null ? profile.font : ResolveDehutiAltBookFont());
            // The profile's duration and offset are used only where the matching override is null.
            _instance.Display(message, resolved, durationOverride ?? profile.duration, screenYOffsetOverride ?? profile.screenYOffset, profile);
        }

        static void EnsureInstance()
        {
            if (_instance != null)
                return;

            var go = new GameObject("FragmentMessageOverlay (auto)");
            // If this object is ever destroyed, OnDestroy clears _instance and the next Show
            // builds a fresh one.
            go.hideFlags = HideFlags.HideInHierarchy;
            _instance = go.AddComponent<FragmentMessageOverlay>();
            // Build must run before Display, which reads _label, _group and _groupRect.
            _instance.Build();
        }

        /// <summary>
        /// Resolves the Dehuti AltBook font through the shared interaction UI
        /// lookup so the fragment / message text matches the rest of the
        /// in-game reading surfaces.
        /// </summary>
        public static TMP_FontAsset ResolveDehutiAltBookFont()
        {
            return InteractionUIManager.ResolveDehutiAltBookFont();
        }

        void Build()
        {
            // Screen-space overlay so it always renders on top of world geometry.
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 550 draws this canvas above overlay canvases that have a lower
            // sorting order.
            canvas.sortingOrder = 550;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 0.5 weighs width and height equally when scaling from the 1920x1080
            // reference.
            scaler.matchWidthOrHeight = 0.5f;

            // Group holds the background + label so they fade together.
            var groupGo = new GameObject("MessageGroup", typeof(RectTransform), typeof(CanvasGroup));
            groupGo.transform.SetParent(transform, false);
            _groupRect = groupGo.transform as RectTransform;
            // Anchor and pivot sit at bottom centre, so anchoredPosition.y is the gap from the
            // screen bottom to the group's bottom edge. Display overwrites this 200 with
            // screenYOffset.
            _groupRect.anchorMin = _groupRect.anchorMax = new Vector2(0.5f, 0f);
            _groupRect.pivot = new Vector2(0.5f, 0f);
            _groupRect.anchoredPosition = new Vector2(0f, 200f);
            _groupRect.sizeDelta = new Vector2(1200f, 120f);

            _group = groupGo.GetComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;
            // The group starts fully transparent; only FadeRoutine makes it visible.
            _group.alpha = 0f;

            // Background panel (semi-transparent so it reads as diegetic UI, not a hard tutorial band).
            var bgGo = new GameObject("MessageBackdrop", typeof(RectTransform), typeof(Image));
            bgGo.transform.SetParent(groupGo.transform, false);
            var bgRect = bgGo.transform as RectTransform;
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            // The backdrop extends past the group by 40 units on each side and 18 above and below,
            // so a 1200x120 group gets a 1280x156 backdrop.
            bgRect.offsetMin = new Vector2(-40f, -18f);
            bgRect.offsetMax = new Vector2(40f, 18f);
            _background = bgGo.GetComponent<Image>();
            _background.color = new Color(0.02f, 0.02f, 0.04f, 0.75f);
            _background.raycastTarget = false;

            // Label fills the group
            var labelGo = new GameObject("MessageLabel", typeof(RectTransform), typeof(TextMeshProUGUI));
            labelGo.transform.SetParent(groupGo.transform, false);
            var labelRect = labelGo.transform as RectTransform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;

            _label = labelGo.GetComponent<TextMeshProUGUI>();
            _label.textWrappingMode = TextWrappingModes.Normal;
            _label.raycastTarget = false;

            // Reasonable placeholder visuals; any game-wide theme can be applied
            // by setting _label.font / colors at runtime.
            ApplyDefaultVisuals();
        }

        void ApplyOutline(InteractionUIStyleProfile profile)
        {
            if (_label == null)
                return;

            // TMP's fontMaterial gives this label its own material instance, so the outline
            // changes below affect only this label.
            var mat = _label.fontMaterial;
            if (mat == null)
                return;

            // Without a profile, the outline is always black at width 0.22. A profile with
            // useOutline off zeroes the width but leaves the outline keyword as it was.
            if (profile == null || profile.useOutline)
            {
                mat.EnableKeyword(ShaderUtilities.Keyword_Outline);
                mat.SetColor(ShaderUtilities.ID_OutlineColor, profile != null ? profile.outlineColor : Color.black);
                mat.SetFloat(ShaderUtilities.ID_OutlineWidth, profile != null ? profile.outlineWidth : 0.22f);
            }
            else
            {
                mat.SetFloat(ShaderUtilities.ID_OutlineWidth, 0f);
            }
        }

        void Display(string message, TMP_FontAsset font, float duration, float screenYOffset)
        {
            Display(message, font, duration, screenYOffset, null);
        }

        void Display(string message, TMP_FontAsset font, float duration, float screenYOffset, InteractionUIStyleProfile profile)
        {
            // Rebuilds the UI if the label is missing on this instance.
            if (_label == null)
                Build();

            if (_groupRect != null)
                _groupRect.anchoredPosition = new Vector2(0f, screenYOffset);

            if (font != null)
                _label.font = font;

            // The defaults are reapplied on every call, so styling from an earlier profile does
            // not carry over into a message shown without one.
            if (profile != null)
                ApplyProfile(profile);
            else
                ApplyDefaultVisuals();

            ApplyOutline(profile);

            _label.text = message;

            // Replacing a running fade restarts fade-in from t = 0. A message that was fully
            // visible drops to about deltaTime/0.5 alpha on the first frame and fades in again.
            if (_routine != null)
                StopCoroutine(_routine);
            // The hold is never shorter than half a second; for example, a duration of 0.1 becomes
            // 0.5.
            _routine = StartCoroutine(FadeRoutine(Mathf.Max(0.5f, duration), profile));
        }

        void ApplyDefaultVisuals()
        {
            if (_label != null)
            {
                _label.alignment = TextAlignmentOptions.Center;
                _label.fontStyle = FontStyles.Bold | FontStyles.Italic;
                _label.fontSize = 40f;
                _label.characterSpacing = 2f;
                _label.color = new Color(1f, 0.95f, 0.85f, 1f);
                _label.raycastTarget = false;
            }

            if (_background != null)
            {
                _background.enabled = true;
                _background.color = new Color(0.02f, 0.02f, 0.04f, 0.75f);
                _background.raycastTarget = false;
                var bgRect = _background.transform as RectTransform;
                bgRect.offsetMin = new Vector2(-40f, -18f);
                bgRect.offsetMax = new Vector2(40f, 18f);
            }

            if (_group != null)
            {
                _group.interactable = false;
                _group.blocksRaycasts = false;
            }
        }

        void ApplyProfile(InteractionUIStyleProfile profile)
        {
            if (profile == null)
                return;

            if (_label != null)
            {
                _label.alignment = profile.alignment;
                _label.fontStyle = profile.fontStyle;
                _label.fontSize = profile.fontSize;
                _label.characterSpacing = profile.characterSpacing;
                _label.color = profile.textColor;
                // The profile's blockRaycasts setting drives the label, the backdrop and the group
                // together.
                _label.raycastTarget = profile.blockRaycasts;
            }

            if (_background != null)
            {
                _background.enabled = profile.useBackground;
                _background.color = profile.backgroundColor;
                _background.raycastTarget = profile.blockRaycasts;
                var bgRect = _background.transform as RectTransform;
                Vector2 pad = profile.backgroundPadding;
                // Padding (30, 10) makes the backdrop 60 units wider and 20 taller than the group.
                bgRect.offsetMin = new Vector2(-pad.x, -pad.y);
                bgRect.offsetMax = new Vector2(pad.x, pad.y);
            }

            if (_group != null)
            {
                _group.interactable = false;
                // The group is never interactable, even when it blocks raycasts.
                _group.blocksRaycasts = profile.blockRaycasts;
            }
        }

        System.Collections.IEnumerator FadeRoutine(float hold, InteractionUIStyleProfile profile)
        {
            float fadeIn = profile != null ? profile.fadeInDuration : 0.5f;
            float fadeOut = profile != null ? profile.fadeOutDuration : 0.5f;
            // Messages shown without a profile use unscaled time, so they still fade and expire
            // while Time.timeScale is 0.
            bool unscaled = profile == null || profile.useUnscaledTime;

            // Fade in
            float t = 0f;
            while (t < fadeIn)
            {
                t += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                // Mathf.Max guards the division. With fadeIn at 0 the loop never runs, and the
                // next line sets alpha straight to 1.
                _group.alpha = Mathf.Clamp01(t / Mathf.Max(0.0001f, fadeIn));
                yield return null;
            }
            // Snaps to fully visible, because the last frame's alpha may not have reached exactly
            // 1.
            _group.alpha = 1f;

            // Hold for the requested duration.
            float held = 0f;
            // Time is counted per frame, so the hold can overrun by up to one frame's delta.
            while (held < hold)
            {
                held += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                yield return null;
            }

            // Fade out
            t = 0f;
            while (t < fadeOut)
            {
                t += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                _group.alpha = 1f - Mathf.Clamp01(t / Mathf.Max(0.0001f, fadeOut));
                yield return null;
            }

            _group.alpha = 0f;
            // Cleared so that the next Display does not try to stop a coroutine that has already
            // finished.
            _routine = null;
        }

        void OnDestroy()
        {
            // Only the current instance clears the static reference, so a stray duplicate being
            // destroyed leaves the live one in place.
            if (_instance == this)
                _instance = null;
        }
    }
}
