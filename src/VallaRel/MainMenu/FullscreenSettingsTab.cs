using UnityEngine;
using UnityEngine.UI;

namespace VallaRel.MainMenu
{
    /// <summary>
    /// Onglet « Plein écran » générique : un Toggle. Ajouter ce composant sur l'onglet.
    /// </summary>
    public class FullscreenSettingsTab : MonoBehaviour
    {
        [SerializeField] private Toggle toggle;

        private void Start()
        {
            if (toggle == null) return;
            // Shows the current fullscreen state without firing Apply, so opening the tab never
            // toggles the screen by itself.
            toggle.SetIsOnWithoutNotify(Screen.fullScreen);
            // Removing before adding keeps exactly one Apply listener even if Start runs again.
            toggle.onValueChanged.RemoveListener(Apply);
            toggle.onValueChanged.AddListener(Apply);
        }

        public void Apply(bool isOn)
        {
            Screen.fullScreen = isOn;
        }
    }
}
