/*
 * Lists course grade rules, with Unspecified set to zero as the default value.
 */
namespace ProjectQuint.Library
{
    public enum BmsCourseGradeRule
    {
        Unspecified = 0,
        NormalOnly,
        MirrorAllowed,
        RandomAllowed
    }
}
