/*
 * Session overlay kinds, numbered from None at 0 through Error at 7.
 */
namespace ProjectQuint.UI
{
    public enum SessionScreenKind
    {
        None = 0,
        Loading = 1,
        QuickOptions = 2,
        Pause = 3,
        GameOver = 4,
        Results = 5,
        CourseResults = 6,
        Error = 7
    }
}
