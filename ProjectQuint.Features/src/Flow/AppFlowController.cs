/*
 * AppMode lists the screens the app can show, and AppFlowController holds the current one with
 * each screen's cursor and text. The Begin methods reset their screen's cursor state before
 * switching Mode, so each screen opens at its first row. TransitionTo only switches Mode. Loading
 * is entered through BeginLoading and updated in place by ReportLoading, and ShowError stores its
 * text before switching to Error.
 */
using System;

namespace ProjectQuint.Features.Flow
{
    /// <summary>
    /// Mode starts at the first member, StartupAttribution, because an unset enum property holds 0.
    /// </summary>
    internal enum AppMode
    {
        StartupAttribution,
        TorraVanBranding,
        Home,
        PackSelect,
        PackImport,
        DifficultyTableSetup,
        Options,
        Scanning,
        Library,
        CourseSelect,
        QuickOptions,
        Loading,
        Gameplay,
        Paused,
        GameOver,
        Results,
        CourseResults,
        Error
    }

    /// <summary>
    /// Has no checks on which transitions are allowed: any mode can follow any other.
    /// </summary>
    internal sealed class AppFlowController
    {
        public AppMode Mode { get; private set; }
        public string Status { get; set; } = string.Empty;
        public string ErrorTitle { get; private set; } = string.Empty;
        public string ErrorDetail { get; private set; } = string.Empty;
        public string LoadingTitle { get; private set; } = string.Empty;
        public string LoadingDetail { get; private set; } = string.Empty;
        public int LoadingCurrent { get; private set; }
        public int LoadingTotal { get; private set; }
        /// <summary>
        /// Never negative, because BeginLoading clamps it to 0 or more; it is 0 when the caller
        /// passes no time.
        /// </summary>
        public double LoadingEnteredRealtime { get; private set; }
        public int HomeSelection { get; set; }
        public int PackSelection { get; set; }
        public OptionsCategory OptionsCategory { get; set; }
        public int OptionsSelectedRow { get; set; }
        /// <summary>
        /// BeginOptions resets this to 4 on every entry to Options.
        /// </summary>
        public int OptionsInputKeyCount { get; set; } = 4;
        /// <summary>
        /// Holds -1 until set; BeginOptions puts it back to -1.
        /// </summary>
        public int RebindLane { get; set; } = -1;
        public int QuickOptionsSelectedRow { get; set; }
        public int PauseSelection { get; set; }
        public int GameOverSelection { get; set; }

        /// <summary>
        /// Returns false on the two intro screens even when the counter is enabled.
        /// </summary>
        public static bool ShouldShowFpsCounter(AppMode mode, bool enabled) =>
            enabled && mode != AppMode.StartupAttribution && mode != AppMode.TorraVanBranding;

        /// <summary>
        /// Does not touch any cursor or text, unlike the Begin methods.
        /// </summary>
        public void TransitionTo(AppMode mode) { Mode = mode; }

        public void BeginOptions()
        {
            RebindLane = -1;
            OptionsCategory = OptionsCategory.Gameplay;
            OptionsSelectedRow = 0;
            OptionsInputKeyCount = 4;
            TransitionTo(AppMode.Options);
        }
        public void BeginQuickOptions()
        {
            QuickOptionsSelectedRow = 0;
            TransitionTo(AppMode.QuickOptions);
        }

        public void BeginPause()
        {
            PauseSelection = 0;
            TransitionTo(AppMode.Paused);
        }

        public void BeginGameOver()
        {
            GameOverSelection = 0;
            TransitionTo(AppMode.GameOver);
        }

        /// <summary>
        /// Null text becomes empty, the progress counts restart at 0, and a negative time is stored
        /// as 0.
        /// </summary>
        public void BeginLoading(string title, string detail, double enteredRealtime = 0d)
        {
            LoadingTitle = title ?? string.Empty;
            LoadingDetail = detail ?? string.Empty;
            LoadingCurrent = 0;
            LoadingTotal = 0;
            LoadingEnteredRealtime = Math.Max(0d, enteredRealtime);
            TransitionTo(AppMode.Loading);
        }

        /// <summary>
        /// Does not change Mode and does not check current against total, so the caller must keep
        /// them consistent.
        /// </summary>
        public void ReportLoading(string detail, int current, int total)
        {
            LoadingDetail = detail ?? string.Empty;
            LoadingCurrent = current;
            LoadingTotal = total;
        }

        /// <summary>
        /// Null text becomes empty, so the error screen always has strings to draw.
        /// </summary>
        public void ShowError(string title, string detail)
        {
            ErrorTitle = title ?? string.Empty;
            ErrorDetail = detail ?? string.Empty;
            TransitionTo(AppMode.Error);
        }
    }
}
