using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Judgement;

namespace ProjectQuint.UI
{
    /// <summary>
    /// Decides from a note's judgement state whether the playfield still draws it, and whether a
    /// long note is drawn as broken.
    /// </summary>
    internal static class GameplayNotePresentationPolicy
    {
        /// <summary>
        /// Pending notes are drawn. A held or broken long note is drawn until its tail reaches the
        /// judgement line; hit and failed notes are gone.
        /// </summary>
        public static bool ShouldDraw(PlayableNote note, RuntimeNoteState state, double songTime)
        {
            if (note == null)
            {
                return false;
            }

            switch (state)
            {
                case RuntimeNoteState.Pending:
                    return true;
                case RuntimeNoteState.Holding:
                case RuntimeNoteState.BrokenHolding:
                    return note.IsLong && songTime < note.EndTime;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A long note whose head was missed or whose hold was released early, with its tail still
        /// to come.
        /// </summary>
        public static bool IsDeadLongNote(PlayableNote note, RuntimeNoteState state, double songTime)
        {
            return note != null
                && note.IsLong
                && state == RuntimeNoteState.BrokenHolding
                && songTime < note.EndTime;
        }
    }
}
