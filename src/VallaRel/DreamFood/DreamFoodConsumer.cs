using UnityEngine;
using UnityEngine.Events;

namespace VallaRel.DreamFood
{
    /// <summary>
    /// Applique les effets d'une <see cref="DreamFoodDefinition"/> aux jauges cibles.
    /// </summary>
    [DisallowMultipleComponent]
    public class DreamFoodConsumer : MonoBehaviour
    {
        [Header("Jauge cible")]
        [Tooltip("Contrôleur de jauge. Laissé vide, il est recherché automatiquement dans la scène.")]
        [SerializeField] private TraumaGaugeController gauge;

        [Header("Événements")]
        [Tooltip("Déclenché après une consommation réussie.")]
        [SerializeField] private DreamConsumedEvent onDreamConsumed = new DreamConsumedEvent();

        /// <summary>Événement déclenché après consommation. Contient le DreamFoodDefinition consommé.</summary>
        public DreamConsumedEvent OnDreamConsumed => onDreamConsumed;

        private ITraumaGauge ResolveGauge()
        {
            // Cached after the first lookup; later calls skip the scene search.
            if (gauge == null)
            {
                gauge = FindAnyObjectByType<TraumaGaugeController>();
            }
            if (gauge == null)
            {
                // Création automatique sur le TraumaManager s'il existe
                if (TraumaManager.Instance != null)
                {
                    // Adds a TraumaGaugeController to the TraumaManager object when no gauge
                    // exists, so the next lookup finds it.
                    gauge = TraumaManager.Instance.gameObject.AddComponent<TraumaGaugeController>();
                    Debug.Log("[DreamFood] Auto-ajout du composant TraumaGaugeController sur TraumaManager.Instance.", TraumaManager.Instance);
                }
            }
            return gauge;
        }

        /// <summary>
        /// Consomme un rêve. Retourne true si la consommation a eu lieu
        /// (false si aucune jauge n'est disponible ou si la validation a échoué).
        /// </summary>
        public bool Consume(DreamFoodDefinition dream)
        {
            var targetGauge = ResolveGauge();

            // Fails without side effects when neither a gauge nor a TraumaManager exists;
            // DreamFood then keeps its food.
            if (targetGauge == null)
            {
                Debug.LogWarning("[DreamFood] Consommation impossible : aucun TraumaGaugeController ou TraumaManager dans la scène.", this);
                return false;
            }

            bool consumed = DreamFoodEffects.Apply(dream, targetGauge);
            if (consumed)
            {
                // Fires only when DreamFoodEffects.Apply reports success, after the gauge has been
                // changed.
                onDreamConsumed.Invoke(dream);
            }
            return consumed;
        }

        /// <summary>Événement simple transportant le DreamFoodDefinition consommé.</summary>
        [System.Serializable]
        public class DreamConsumedEvent : UnityEvent<DreamFoodDefinition> { }
    }
}
