/*
 * Two-value tone for a Daylight header: Dark or Light.
 */
namespace ProjectQuint.UI
{
    internal enum DaylightHeaderTone
    {
        Dark,
        Light
    }

}
