/*
 * Judgement grades for hits, and the states a note can hold at run time.
 */
namespace ProjectQuint.Core.Judgement
{
    public enum JudgementGrade { None, Kool, Cool, Good, Miss }

    public enum RuntimeNoteState { Pending, Holding, BrokenHolding, Completed, Failed }
}
