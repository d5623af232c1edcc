using UnityEngine;

namespace VallaRel.Boot
{
    /// <summary>
    /// Données d'un splash screen, entièrement éditables dans l'Inspector.
    /// Placées ici (namespace VallaRel.Boot) et sérialisées dans la scène.
    ///
    /// Les splash screens sont affichés dans l'ordre de la liste fournie au
    /// BootSequenceManager. Les textes laissés vides sont simplement masqués.
    /// </summary>
    [System.Serializable]
    public class SplashScreenData
    {
        /// <summary>
        /// The sprite also drives visibility: null hides the logo GameObject entirely.
        /// </summary>
        [Tooltip("Logo / image optionnel(le). Laisser vide = aucune image affichée.")]
        public Sprite logo;

        [Tooltip("Texte principal affiché au centre. Laisser vide pour ne rien afficher.")]
        [TextArea(1, 3)]
        public string mainText = "";

        [Tooltip("Sous-texte HAUT optionnel (au-dessus du texte principal). Laisser vide = masqué.")]
        [TextArea(1, 3)]
        public string upperSubText = "";

        [Tooltip("Sous-texte BAS optionnel (sous le texte principal). Laisser vide = masqué.")]
        [TextArea(1, 3)]
        public string lowerSubText = "";

        /// <summary>
        /// Each splash lasts fadeIn + display + fadeOut; with defaults 0.5 + 2 + 0.5 = 3 s unless
        /// skipped.
        /// </summary>
        [Header("Durées (secondes)")]
        [Tooltip("Durée pendant laquelle le splash reste pleinement visible (hors fondus).")]
        [Min(0f)]
        public float displayDuration = 2f;

        [Tooltip("Durée du fondu d'apparition (alpha 0 → 1).")]
        [Min(0f)]
        public float fadeInDuration = 0.5f;

        [Tooltip("Durée du fondu de disparition (alpha 1 → 0).")]
        [Min(0f)]
        public float fadeOutDuration = 0.5f;
    }
}
