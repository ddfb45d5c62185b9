/*
 * Bundles the handlers the session screens call in response to user input. Each menu screen (quick
 * options, pause, game over, results, course results) has one handler for moving the highlighted
 * entry and one for confirming a choice. The loading screen has a cancel handler, and the error
 * screen has retry and home handlers. Every handler is required and fixed at construction.
 */
using System;

namespace ProjectQuint.UI
{
    /// <summary>
    /// Immutable after construction, so screens can keep a reference and call any handler without
    /// checking it first.
    /// </summary>
    public sealed class SessionScreensCallbacks
    {
        public SessionScreensCallbacks(
            Action loadingCancelRequested,
            Action<int> quickOptionsSelectionRequested,
            Action<QuickOptionsUiResult> quickOptionsActionRequested,
            Action<int> pauseSelectionRequested,
            Action<PauseMenuAction> pauseActionRequested,
            Action<int> gameOverSelectionRequested,
            Action<GameOverMenuAction> gameOverActionRequested,
            Action<int> resultsSelectionRequested,
            Action<ResultsMenuAction> resultsActionRequested,
            Action<int> courseResultsSelectionRequested,
            Action<CourseResultMenuAction> courseResultsActionRequested,
            Action errorRetryRequested,
            Action errorHomeRequested)
        {
            // Each argument is checked in turn. The first null throws ArgumentNullException naming
            // that parameter, so no partly filled instance can exist.
            LoadingCancelRequested =
                loadingCancelRequested ?? throw new ArgumentNullException(nameof(loadingCancelRequested));
            QuickOptionsSelectionRequested =
                quickOptionsSelectionRequested ?? throw new ArgumentNullException(nameof(quickOptionsSelectionRequested));
            QuickOptionsActionRequested =
                quickOptionsActionRequested ?? throw new ArgumentNullException(nameof(quickOptionsActionRequested));
            PauseSelectionRequested = pauseSelectionRequested ?? throw new ArgumentNullException(nameof(pauseSelectionRequested));
            PauseActionRequested = pauseActionRequested ?? throw new ArgumentNullException(nameof(pauseActionRequested));
            GameOverSelectionRequested = gameOverSelectionRequested ?? throw new ArgumentNullException(nameof(gameOverSelectionRequested));
            GameOverActionRequested = gameOverActionRequested ?? throw new ArgumentNullException(nameof(gameOverActionRequested));
            ResultsSelectionRequested = resultsSelectionRequested ?? throw new ArgumentNullException(nameof(resultsSelectionRequested));
            ResultsActionRequested = resultsActionRequested ?? throw new ArgumentNullException(nameof(resultsActionRequested));
            CourseResultsSelectionRequested =
                courseResultsSelectionRequested ?? throw new ArgumentNullException(nameof(courseResultsSelectionRequested));
            CourseResultsActionRequested =
                courseResultsActionRequested ?? throw new ArgumentNullException(nameof(courseResultsActionRequested));
            ErrorRetryRequested = errorRetryRequested ?? throw new ArgumentNullException(nameof(errorRetryRequested));
            ErrorHomeRequested = errorHomeRequested ?? throw new ArgumentNullException(nameof(errorHomeRequested));
        }

        /// <summary>
        /// The int handlers receive a row or action index that the screen wants highlighted. The
        /// typed handlers receive the confirmed menu action.
        /// </summary>
        public Action LoadingCancelRequested { get; }
        public Action<int> QuickOptionsSelectionRequested { get; }
        public Action<QuickOptionsUiResult> QuickOptionsActionRequested { get; }
        public Action<int> PauseSelectionRequested { get; }
        public Action<PauseMenuAction> PauseActionRequested { get; }
        public Action<int> GameOverSelectionRequested { get; }
        public Action<GameOverMenuAction> GameOverActionRequested { get; }
        public Action<int> ResultsSelectionRequested { get; }
        public Action<ResultsMenuAction> ResultsActionRequested { get; }
        public Action<int> CourseResultsSelectionRequested { get; }
        public Action<CourseResultMenuAction> CourseResultsActionRequested { get; }
        public Action ErrorRetryRequested { get; }
        public Action ErrorHomeRequested { get; }
    }
}
