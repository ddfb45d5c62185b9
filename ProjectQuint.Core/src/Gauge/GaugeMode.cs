/*
 * Gauge profiles for courses, and the gauge modes a play can use.
 */
namespace ProjectQuint.Core.Gauge
{
    public enum CourseGaugeProfile { Lr2, FiveKey, SevenKey }

    public enum GaugeMode { Normal, Hard, Class, ExHard, Assist, Easy }
}
