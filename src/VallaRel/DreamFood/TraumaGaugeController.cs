using UnityEngine;

namespace VallaRel.DreamFood
{
    /// <summary>
    /// Branche la jauge de peur réelle du jeu (TraumaManager) sur l'interface
    /// ITraumaGauge consommée par DreamFoodEffects.
    ///
    /// N'altère pas TraumaManager : toutes les opérations passent par son API
    /// publique (currentTrauma, maxTrauma, traumaSlider). En l'absence de
    /// TraumaManager dans la scène, le contrôleur se désactive proprement au
    /// lieu de provoquer une erreur à l'exécution.
    /// </summary>
    [DisallowMultipleComponent]
    public class TraumaGaugeController : MonoBehaviour, ITraumaGauge
    {
        /// <summary>
        /// Resolved lazily on every access, so a TraumaManager that appears after this component's
        /// Awake is still picked up.
        /// </summary>
        [Header("Référence")]
        [Tooltip("TraumaManager cible. Laissé vide, on utilise TraumaManager.Instance (détection auto).")]
        [SerializeField] private TraumaManager traumaManager;

        // Multiplicateur appliqué à traumaManager.externalRateMultiplier.
        private float _rateMultiplier = 1f;
        // Temps de gel restant (le taux repasse à 0 tant que > 0).
        private float _freezeTimeLeft;
        // Suivi du ralentissement temporaire.
        private float _rateModifierTimeLeft;
        /// <summary>
        /// When true the slowdown never expires; a later timed call clears it, so the last
        /// ApplyRateMultiplier always wins.
        /// </summary>
        private bool _rateModifierPermanent;
        private bool _warnedMissing;

        private TraumaManager Resolve()
        {
            if (traumaManager != null)
            {
                return traumaManager;
            }
            traumaManager = TraumaManager.Instance;
            return traumaManager;
        }

        // =====================================================================
        // ITRAUMAGAUGE
        // =====================================================================

        public bool IsAvailable => Resolve() != null;

        public float CurrentValue => Resolve() != null ? Resolve().currentTrauma : 0f;

        public float MaxValue => Resolve() != null ? Resolve().maxTrauma : 0f;

        public void ReduceCurrent(float amount)
        {
            TraumaManager gauge = Resolve();
            if (gauge == null)
            {
                WarnMissing();
                return;
            }
            // Floor of 0.0001 keeps Clamp's upper bound above 0 even if maxTrauma was set to 0 or
            // below.
            float max = Mathf.Max(0.0001f, gauge.maxTrauma);
            // Abs makes a negative amount still lower the fear. Example: current 0.3, amount 0.2,
            // gives 0.1; amount 0.5 clamps to 0.
            gauge.currentTrauma = Mathf.Clamp(gauge.currentTrauma - Mathf.Abs(amount), 0f, max);
        }

        public void ReduceCurrentPercent(float percent)
        {
            TraumaManager gauge = Resolve();
            if (gauge == null)
            {
                WarnMissing();
                return;
            }
            // Example: current 0.8, percent 0.5, gives a reduction of 0.4 and a new value of 0.4;
            // the result is never below 0.
            float factor = Mathf.Clamp01(percent);
            float reduction = gauge.currentTrauma * factor;
            float max = Mathf.Max(0.0001f, gauge.maxTrauma);
            gauge.currentTrauma = Mathf.Clamp(gauge.currentTrauma - reduction, 0f, max);
        }

        public void IncreaseMax(float amount)
        {
            TraumaManager gauge = Resolve();
            if (gauge == null)
            {
                WarnMissing();
                return;
            }
            // currentTrauma is not rescaled, so raising max from 1 to 1.25 leaves the same fear
            // but more room before full.
            gauge.maxTrauma = Mathf.Max(0.0001f, gauge.maxTrauma + amount);
            // Garde le slider cohérent avec la nouvelle borne haute.
            if (gauge.traumaSlider != null)
            {
                gauge.traumaSlider.maxValue = gauge.maxTrauma;
            }
        }

        public void Freeze(float duration)
        {
            if (duration <= 0f)
            {
                Debug.LogWarning("[DreamFood] Freeze ignoré : durée <= 0.");
                return;
            }
            // Un nouveau gel prolonge si celui en cours est plus court.
            _freezeTimeLeft = Mathf.Max(_freezeTimeLeft, duration);
        }

        public void ApplyRateMultiplier(float multiplier, float duration)
        {
            // Replaces rather than multiplies the current value, so two slowdowns of 0.5 still
            // give 0.5, not 0.25.
            _rateMultiplier = Mathf.Max(0f, multiplier);
            if (duration <= 0f)
            {
                _rateModifierPermanent = true;
                _rateModifierTimeLeft = 0f;
            }
            else
            {
                _rateModifierPermanent = false;
                _rateModifierTimeLeft = duration;
            }
        }

        // =====================================================================
        // PROPAGATION DU TAUX
        // =====================================================================
        // La jauge réelle suit un taux → 0 gèle exactement la jauge, un taux
        // multiplié par 0.5 la fait monter deux fois moins vite.

        private void Update()
        {
            float dt = Time.deltaTime;

            if (_freezeTimeLeft > 0f)
            {
                _freezeTimeLeft -= dt;
            }

            // The multiplier only returns to 1 when the timer crosses zero, so the frame it
            // expires still uses the slowed rate.
            if (!_rateModifierPermanent && _rateModifierTimeLeft > 0f)
            {
                _rateModifierTimeLeft -= dt;
                if (_rateModifierTimeLeft <= 0f)
                {
                    _rateMultiplier = 1f;
                }
            }

            // Le gel prime sur le ralentissement.
            float effective = _freezeTimeLeft > 0f ? 0f : _rateMultiplier;

            // The rate is pushed every frame, which overwrites any value written to
            // externalRateMultiplier elsewhere while this component is enabled.
            TraumaManager gauge = Resolve();
            if (gauge != null)
            {
                gauge.externalRateMultiplier = effective;
            }
        }

        /// <summary>
        /// Uses the cached field only: if it was never resolved there is nothing to reset.
        /// </summary>
        private void OnDisable()
        {
            // Rend la gestion du taux à TraumaManager pour éviter un gel orphelin.
            if (traumaManager != null)
            {
                traumaManager.externalRateMultiplier = 1f;
            }
        }

        private void WarnMissing()
        {
            if (_warnedMissing)
            {
                return;
            }
            _warnedMissing = true;
            Debug.LogWarning("[DreamFood] TraumaGaugeController : aucun TraumaManager trouvé dans la scène.", this);
        }
    }
}
