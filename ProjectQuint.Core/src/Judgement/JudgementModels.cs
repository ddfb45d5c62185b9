/*
 * Records how a single input was judged, holds timing samples, and sets the timing windows that
 * turn an offset's size into a grade. A JudgementProfile is built with ascending windows. Its
 * Grade method maps each absolute offset to Kool, Cool, Good or Miss. That grade is stored in an
 * immutable JudgementResult together with the signed offset and the hold and penalty flags.
 */
using System; 
using ProjectQuint.Core.Charts; 
 
namespace ProjectQuint.Core.Judgement 
{ 
    public readonly struct JudgementResult 
    { 
        /// <summary>
        /// Only the first three arguments are required. Every flag defaults to false, so a plain
        /// tap result needs nothing more.
        /// </summary>
        public JudgementResult(int noteId, JudgementGrade grade, double offsetSeconds, bool longNoteBreak = false, 
            bool isHoldTick = false, bool suppressGameplayPenalty = false) 
        { 
            NoteId = noteId; 
            Grade = grade; 
            OffsetSeconds = offsetSeconds; 
            LongNoteBreak = longNoteBreak; 
            IsHoldTick = isHoldTick; 
            SuppressGameplayPenalty = suppressGameplayPenalty; 
        } 
        public int NoteId { get; } 
        public JudgementGrade Grade { get; } 
        public double OffsetSeconds { get; } 
        public bool LongNoteBreak { get; } 
        public bool IsHoldTick { get; } 
        public bool SuppressGameplayPenalty { get; } 
        /// <summary>
        /// A negative offset counts as early. Zero and positive offsets do not.
        /// </summary>
        public bool IsEarly { get { return OffsetSeconds < 0; } } 
    } 
 
    public readonly struct TimingSample 
    { 
        public TimingSample(double songTime, double offsetSeconds) 
        { 
            SongTime = songTime; 
            OffsetSeconds = offsetSeconds; 
        } 
        public double SongTime { get; } 
        public double OffsetSeconds { get; } 
    } 
 
    public sealed class JudgementProfile 
    { 
        public JudgementProfile(double koolSeconds, double coolSeconds, double goodSeconds) 
        { 
            // The negated comparisons also reject NaN windows. Neighbouring windows may be equal.
            if (!(koolSeconds > 0) || !(koolSeconds <= coolSeconds) || !(coolSeconds <= goodSeconds)) 
                throw new ArgumentException("Judgement windows must be positive and ascending."); 
            KoolSeconds = koolSeconds; 
            CoolSeconds = coolSeconds; 
            GoodSeconds = goodSeconds; 
        } 
        public double KoolSeconds { get; } 
        public double CoolSeconds { get; } 
        public double GoodSeconds { get; } 
        /// <summary>
        /// Expects the offset's magnitude, and each bound is inclusive. With the default windows,
        /// 0.042 gives Kool and 0.06 gives Cool, while anything above 0.125 is a Miss.
        /// </summary>
        public JudgementGrade Grade(double absoluteOffset) 
        { 
            if (absoluteOffset <= KoolSeconds) return JudgementGrade.Kool; 
            if (absoluteOffset <= CoolSeconds) return JudgementGrade.Cool; 
            if (absoluteOffset <= GoodSeconds) return JudgementGrade.Good; 
            return JudgementGrade.Miss; 
        } 
        public static JudgementProfile ProjectQuint { get; } = new JudgementProfile(42.0 / 1000.0, 83.0 / 1000.0, 125.0 / 1000.0); 
    } 
}
