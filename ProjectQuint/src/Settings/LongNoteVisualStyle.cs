/*
 * Gives the two long-note styles fixed values: Thin is zero, Full is one.
 */
namespace ProjectQuint.Settings
{
    public enum LongNoteVisualStyle
    {
        Thin = 0,

        Full = 1
    }
}
