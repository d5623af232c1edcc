using System.Collections;
using UnityEngine;

namespace VallaRel.UI
{
    /// <summary>
    /// Fait apparaître / disparaître un panneau en fondu via son CanvasGroup (utilisé par le menu
    /// Paramètres). Le GameObject est activé avant le fondu d'apparition et désactivé après le
    /// fondu de disparition.
    /// </summary>
    [DisallowMultipleComponent]
    public class CanvasGroupFader : MonoBehaviour
    {
        [Header("Fondu")]
        [Tooltip("Durée du fondu, en secondes (temps non affecté par Time.timeScale).")]
        [SerializeField, Min(0f)] private float fadeDuration = 0.25f;

        private CanvasGroup _group;
        private Coroutine _routine;

        /// <summary>Dernier état demandé : vrai dès l'appel à Show(), faux dès l'appel à Hide().</summary>
        public bool IsVisible { get; private set; }

        public void Show()
        {
            IsVisible = true;
            gameObject.SetActive(true);
            FadeTo(1f);
        }

        public void Hide()
        {
            IsVisible = false;
            var group = GetGroup();
            group.interactable = false;
            group.blocksRaycasts = false;
            FadeTo(0f);
        }

        // Hide() can come from SettingsMenu.Awake before this component's own Awake, so the group
        // is looked up (or added) when first needed.
        private CanvasGroup GetGroup()
        {
            if (_group == null)
            {
                _group = GetComponent<CanvasGroup>();
                if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
            }
            return _group;
        }

        private void FadeTo(float target)
        {
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
            }
            // No coroutine runs on an inactive object: the end state is applied at once.
            if (!gameObject.activeInHierarchy || fadeDuration <= 0f)
            {
                Finish(target);
                return;
            }
            _routine = StartCoroutine(FadeRoutine(target));
        }

        private IEnumerator FadeRoutine(float target)
        {
            var group = GetGroup();
            float from = group.alpha;
            for (float t = 0f; t < fadeDuration; t += Time.unscaledDeltaTime)
            {
                group.alpha = Mathf.Lerp(from, target, t / fadeDuration);
                yield return null;
            }
            _routine = null;
            Finish(target);
        }

        private void Finish(float target)
        {
            var group = GetGroup();
            group.alpha = target;
            bool visible = target > 0f;
            group.interactable = visible;
            group.blocksRaycasts = visible;
            if (!visible) gameObject.SetActive(false);
        }
    }
}
