/*
 * Lists course gauge rules; Automatic is zero, so it is the default value.
 */
namespace ProjectQuint.Library
{
    public enum BmsCourseGaugeRule
    {
        Automatic,
        Lr2,
        FiveKeys,
        SevenKeys,
        NineKeys,
        TwentyFourKeys
    }
}
