/*
 * Shows and hides a settings panel through a CanvasGroupFader and keeps one tab of the serialized
 * array visible at a time. Opening always returns to the first tab, and Toggle relies on the
 * fader's visibility to choose between opening and closing.
 */
using VallaRel.UI;
using UnityEngine;

namespace VallaRel.MainMenu
{
    /// <summary>
    ///     Le menu Paramètres + ses onglets.
    /// </summary>
    public class SettingsMenu : MonoBehaviour
    {
        [Header("Racine du panneau (activée/désactivée à l'ouverture)")]
        [SerializeField] private CanvasGroupFader canvasFade;

        [Header("Onglets, dans l'ordre d'affichage")]
        [SerializeField] private SettingsTab[] tabs;

        [Header("État initial")]
        [SerializeField] private bool closedOnStart = true;

        /// <summary>
        /// False when no fader is assigned, so Toggle then always calls Open.
        /// </summary>
        public bool IsOpen =>
            canvasFade != null && canvasFade.IsVisible;

        private void Awake()
        {
            if (closedOnStart)
                Close();
            SelectTab(0);
        }

        public void Open()
        {
            if (canvasFade != null)
                canvasFade.Show();
            SelectTab(0);
        }

        public void Close()
        {
            if (canvasFade != null)
                canvasFade.Hide();
        }

        public void Toggle()
        {
            if (IsOpen)
                Close();
            else
                Open();
        }

        /// <summary>
        ///     Montre l'onglet à l'index voulu (cliquable depuis les boutons de navigation).
        /// </summary>
        public void SelectTab(int index)
        {
            if (tabs == null)
                return;
            // Each non-null tab is activated only if its position matches index; an out-of-range
            // index such as -1 hides every tab.
            for (var i = 0; i < tabs.Length; i++)
                if (tabs[i] != null)
                    tabs[i].SetActive(i == index);
        }
    }
}
