/*
 * Lists course long-note rules; Unspecified, with value zero, is the default value.
 */
namespace ProjectQuint.Library
{
    public enum BmsCourseLongNoteRule
    {
        Unspecified = 0,
        Ln,
        Cn,
        Hcn
    }
}
