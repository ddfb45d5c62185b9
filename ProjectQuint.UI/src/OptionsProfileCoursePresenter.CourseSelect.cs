/*
 * Builds and refreshes the course select screen. BuildCourseSelect looks up the named elements
 * under _courseRoot once and wires the buttons, so it must run before UpdateCourseSelect. Each
 * click changes nothing here: it starts from EmptyCourseResult, sets one field and hands the
 * result to _courseResultRequested. The handler then decides what changes and calls
 * UpdateCourseSelect again. UpdateCourseSelect redraws everything from its arguments: the header
 * with the course count, one reused row per course with its lamp, the clamped selection, the
 * selected course's detail from DescribeCourse, and the modifier, speed and status lines.
 */
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Progression;
using ProjectQuint.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// Course select: the active table's courses with their clear lamps, the selected course's
    /// stages and record, the lane modifier, the note speed and the status line.
    /// </summary>
    public sealed partial class OptionsProfileCoursePresenter
    {
        /// <summary>
        /// Reused across updates: SyncRows grows or shrinks this list to the course count, so row i
        /// always shows courses[i].
        /// </summary>
        private readonly List<ListRow> _courseRows = new List<ListRow>();
        private PlayerCapsuleView _courseProfileCapsule;
        private Label _courseProvider;
        private VisualElement _courseList;
        private Label _courseDetail;
        private Label _courseModifier;
        private Label _courseSpeed;
        private Label _courseStatus;
        private Button _coursePlay;

        private void BuildCourseSelect()
        {
            _courseProfileCapsule = PlayerCapsuleView.Create(Require<VisualElement>(_courseRoot, "course-player-capsule-host"), _multilingualFont, _displayFont);
            _courseProvider = Require<Label>(_courseRoot, "course-provider");
            _courseList = Require<VisualElement>(_courseRoot, "course-list");
            _courseDetail = Require<Label>(_courseRoot, "course-detail");
            _courseModifier = Require<Label>(_courseRoot, "course-modifier");
            _courseSpeed = Require<Label>(_courseRoot, "course-speed");
            _courseStatus = Require<Label>(_courseRoot, "course-status");
            // The button does not know the current modifier; it only asks for a toggle, and the
            // new modifier comes back through UpdateCourseSelect.
            Require<Button>(_courseRoot, "course-mirror").clicked += () =>
            {
                CourseSelectUiResult result = EmptyCourseResult();
                result.ToggleMirror = true;
                _courseResultRequested(result);
            };
            // Speed buttons send only a delta of one tenth either way; the resulting speed arrives
            // later as noteSpeed.
            Require<Button>(_courseRoot, "course-speed-down").clicked += () => RequestCourseSpeed(-0.1f);
            Require<Button>(_courseRoot, "course-speed-up").clicked += () => RequestCourseSpeed(0.1f);
            _coursePlay = Require<Button>(_courseRoot, "course-play");
            _coursePlay.clicked += () =>
            {
                CourseSelectUiResult result = EmptyCourseResult();
                result.Play = true;
                _courseResultRequested(result);
            };
            Require<Button>(_courseRoot, "course-back").clicked += () =>
            {
                CourseSelectUiResult result = EmptyCourseResult();
                result.Back = true;
                _courseResultRequested(result);
            };
        }

        public void UpdateCourseSelect(
            IReadOnlyList<AeryCourseDefinition> courses,
            string providerDisplayName,
            int selectedIndex,
            LaneModifier modifier,
            float noteSpeed,
            string status,
            ProfileProgressSnapshot profile)
        {
            _courseProfileCapsule.Update(profile);
            // A null course list is drawn as an empty one.
            int count = courses?.Count ?? 0;
            // For provider "X" and 12 courses the header reads "X COURSES  //  12"; a blank
            // provider gives "COURSES  //  12".
            SetText(_courseProvider, (string.IsNullOrWhiteSpace(providerDisplayName) ? "COURSES" : providerDisplayName + " COURSES") + "  //  " + count);
            // The row click callback gets the clicked row's index and asks for it to become the
            // selection.
            SyncRows(_courseList, _courseRows, count, "course-row-", index =>
            {
                CourseSelectUiResult result = EmptyCourseResult();
                result.SelectedIndex = index;
                _courseResultRequested(result);
            });
            // An out-of-range selection is clamped rather than rejected: 9 with 4 courses gives 3,
            // -2 gives 0. An empty list gives -1, so no row is highlighted and the detail stays
            // empty.
            int selected = count == 0 ? -1 : Mathf.Clamp(selectedIndex, 0, count - 1);
            for (int index = 0; index < count; index++)
            {
                AeryCourseDefinition course = courses[index];
                ListRow row = _courseRows[index];
                // The lamp is created on a row's first use, named after the row, and kept on later
                // updates; only its state changes.
                if (row.Lamp == null)
                {
                    row.Lamp = CourseClearLampView.Create(row.Root.name + "-lamp");
                    row.Slot.Add(row.Lamp);
                    SetShown(row.Slot, true);
                }

                // course?.Record lets a null entry still resolve a lamp state instead of throwing.
                CourseClearLampView.SetState(row.Lamp, CourseClearLampView.Resolve(course?.Record));
                // A null entry shows a placeholder line; unplayable courses show their reason in
                // place of READY.
                SetText(row.Text, course == null
                    ? "UNKNOWN COURSE"
                    : course.DisplayName + "  //  " + course.StageCount + " STAGES  //  " +
                        (course.IsPlayable ? "READY" : course.UnavailableReason));
                row.Root.EnableInClassList(SelectedClassName, index == selected);
            }

            // selected >= 0 implies count > 0, so courses is not null here.
            AeryCourseDefinition current = selected >= 0 ? courses[selected] : null;
            SetText(_courseDetail, current == null ? string.Empty : DescribeCourse(current));
            // The mirror note is added only when a selected course disallows mirror; the modifier
            // itself is still shown as set.
            SetText(_courseModifier, "MODIFIER  " + (modifier == LaneModifier.Off ? "OFF" : modifier.ToString().ToUpperInvariant()) +
                (current != null && !current.AllowsMirror ? "  //  MIRROR NOT ALLOWED" : string.Empty));
            // One decimal place, so a speed of 3 reads "SPEED  3.0".
            SetText(_courseSpeed, "SPEED  " + noteSpeed.ToString("0.0"));
            SetText(_courseStatus, status);
            // Play is hidden when there are no courses, since there is nothing to start.
            SetShown(_coursePlay, count > 0);
        }

        private void RequestCourseSpeed(float delta)
        {
            CourseSelectUiResult result = EmptyCourseResult();
            result.SpeedDelta = delta;
            _courseResultRequested(result);
        }

        /// <summary>
        /// Builds the detail text line by line: name with optional version and key mode, then the
        /// record summary, then one line per stage, then the unavailable reason if the course
        /// cannot be played.
        /// </summary>
        private static string DescribeCourse(AeryCourseDefinition course)
        {
            var text = new System.Text.StringBuilder();
            text.Append(course.DisplayName);
            if (!string.IsNullOrEmpty(course.Version))
            {
                text.Append("  //  ").Append(course.Version);
            }

            if (course.ResolvedKeyCount > 0)
            {
                text.Append("  //  ").Append(RatingRules.KeyModeLabel(course.ResolvedKeyCount, course.ResolvedHasScratch));
            }

            AeryCourseRecord record = course.Record;
            // A null record and a record without plays both read "NOT PLAYED". Otherwise, e.g.,
            // "CLEARED  //  3 / 5 CLEARS  //  BEST STAGE 4  //  97.25%", with the trophy name
            // appended when present.
            text.Append('\n').Append(record?.HasRecord == true
                ? (record.Cleared ? "CLEARED" : "NOT CLEARED") + "  //  " + record.ClearCount + " / " + record.PlayCount + " CLEARS  //  BEST STAGE " +
                    record.BestStageReached + "  //  " + record.BestAccuracyPercent.ToString("0.00") + "%" +
                    (string.IsNullOrEmpty(record.BestTrophyName) ? string.Empty : "  //  " + record.BestTrophyName)
                : "NOT PLAYED");
            // The loop runs to StageCount, not the array length, so a stage missing from Stages
            // (or a null Stages) shows "MISSING CHART"; stages are numbered from 1.
            for (int stage = 0; stage < course.StageCount; stage++)
            {
                SongLibraryEntry song = course.Stages != null && stage < course.Stages.Length ? course.Stages[stage] : null;
                text.Append('\n').Append("STAGE ").Append(stage + 1).Append("  ").Append(song?.DisplayTitle ?? "MISSING CHART");
            }

            if (!course.IsPlayable)
            {
                text.Append('\n').Append(course.UnavailableReason);
            }

            return text.ToString();
        }
    }
}
