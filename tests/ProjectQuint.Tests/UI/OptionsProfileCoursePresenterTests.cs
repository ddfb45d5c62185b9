/*
 * Drives OptionsProfileCoursePresenter through its options, profile and course-select screens. It
 * checks what a player sees and what each click reports. The presenter is built with one callback
 * per screen that appends to _options, _profile or _courses, so every handled click becomes one
 * result in its list, and the tests read those lists in order. Screens are shown with the
 * Set…Visible calls and filled with the Update… calls. They are then read or clicked by element
 * name through StandInPanels, which finds visible elements only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Progression;
using ProjectQuint.Features.Flow;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using ProjectQuint.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace ProjectQuint.Tests.UI
{
    public class OptionsProfileCoursePresenterTests : IDisposable
    {
        private readonly TempHome _home = new TempHome();
        private readonly GameObject _owner = new GameObject("ProjectQuint Test Owner");
        private readonly List<OptionsUiResult> _options = new List<OptionsUiResult>();
        private readonly List<ProfileModalUiResult> _profile = new List<ProfileModalUiResult>();
        private readonly List<CourseSelectUiResult> _courses = new List<CourseSelectUiResult>();
        private readonly OptionsProfileCoursePresenter _presenter;

        public OptionsProfileCoursePresenterTests()
        {
            // The List Add method groups turn each raised result straight into a list entry, so a
            // list's count equals the number of clicks the presenter handled on that screen.
            _presenter = new OptionsProfileCoursePresenter(_owner, _options.Add, _profile.Add, _courses.Add);
        }

        public void Dispose()
        {
            // Teardown runs in reverse of setup: presenter first, then the player loop state, then
            // the temporary HOME, which was the first field created.
            _presenter.Dispose();
            StandInPlayerLoop.Reset();
            _home.Dispose();
        }

        [Fact]
        public void OptionsShowTheRowsOfTheCategoryAndAClickRaisesThatRowsChange()
        {
            // Nothing named options-rows is visible before SetOptionsVisible is called.
            Assert.Null(StandInPanels.FindVisible("options-rows"));
            _presenter.SetOptionsVisible(true);
            // Display is category 4 and row 2 is the resolution row, so that category button and
            // that row carry the pq-selected class.
            UpdateOptions(OptionsCategory.Display, 2);

            Assert.Equal("DISPLAY", Text("options-category-4"));
            Assert.True(StandInPanels.FindVisible("options-category-4").ClassListContains("pq-selected"));
            Assert.Equal("RESOLUTION", Text("options-row-label-2"));
            // The shown value comes from the FullHd mode passed by the UpdateOptions helper, and
            // row 7's 35% from the helper's 35.
            Assert.Equal("1920 x 1080", Text("options-row-value-2"));
            Assert.Equal("ON", Text("options-row-value-1"));
            Assert.Equal("35%", Text("options-row-value-7"));
            Assert.True(StandInPanels.FindVisible("options-row-2").ClassListContains("pq-selected"));

            // Five clicks on five different controls; each raises exactly one OptionsUiResult, in
            // click order.
            Assert.True(StandInPanels.Click("options-row-increase-2"));
            Assert.True(StandInPanels.Click("options-row-1"));
            Assert.True(StandInPanels.Click("options-row-decrease-7"));
            Assert.True(StandInPanels.Click("options-category-3"));
            Assert.True(StandInPanels.Click("options-back"));
            Assert.Equal(5, _options.Count);
            // An increase click reports a step of +1, not the resolution it leads to.
            Assert.Equal(1, _options[0].ResolutionDelta);
            // Fields the click did not set keep the host's "no change" values.
            Assert.Equal(-1, _options[0].SelectedCategory);
            Assert.Equal(-1, _options[0].MasterVolumePercent);
            Assert.Equal(-1, _options[0].RebindLane);
            Assert.True(_options[1].ToggleVSync);
            // Row 7 is reported as a delta, one decrease being -5 percent.
            Assert.Equal(-5, _options[2].BackgroundDimDeltaPercent);
            // A category button reports the index it stands for, Audio being 3.
            Assert.Equal((int)OptionsCategory.Audio, _options[3].SelectedCategory);
            Assert.True(_options[4].Back);

            // Hiding the screen takes the rows out of the visible set again.
            _presenter.SetOptionsVisible(false);
            Assert.Null(StandInPanels.FindVisible("options-rows"));
        }

        [Fact]
        public void MasterVolumeStepsFromTheShownValueAndNeverReportsBelowZero()
        {
            _presenter.SetOptionsVisible(true);
            // Audio row 0 is master volume; 80 is passed instead of the helper's default 70, so
            // the two values can be told apart.
            UpdateOptions(OptionsCategory.Audio, 0, masterVolumePercent: 80);
            Assert.Equal("80%", Text("options-row-value-0"));
            Assert.True(StandInPanels.Click("options-row-decrease-0"));
            // Unlike the dim row, volume reports the new absolute value: 80 minus one step gives
            // 79.
            Assert.Equal(79, _options.Last().MasterVolumePercent);

            // -1 would read as "no change" to the host, so a step below zero stays at zero.
            UpdateOptions(OptionsCategory.Audio, 0, masterVolumePercent: 0);
            Assert.True(StandInPanels.Click("options-row-decrease-0"));
            Assert.Equal(0, _options.Last().MasterVolumePercent);
        }

        [Fact]
        public void OpenCalibrationHidesTheRowsAndOffersApplyOnlyForAnApplicableResult()
        {
            _presenter.SetOptionsVisible(true);
            // A calibration in its Result phase replaces the latency rows. The result line is
            // built from the 34 and the STABLE label, and the first of the two trailing flags
            // being true is what offers the apply button.
            UpdateOptions(OptionsCategory.Latency, 3, calibration: new AudioSyncCalibrationViewState(
                AudioSyncCalibrationViewPhase.Result, "Speakers", 20, 28, 28, 34, "STABLE", true, false));

            Assert.Null(StandInPanels.FindVisible("options-rows"));
            Assert.Equal("RECOMMENDED 34 MS  //  STABLE", Text("calibration-result"));
            Assert.True(StandInPanels.Click("calibration-apply"));
            Assert.True(_options.Last().ApplyAudioSyncCalibration);

            UpdateOptions(OptionsCategory.Latency, 3, calibration: new AudioSyncCalibrationViewState(
                AudioSyncCalibrationViewPhase.Result, "Speakers", 20, 28, 28, 34, "UNSTABLE", false, false));
            // With that flag false the apply button is not shown at all, leaving retry as the
            // clickable choice.
            Assert.Null(StandInPanels.FindVisible("calibration-apply"));
            Assert.True(StandInPanels.Click("calibration-retry"));
            Assert.True(_options.Last().RetryAudioSyncCalibration);

            // Without a calibration state the panel is gone and the rows return, row 3 showing the
            // calibration label.
            UpdateOptions(OptionsCategory.Latency, 3);
            Assert.Null(StandInPanels.FindVisible("audio-sync-calibration"));
            Assert.Equal("AUDIO SYNC CALIBRATION", Text("options-row-label-3"));
        }

        [Fact]
        public void CourseSelectListsTheCoursesAndAClickSelectsOrStartsOne()
        {
            var courses = new List<AeryCourseDefinition>
            {
                new AeryCourseDefinition { name = "Dan 1", md5 = new[] { "a", "b" } },
                new AeryCourseDefinition { name = "Dan 2", md5 = new[] { "c" } }
            };
            _presenter.SetCourseVisible(true);
            // The header is the provider label plus the course count, and each row starts with the
            // course name and its stage count, one stage per md5 entry.
            _presenter.UpdateCourseSelect(courses, "AERY", 0, LaneModifier.Off, 4.5f, "UP / DOWN SELECT", default);

            Assert.Equal("AERY COURSES  //  2", Text("course-provider"));
            // Dan 2 lists one md5, so it reads 1 STAGES; the rest of the row text is not checked.
            Assert.StartsWith("Dan 2  //  1 STAGES  //  ", Text("course-row-1-text"));
            Assert.True(StandInPanels.FindVisible("course-row-0").ClassListContains("pq-selected"));
            Assert.Equal("SPEED  4.5", Text("course-speed"));

            // A row click only selects (Play false). The play button then starts without moving
            // the selection, so its SelectedIndex is the -1 no-change value.
            Assert.True(StandInPanels.Click("course-row-1"));
            Assert.True(StandInPanels.Click("course-play"));
            Assert.Equal(2, _courses.Count);
            Assert.Equal(1, _courses[0].SelectedIndex);
            Assert.False(_courses[0].Play);
            Assert.True(_courses[1].Play);
            Assert.Equal(-1, _courses[1].SelectedIndex);
        }

        [Fact]
        public void ProfileCollectionRowReportsItsColumnAndIndex()
        {
            var keyModes = new[]
            {
                new CollectionGroupSummary("5k", "5KEY", 4, 2, 1, 1, 0, 0),
                new CollectionGroupSummary("7k", "7KEY", 2, 1, 0, 1, 0, 0)
            };
            // Only the key-mode group list is filled; the other parts of the snapshot are default
            // or null.
            var collection = new ProfileCollectionSnapshot(default, null, keyModes, null);
            _presenter.SetProfileVisible(true);
            _presenter.UpdateProfile(default, default, collection, ProfileCourseSnapshot.Empty, 2, 0, 1, 0, 1,
                new[] { 0, 1, 0 }, Array.Empty<SongLibraryEntry>(), 0);

            // The 7KEY summary has 2 entries with 1 cleared: 1 / 2 gives 50.0%, printed with one
            // decimal.
            Assert.Equal("7KEY  //  1 / 2 CLEARED  //  50.0%", Text("profile-row-1-text"));
            // Clicking row 1 reports its column and index while the tab stays at -1; closing
            // raises a separate result.
            Assert.True(StandInPanels.Click("profile-row-1"));
            Assert.True(StandInPanels.Click("profile-close"));
            Assert.Equal(1, _profile[0].SelectedCollectionColumn);
            Assert.Equal(1, _profile[0].SelectedCollectionIndex);
            Assert.Equal(-1, _profile[0].SelectedTab);
            Assert.True(_profile[1].Close);
        }

        /// <summary>
        /// Fills every options argument with fixed values, so each test varies only the category,
        /// selected row, master volume and calibration state.
        /// </summary>
        private void UpdateOptions(
            OptionsCategory category,
            int selectedRow,
            int masterVolumePercent = 70,
            AudioSyncCalibrationViewState calibration = default)
        {
            _presenter.UpdateOptions(
                4.3f, 0, 20, masterVolumePercent, true, AudioDspBufferProfile.Balanced,
                "Speakers", "48 kHz", "256 SAMPLES", string.Empty, false,
                "CACHE EMPTY", false, "READY", false, false, false, Array.Empty<PackCacheUiEntry>(), 0,
                FrameLimitMode.Fps144, DisplayResolutionMode.FullHd, WindowMode.Windowed, false,
                BgaPlaybackMode.Full, BgaDisplayMode.Full, true, 35,
                GameplaySkin.IceBlue, default, default, true,
                category, selectedRow, 5, InputPollingRate.Hz1000, string.Empty,
                new[] { "S", "D", "SPACE", "K", "L", "", "" }, "SPACE", "LSHIFT",
                -1, "PROFILE ARCHIVE READY", "NOT CHECKED", false, default, calibration);
        }

        /// <summary>
        /// Fails the test when no visible text element has the name, instead of returning null.
        /// </summary>
        private static string Text(string name)
        {
            var element = StandInPanels.FindVisible(name) as TextElement;
            Assert.NotNull(element);
            return element.text;
        }
    }
}
