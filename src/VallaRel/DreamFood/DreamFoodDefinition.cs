using UnityEngine;

namespace VallaRel.DreamFood
{
    /// <summary>
    /// Définition d'un rêve consommable (DreamFood), réutilisable et sans logique de pickup.
    ///
    /// CRÉATION DANS L'INSPECTOR :
    ///   Clic droit dans Project → Create → VallaRel → Dream Food.
    ///
    /// Un même asset peut être réutilisé par plusieurs prefabs DreamFood.
    /// Les valeurs numériques (montants, durées, multiplicateurs) sont toutes
    /// modifiables ici, sans toucher au code ni aux prefabs.
    /// </summary>
    [CreateAssetMenu(fileName = "NewDreamFood", menuName = "VallaRel/Dream Food")]
    public class DreamFoodDefinition : ScriptableObject
    {
        // =====================================================================
        // IDENTITÉ
        // =====================================================================
        [Header("Identité")]
        [Tooltip("Nom lisible du rêve (pour l'UI, les logs, le debug).")]
        [SerializeField] private string dreamName = "Rêve";

        /// <summary>
        /// The effects switch only applies the field group matching this type; the other numeric
        /// fields of the asset are ignored.
        /// </summary>
        [Tooltip("Type d'effet appliqué à la jauge de peur quand ce rêve est mangé.")]
        [SerializeField] private DreamFoodType dreamType;

        // =====================================================================
        // RÉDUCTION DE PEUR (valeurs fixes et pourcentage)
        // =====================================================================
        /// <summary>
        /// Min(0) only stops negatives in the Inspector; a value of 0 still reaches the effects
        /// code, which then refuses the dream with a warning.
        /// </summary>
        [Header("Réduire la peur fixe (type ReduceFear)")]
        [Tooltip("Quantité retirée à la valeur ACTUELLE de la jauge (0 à 1).")]
        [Min(0f)]
        [SerializeField] private float fearReductionAmount = 0.2f;

        [Header("Réduire la peur en % (type ReduceFearPercentage)")]
        [Tooltip("Pourcentage de réduction de la peur actuelle (ex: 0.50 = réduit la peur de 50%, divise par deux).")]
        [Range(0f, 1f)]
        [SerializeField] private float fearReductionPercent = 0.5f;

        // =====================================================================
        // AUGMENTATION DE LA CAPACITÉ MAX
        // =====================================================================
        [Header("Augmenter la jauge max (type IncreaseMaxGauge)")]
        [Tooltip("Quantité ajoutée à la valeur MAXIMALE de la jauge (max d'origine = 1).")]
        [Min(0f)]
        [SerializeField] private float maxGaugeIncreaseAmount = 0.25f;

        // =====================================================================
        // GEL
        // =====================================================================
        [Header("Geler la jauge (type FreezeGauge)")]
        [Tooltip("Durée (en secondes) pendant laquelle la jauge n'augmente plus.")]
        [Min(0f)]
        [SerializeField] private float freezeDuration = 5f;

        // =====================================================================
        // RALENTISSEMENT
        // =====================================================================
        [Header("Ralentir la montée (type SlowGaugeIncrease)")]
        [Tooltip("Multiplicateur de vitesse d'augmentation : 1 = normal, 0.5 = deux fois plus lent, 0 = figé.")]
        [Range(0f, 1f)]
        [SerializeField] private float increaseSpeedMultiplier = 0.5f;

        /// <summary>
        /// A duration of 0 is passed through unchanged and the gauge controller treats it as
        /// permanent, so 0 here never means "no effect".
        /// </summary>
        [Tooltip("Durée (en secondes) de l'effet de ralentissement. Mettre 0 pour un effet PERMANENT.")]
        [Min(0f)]
        [SerializeField] private float speedModifierDuration = 8f;

        // =====================================================================
        // COMPORTEMENT COMMUN
        // =====================================================================
        [Header("Consommation")]
        [Tooltip("Si vrai, l'objet DreamFood porteur est détruit après une consommation réussie.")]
        [SerializeField] private bool consumeOnUse = true;

        // =====================================================================
        // LECTURE PUBLIQUE
        // =====================================================================
        public string DreamName => dreamName;
        /// <summary>
        /// Read-only accessors: the asset is shared by several prefabs, so code must not mutate it
        /// at runtime or every carrier would change.
        /// </summary>
        public DreamFoodType DreamType => dreamType;
        public float FearReductionAmount => fearReductionAmount;
        public float FearReductionPercent => fearReductionPercent;
        public float MaxGaugeIncreaseAmount => maxGaugeIncreaseAmount;
        public float FreezeDuration => freezeDuration;
        public float IncreaseSpeedMultiplier => increaseSpeedMultiplier;
        public float SpeedModifierDuration => speedModifierDuration;
        public bool ConsumeOnUse => consumeOnUse;
    }
}
