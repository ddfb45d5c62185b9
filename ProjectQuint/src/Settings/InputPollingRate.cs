/*
 * Each member's value equals the number in its name; no member is zero.
 */
namespace ProjectQuint.Settings
{
    public enum InputPollingRate
    {
        Hz1000 = 1000,
        Hz2000 = 2000,
        Hz4000 = 4000,
        Hz8000 = 8000
    }
}
