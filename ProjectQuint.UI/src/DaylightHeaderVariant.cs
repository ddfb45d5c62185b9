/*
 * Two-value layout variant for a Daylight header: Screen or Compact.
 */
namespace ProjectQuint.UI
{
    internal enum DaylightHeaderVariant
    {
        Screen,
        Compact
    }
}
