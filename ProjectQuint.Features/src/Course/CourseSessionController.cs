/*
 * Tracks one course run from list selection to result. Select and MoveSelection move a clamped
 * cursor over the course list. Begin resets all per-run state for a playable course. TryBeginStage
 * then hands out each stage's song entry, and TryAccumulateStage folds that stage's judgement into
 * Progress at most once. CaptureGauge stores the gauge that carries over between stages. Complete
 * settles the pass, badge and trophy and builds the result, and ClearRun returns to the no-run
 * state.
 */
using System;
using ProjectQuint.Core.Course;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Library;

namespace ProjectQuint.Features.Course
{
    // Course run state: selection, stage-to-stage handoff, gauge carry-over,
    // accumulated progress, passing decision and trophy resolution.
    internal sealed class CourseSessionController
    {
        /// <summary>
        /// Null outside a run; IsActive is derived from it, and Begin and ClearRun are the only
        /// writers.
        /// </summary>
        public AeryCourseDefinition ActiveCourse { get; private set; }
        public CourseProgress Progress { get; private set; }
        public AeryCourseTrophy Trophy { get; private set; }
        /// <summary>
        /// Changed only through Select and MoveSelection, so it stays within 0..courseCount-1 as of
        /// the last call.
        /// </summary>
        public int SelectedIndex { get; private set; }
        /// <summary>
        /// Zero-based index of the current stage; Complete reports StageIndex + 1 as the number of
        /// stages reached.
        /// </summary>
        public int StageIndex { get; private set; }
        /// <summary>
        /// Guard that lets TryAccumulateStage add a stage only once. TryBeginStage, Begin and
        /// ClearRun clear it.
        /// </summary>
        public bool StageAccumulated { get; private set; }
        /// <summary>
        /// Starts each run at 100 and is kept within 0..100 by CaptureGauge.
        /// </summary>
        public double GaugeValue { get; private set; } = 100d;
        public bool Passed { get; private set; }
        public bool CertificationBadgeEarned { get; private set; }
        /// <summary>
        /// Reset to 1 by Begin, Complete and ClearRun, so each result screen opens on the same
        /// option.
        /// </summary>
        public int ResultSelection { get; set; } = 1;
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Snapshot taken at Begin of whether the course record was already cleared, so a pass in
        /// this run earns the badge only when that snapshot was false.
        /// </summary>
        private bool HadCertificationAtStart { get; set; }
        public bool IsActive => ActiveCourse != null;

        /// <summary>
        /// Example: requestedIndex 7 with 5 courses gives 4, -2 gives 0, and any index with 0
        /// courses gives 0.
        /// </summary>
        public void Select(int requestedIndex, int courseCount)
        {
            SelectedIndex = ClampIndex(requestedIndex, courseCount);
        }

        /// <summary>
        /// Does not wrap: moving past either end stays on the first or last course.
        /// </summary>
        public void MoveSelection(int delta, int courseCount)
        {
            Select(SelectedIndex + delta, courseCount);
        }

        /// <summary>
        /// Throws for a null or unplayable course, using the course's own reason text. Otherwise it
        /// clears every run field and gives a fresh CourseProgress, with the gauge back at 100.
        /// </summary>
        public void Begin(AeryCourseDefinition course)
        {
            ActiveCourse = course ?? throw new ArgumentNullException(nameof(course));
            if (!course.IsPlayable)
                throw new InvalidOperationException(course.UnavailableReason);

            Progress = new CourseProgress();
            Trophy = null;
            GaugeValue = 100d;
            StageIndex = 0;
            StageAccumulated = false;
            Passed = false;
            // A course with no record counts as not cleared.
            HadCertificationAtStart = course.Record?.Cleared == true;
            CertificationBadgeEarned = false;
            ResultSelection = 1;
        }

        /// <summary>
        /// Returns false when no course is active, the course is unplayable or the index is outside
        /// 0..StageCount-1; the out entry is then null. On a valid index it moves StageIndex and
        /// reopens accumulation before reading the stage, so a null stage entry still moves
        /// StageIndex but returns false.
        /// </summary>
        public bool TryBeginStage(int stageIndex, out SongLibraryEntry entry)
        {
            entry = null;
            if (ActiveCourse == null || !ActiveCourse.IsPlayable ||
                stageIndex < 0 || stageIndex >= ActiveCourse.StageCount)
                return false;

            StageIndex = stageIndex;
            StageAccumulated = false;
            entry = ActiveCourse.Stages[stageIndex];
            return entry != null;
        }

        /// <summary>
        /// Clamps into 0..100; for example 120 is stored as 100 and -5 as 0.
        /// </summary>
        public void CaptureGauge(double value)
        {
            GaugeValue = Math.Max(0d, Math.Min(100d, value));
        }

        /// <summary>
        /// Returns false if the stage was already added, no run is active or no judgement is given.
        /// The flag is set before AddStage runs, so a repeated call for the same stage adds
        /// nothing.
        /// </summary>
        public bool TryAccumulateStage(RhythmJudgementEngine judgement, bool cleared)
        {
            if (StageAccumulated || Progress == null || judgement == null)
                return false;
            StageAccumulated = true;
            Progress.AddStage(judgement, cleared);
            return true;
        }

        /// <summary>
        /// The badge requires a pass this run and no clear at Begin. A trophy is resolved only on a
        /// pass. If Progress is null, a 100 miss rate and a 0 EX score rate are used. Example:
        /// failing on the third stage, at index 2, reports 3 stages reached.
        /// </summary>
        public AeryCourseResult Complete(bool passed, string modifier)
        {
            Passed = passed;
            CertificationBadgeEarned = passed && !HadCertificationAtStart;
            Trophy = passed
                ? ActiveCourse?.ResolveTrophy(Progress?.MissRate ?? 100d, Progress?.ExScoreRate ?? 0d)
                : null;
            ResultSelection = 1;
            return new AeryCourseResult(
                passed,
                StageIndex + 1,
                Progress,
                Trophy,
                modifier);
        }

        /// <summary>
        /// Leaves SelectedIndex and Status untouched, so the list cursor survives the end of a run.
        /// </summary>
        public void ClearRun()
        {
            ActiveCourse = null;
            Progress = null;
            Trophy = null;
            GaugeValue = 100d;
            StageIndex = 0;
            StageAccumulated = false;
            Passed = false;
            HadCertificationAtStart = false;
            CertificationBadgeEarned = false;
            ResultSelection = 1;
        }

        /// <summary>
        /// Clamps into 0..count-1, with 0 for an empty or negative count.
        /// </summary>
        private static int ClampIndex(int requestedIndex, int count)
        {
            if (count <= 0)
                return 0;
            return Math.Max(0, Math.Min(count - 1, requestedIndex));
        }
    }
}
