/*
 * Keeps the per-play state around the results screen: clear flag, previous record, commit outcome
 * or save error, menu selection and a short outro banner phase. BeginPlayback starts each play
 * with a fresh event id and reset outcome; BeginResults, or BeginGameplayOutro which calls it,
 * captures the end of play, and CompleteGameplayOutro then restarts the results timer.
 * TryMarkRecorded guards against recording one play twice, and Clear resets everything including
 * the event id.
 */
using System;
using ProjectQuint.Core.Progression;
using ProjectQuint.Library;
using ProjectQuint.Persistence;

namespace ProjectQuint.Features.Results
{
    internal sealed class ResultSessionController
    {
        /// <summary>
        /// Minimum outro time in realtime seconds, checked by GameplayOutroComplete.
        /// </summary>
        public const double GameplayOutroDurationSeconds = 0.90;

        public bool SongCleared { get; private set; }
        /// <summary>
        /// Reset to 1 on results and on Clear; ToggleSelection flips it between 0 and 1.
        /// </summary>
        public int Selection { get; set; } = 1;
        public bool CurrentPlayRecorded { get; private set; }
        public SongPlayRecord PreviousRecord { get; private set; }
        public ProfileProgressUpdate ProfileUpdate { get; private set; }
        public RatingUpdate RatingUpdate { get; private set; }
        public double EnteredRealtime { get; private set; }
        public long PlayedUtcTicks { get; private set; }
        public string CurrentPlayEventId { get; private set; } = string.Empty;
        public string RecordSaveError { get; private set; } = string.Empty;
        public bool GameplayOutroActive { get; private set; }
        public double GameplayOutroEnteredRealtime { get; private set; }
        public GameplayCompletionOutcome GameplayCompletion { get; private set; }

        public void BeginPlayback()
        {
            SongCleared = false;
            CurrentPlayRecorded = false;
            // The "N" format gives 32 hex digits without hyphens, a new id for each play.
            CurrentPlayEventId = Guid.NewGuid().ToString("N");
            ProfileUpdate = default;
            RatingUpdate = default;
            RecordSaveError = string.Empty;
            GameplayOutroActive = false;
            GameplayOutroEnteredRealtime = 0.0;
            GameplayCompletion = default;
        }

        public void BeginResults(
            SongPlayRecord previousRecord,
            bool songCleared,
            double enteredRealtime)
        {
            PreviousRecord = previousRecord;
            SongCleared = songCleared;
            EnteredRealtime = enteredRealtime;
            // The play time is stamped when results begin, not when playback started.
            PlayedUtcTicks = DateTime.UtcNow.Ticks;
            Selection = 1;
        }

        public void BeginGameplayOutro(
            SongPlayRecord previousRecord,
            bool songCleared,
            GameplayCompletionOutcome completion,
            double enteredRealtime)
        {
            BeginResults(previousRecord, songCleared, enteredRealtime);
            GameplayCompletion = completion;
            // Only the outro start is clamped to zero; EnteredRealtime keeps the raw value until
            // CompleteGameplayOutro.
            GameplayOutroEnteredRealtime = Math.Max(0.0, enteredRealtime);
            // With no banner to show the outro stays inactive, so GameplayOutroComplete returns
            // false.
            GameplayOutroActive = completion.HasPresentation;
        }

        /// <summary>
        /// True once 0.90 s have passed: entered at 2.0 and polled at 2.95 gives 0.95, which
        /// completes.
        /// </summary>
        public bool GameplayOutroComplete(double realtime) =>
            GameplayOutroActive &&
            realtime - GameplayOutroEnteredRealtime >= GameplayOutroDurationSeconds;

        public void CompleteGameplayOutro(double resultsEnteredRealtime)
        {
            GameplayOutroActive = false;
            GameplayOutroEnteredRealtime = 0.0;
            GameplayCompletion = default;
            EnteredRealtime = Math.Max(0.0, resultsEnteredRealtime);
        }

        /// <summary>
        /// Only the clear flag changes; recording state and the event id are kept.
        /// </summary>
        public void BeginGameOver()
        {
            SongCleared = false;
        }

        public bool TryMarkRecorded()
        {
            // The first call per play returns true and later ones false until BeginPlayback or
            // Clear resets the flag.
            if (CurrentPlayRecorded)
                return false;

            CurrentPlayRecorded = true;
            return true;
        }

        public void SetCommitOutcome(PlayCommitOutcome outcome)
        {
            ProfileUpdate = outcome.Profile;
            RatingUpdate = outcome.Rating;
            RecordSaveError = string.Empty;
        }

        public void SetCommitFailure(string error)
        {
            ProfileUpdate = default;
            RatingUpdate = default;
            // Blank errors fall back to a default message; others are trimmed.
            RecordSaveError = string.IsNullOrWhiteSpace(error)
                ? "LOCAL RECORD COULD NOT BE SAVED"
                : error.Trim();
        }

        public void ToggleSelection()
        {
            Selection = 1 - Selection;
        }

        public void Clear()
        {
            SongCleared = false;
            CurrentPlayRecorded = false;
            CurrentPlayEventId = string.Empty;
            PreviousRecord = null;
            ProfileUpdate = default;
            RatingUpdate = default;
            RecordSaveError = string.Empty;
            EnteredRealtime = 0.0;
            PlayedUtcTicks = 0L;
            Selection = 1;
            GameplayOutroActive = false;
            GameplayOutroEnteredRealtime = 0.0;
            GameplayCompletion = default;
        }
    }
}
