/*
 * Lists four display resolution modes; Hd, with value zero, is the default.
 */
namespace ProjectQuint.Settings
{
    public enum DisplayResolutionMode
    {
        Hd,

        FullHd,

        QuadHd,

        UltraHd4K
    }
}
