/*
 * Lists five dream food effect kinds, implicitly numbered from zero in declaration order.
 */
namespace VallaRel.DreamFood
{
    public enum DreamFoodType
    {
        ReduceFear,
        IncreaseMaxGauge,
        FreezeGauge,
        SlowGaugeIncrease,
        ReduceFearPercentage
    }
}
