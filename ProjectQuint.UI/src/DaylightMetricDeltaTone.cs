/*
 * Display tone for a metric delta, including a Hidden state.
 */
namespace ProjectQuint.UI
{
    internal enum DaylightMetricDeltaTone
    {
        Hidden,
        Improvement,
        Regression,
        Neutral
    }
}
