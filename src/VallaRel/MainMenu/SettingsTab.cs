/*
 * Handles one tab of the settings menu. When selected, it shows its content and disables its own
 * button; when deselected, it hides the content and re-enables the button.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VallaRel.MainMenu
{
    /// <summary>
    /// Un onglet du menu des paramètres. Activé par <see cref="SettingsMenu"/>.
    /// </summary>
    public class SettingsTab : MonoBehaviour
    {
        [SerializeField] private string tabName = "Onglet";
        [Tooltip("Contenu affiché quand cet onglet est sélectionné.")]
        [SerializeField] private GameObject content;
        [Tooltip("Bouton qui sélectionne cet onglet (optionnel, pour le retour visuel).")]
        [SerializeField] private Button tabButton;

        public string TabName => tabName;
        public Button TabButton => tabButton;

        public void SetActive(bool active)
        {
            if (content != null) content.SetActive(active);
            // This is the reverse of the content state, so the selected tab's button cannot be
            // pressed again, while the other tabs' buttons stay clickable.
            if (tabButton != null) tabButton.interactable = !active;
        }
    }
}
