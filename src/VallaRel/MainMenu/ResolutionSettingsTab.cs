/*
 * Fills a TMP dropdown with the screen's supported resolutions, one entry per width × height, and
 * selects the one matching the current window size. Choosing an entry calls Screen.SetResolution
 * with that size and keeps the current fullscreen mode.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace VallaRel.MainMenu
{
    /// <summary>
    /// Onglet « Résolution » générique. Ajouter ce composant sur l'onglet.
    /// </summary>
    public class ResolutionSettingsTab : MonoBehaviour
    {
        [SerializeField] private TMP_Dropdown dropdown;

        /// <summary>
        /// Holds entries in the same order as the dropdown options, so a dropdown index maps
        /// straight to a resolution here.
        /// </summary>
        private readonly List<Resolution> _resolutions = new List<Resolution>();

        private void Start()
        {
            Populate();
        }

        public void Populate()
        {
            if (dropdown == null) return;

            _resolutions.Clear();
            dropdown.ClearOptions();

            var seen = new HashSet<string>();
            var options = new List<string>();
            int current = 0;

            foreach (var r in Screen.resolutions)
            {
                string key = $"{r.width} x {r.height}";
                // HashSet.Add returns false for a size already seen. For example, 1920 x 1080 at
                // 60 Hz and at 144 Hz gives one entry, and the first one listed is kept.
                if (!seen.Add(key)) continue;
                _resolutions.Add(r);
                options.Add(key);
                // If no listed size matches the window, current stays 0 and the first option is
                // shown as selected.
                if (r.width == Screen.width && r.height == Screen.height)
                    current = options.Count - 1;
            }

            // Keeps the dropdown from being empty when the platform lists no resolutions.
            if (_resolutions.Count == 0)
            {
                _resolutions.Add(Screen.currentResolution);
                options.Add($"{Screen.width} x {Screen.height}");
            }

            dropdown.AddOptions(options);
            // Shows the selection without notifying, so filling the list does not change the
            // resolution.
            dropdown.SetValueWithoutNotify(current);
            dropdown.RefreshShownValue();

            dropdown.onValueChanged.RemoveListener(Apply);
            dropdown.onValueChanged.AddListener(Apply);
        }

        public void Apply(int index)
        {
            // Indices out of range are ignored.
            if (index < 0 || index >= _resolutions.Count) return;
            var r = _resolutions[index];
            Screen.SetResolution(r.width, r.height, Screen.fullScreenMode);
        }
    }
}
