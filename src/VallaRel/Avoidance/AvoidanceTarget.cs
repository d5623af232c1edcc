using UnityEngine;

namespace VallaRel.Avoidance
{
    /// <summary>
    /// Marque un GameObject comme enregistrable dans un AvoidanceField.
    /// S'enregistre au démarrage (OnEnable) et se désenregistre à la sortie (OnDisable).
    /// Laissez "Field" vide pour utiliser le premier champ trouvé dans la scène.
    /// </summary>
    [DisallowMultipleComponent]
    public class AvoidanceTarget : MonoBehaviour
    {
        [Tooltip("Champ qui pilotera cet objet. Vide : le premier AvoidanceField de la scène est utilisé.")]
        [SerializeField] private AvoidanceField field;

        private void OnEnable()
        {
            // Aucun champ assigné : recherche du premier champ de la scène.
            if (field == null)
            {
                // Searched only when no field is set; the found field is then stored and reused on
                // later enables.
                field = FindAnyObjectByType<AvoidanceField>();
            }

            if (field != null)
            {
                // Register ignores duplicates, so repeated enable cycles never add the same
                // transform twice.
                field.Register(transform);
            }
        }

        private void OnDisable()
        {
            if (field != null)
            {
                // The object stays wherever it was when disabled; its next enable records that
                // spot as its new home.
                field.Unregister(transform);
            }
        }
    }
}
