/*
 * Tests AppFlowController as a plain state object, with no scene or audio: each test sets fields,
 * calls one method and reads the fields back. Each Begin method switches Mode and resets only its
 * own menu's cursor. Loading starts from blank values and stores progress as given. Errors replace
 * a null title with an empty string, and the FPS counter follows the mode and an enabled flag.
 */
using System;
using ProjectQuint.Features.Flow;
using Xunit;

namespace ProjectQuint.Tests.Features
{
    public class AppFlowControllerTests
    {
        [Theory]
        [InlineData(nameof(AppFlowController.BeginOptions))]
        [InlineData(nameof(AppFlowController.BeginQuickOptions))]
        [InlineData(nameof(AppFlowController.BeginPause))]
        [InlineData(nameof(AppFlowController.BeginGameOver))]
        public void EachBeginReopensItsMenuAtTheFirstRow(string begin)
        {
            // Every cursor starts non-zero so that a reset to zero, or to -1 for the rebind lane,
            // is visible. The switch below maps the method name to its delegate and the mode it
            // should enter.
            var flow = new AppFlowController
            {
                OptionsCategory = OptionsCategory.Audio,
                OptionsSelectedRow = 3,
                OptionsInputKeyCount = 7,
                RebindLane = 2,
                QuickOptionsSelectedRow = 4,
                PauseSelection = 2,
                GameOverSelection = 1,
                HomeSelection = 5,
            };
            (Action open, AppMode mode) = begin switch
            {
                nameof(AppFlowController.BeginOptions) => ((Action)flow.BeginOptions, AppMode.Options),
                nameof(AppFlowController.BeginQuickOptions) => (flow.BeginQuickOptions, AppMode.QuickOptions),
                nameof(AppFlowController.BeginPause) => (flow.BeginPause, AppMode.Paused),
                _ => (flow.BeginGameOver, AppMode.GameOver),
            };

            open();

            Assert.Equal(mode, flow.Mode);
            // For Options the expected reset is row 0, the Gameplay category, four input keys and
            // no rebind lane (-1). For the other three menus these keep the values set above.
            Assert.Equal(mode == AppMode.Options ? 0 : 3, flow.OptionsSelectedRow);
            Assert.Equal(mode == AppMode.Options ? OptionsCategory.Gameplay : OptionsCategory.Audio, flow.OptionsCategory);
            Assert.Equal(mode == AppMode.Options ? 4 : 7, flow.OptionsInputKeyCount);
            Assert.Equal(mode == AppMode.Options ? -1 : 2, flow.RebindLane);
            Assert.Equal(mode == AppMode.QuickOptions ? 0 : 4, flow.QuickOptionsSelectedRow);
            Assert.Equal(mode == AppMode.Paused ? 0 : 2, flow.PauseSelection);
            Assert.Equal(mode == AppMode.GameOver ? 0 : 1, flow.GameOverSelection);
            // Only the menu being opened is reset.
            Assert.Equal(5, flow.HomeSelection);
        }

        [Fact]
        public void LoadingStartsFromNothingAndReportsProgressAsGiven()
        {
            var flow = new AppFlowController();
            // Leftover progress from an earlier load, so the test can show that BeginLoading
            // clears it.
            flow.ReportLoading("old", 5, 9);

            // A null detail and a negative start time come back as an empty string and 0.0, per
            // the tuple check below.
            flow.BeginLoading("LOADING", null, -3.0);

            Assert.Equal(AppMode.Loading, flow.Mode);
            Assert.Equal(("LOADING", string.Empty, 0, 0, 0.0),
                (flow.LoadingTitle, flow.LoadingDetail, flow.LoadingCurrent, flow.LoadingTotal, flow.LoadingEnteredRealtime));

            // Current exceeds total here and is stored unclamped, while the title given to
            // BeginLoading is kept.
            flow.ReportLoading("Loading keysound 01", 12, 10);
            Assert.Equal(("LOADING", "Loading keysound 01", 12, 10), (flow.LoadingTitle, flow.LoadingDetail, flow.LoadingCurrent, flow.LoadingTotal));
            Assert.Equal(AppMode.Loading, flow.Mode);
        }

        [Fact]
        public void ErrorsNeverShowNullAndTheFpsCounterHidesOnTheLogoScreens()
        {
            var flow = new AppFlowController();

            // A null title is stored as an empty string, so the error screen never shows null.
            flow.ShowError(null, "detail");

            Assert.Equal(AppMode.Error, flow.Mode);
            Assert.Equal((string.Empty, "detail"), (flow.ErrorTitle, flow.ErrorDetail));
            // Both logo screens hide the counter even when it is enabled; gameplay shows it only
            // when the flag is true.
            Assert.False(AppFlowController.ShouldShowFpsCounter(AppMode.StartupAttribution, true));
            Assert.False(AppFlowController.ShouldShowFpsCounter(AppMode.TorraVanBranding, true));
            Assert.True(AppFlowController.ShouldShowFpsCounter(AppMode.Gameplay, true));
            Assert.False(AppFlowController.ShouldShowFpsCounter(AppMode.Gameplay, false));
        }
    }
}
