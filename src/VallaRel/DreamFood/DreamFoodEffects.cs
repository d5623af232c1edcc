using UnityEngine;

namespace VallaRel.DreamFood
{
    /// <summary>
    /// Traduit une DreamFoodDefinition en appels sur une ITraumaGauge.
    ///
    /// Toute la logique — y compris les avertissements — vit ici, au seul endroit
    /// capable de lire le type et les valeurs de la définition. Les autres
    /// scripts n'ont ainsi aucun besoin de savoir ce que "type <x> effect" signifie.
    /// </summary>
    public static class DreamFoodEffects
    {
        /// <summary>
        /// Applique l'effet du rêve à la jauge. Renvoie vrai si l'effet a eu lieu.
        /// Renvoie faux — avec un avertissement explicite — si la configuration
        /// ne permet pas d'appliquer quoi que ce soit.
        /// </summary>
        public static bool Apply(DreamFoodDefinition dream, ITraumaGauge gauge)
        {
            // Every false return means nothing touched the gauge, so the caller can keep the
            // pickup instead of consuming it.
            if (dream == null)
            {
                Debug.LogWarning("[DreamFood] Consommation ignorée : la définition du rêve est nulle.");
                return false;
            }

            // IsAvailable is checked before the switch so no effect is half applied against a
            // missing TraumaManager.
            if (gauge == null || !gauge.IsAvailable)
            {
                Debug.LogWarning(
                    $"[DreamFood] '{dream.DreamName}' non appliqué : aucune jauge de trauma disponible.");
                return false;
            }

            switch (dream.DreamType)
            {
                case DreamFoodType.ReduceFear:
                    if (dream.FearReductionAmount <= 0f)
                    {
                        return WarnConfig(dream, "fearReductionAmount doit être > 0");
                    }
                    gauge.ReduceCurrent(dream.FearReductionAmount);
                    return true;

                case DreamFoodType.ReduceFearPercentage:
                    if (dream.FearReductionPercent <= 0f)
                    {
                        return WarnConfig(dream, "fearReductionPercent doit être > 0");
                    }
                    gauge.ReduceCurrentPercent(dream.FearReductionPercent);
                    return true;

                case DreamFoodType.IncreaseMaxGauge:
                    if (dream.MaxGaugeIncreaseAmount <= 0f)
                    {
                        return WarnConfig(dream, "maxGaugeIncreaseAmount doit être > 0");
                    }
                    gauge.IncreaseMax(dream.MaxGaugeIncreaseAmount);
                    return true;

                case DreamFoodType.FreezeGauge:
                    if (dream.FreezeDuration <= 0f)
                    {
                        return WarnConfig(dream, "freezeDuration doit être > 0");
                    }
                    gauge.Freeze(dream.FreezeDuration);
                    return true;

                case DreamFoodType.SlowGaugeIncrease:
                    // Only a warning, not a refusal: a multiplier of 1 still resets any earlier
                    // slowdown and its timer, so it is applied and returns true.
                    if (dream.IncreaseSpeedMultiplier >= 1f)
                    {
                        Debug.LogWarning(
                            $"[DreamFood] '{dream.DreamName}' : increaseSpeedMultiplier >= 1 → aucun ralentissement réel.");
                    }
                    // Une durée à 0 dans la définition signifie un effet permanent.
                    gauge.ApplyRateMultiplier(dream.IncreaseSpeedMultiplier, dream.SpeedModifierDuration);
                    return true;

                // Reached if a new DreamFoodType value is added without a case here; the dream is
                // then refused rather than silently consumed.
                default:
                    return WarnConfig(dream, $"type de rêve non géré ({dream.DreamType})");
            }
        }

        private static bool WarnConfig(DreamFoodDefinition dream, string reason)
        {
            Debug.LogWarning($"[DreamFood] '{dream.DreamName}' non appliqué — configuration invalide : {reason}.");
            return false;
        }
    }
}
