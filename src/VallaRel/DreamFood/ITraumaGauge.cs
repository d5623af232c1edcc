/*
 * Declares a gauge contract that exposes availability, current and maximum values, and operations
 * to lower the current value, raise the maximum, freeze it, or scale its rate for a duration.
 */
namespace VallaRel.DreamFood
{
    public interface ITraumaGauge
    {
        bool IsAvailable { get; }
        float CurrentValue { get; }
        float MaxValue { get; }

        void ReduceCurrent(float amount);
        void ReduceCurrentPercent(float percent);
        void IncreaseMax(float amount);
        void Freeze(float duration);
        void ApplyRateMultiplier(float multiplier, float duration);
    }
}
