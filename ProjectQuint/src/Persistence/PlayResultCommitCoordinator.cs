/*
 * Commits a finished play in a set order: the event is written to a pending file first, then song
 * records, clear lamp and player progression are updated, and the pending files are deleted only
 * after all of that returns. If a run stops before the delete, TryResume loads the pending event
 * and runs Commit again on the song whose chart id matches. Ratings are read before and after the
 * updates so the outcome can report both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProjectQuint.Core.Progression;
using ProjectQuint.Library;
using UnityEngine;

namespace ProjectQuint.Persistence
{
    [Serializable]
    internal sealed class PendingPlayCommitDocument
    {
        /// <summary>
        /// The loader accepts only this exact schema, a matching rules version and a non-blank
        /// event id. Any other pending file is treated as absent.
        /// </summary>
        public const int CurrentSchemaVersion = 2;
        public int SchemaVersion = CurrentSchemaVersion;
        public PlayResultEvent PlayEvent = new PlayResultEvent();
    }

    internal sealed class PlayResultCommitCoordinator
    {
        private const int SupportedRulesVersion = 2;

        private readonly AtomicJsonFile<PendingPlayCommitDocument> _pendingFile;
        private readonly SongRecordRepository _songRecords;
        private readonly PlayerProgressionRepository _progression;

        /// <summary>
        /// Null arguments fall back to the shared repositories and the default pending path.
        /// </summary>
        public PlayResultCommitCoordinator(
            string pendingPath = null,
            SongRecordRepository songRecords = null,
            PlayerProgressionRepository progression = null,
            Action<string> logWarning = null)
        {
            _songRecords = songRecords ?? SongRecordRepository.Shared;
            _progression = progression ?? PlayerProgressionRepository.Shared;
            _pendingFile = new AtomicJsonFile<PendingPlayCommitDocument>(
                pendingPath ?? PersistencePaths.PendingPlayCommit,
                document => document != null
                    && document.SchemaVersion == PendingPlayCommitDocument.CurrentSchemaVersion
                    && document.PlayEvent != null
                    && document.PlayEvent.RulesVersion == SupportedRulesVersion
                    && !string.IsNullOrWhiteSpace(document.PlayEvent.EventId),
                logWarning ?? (message => Debug.LogWarning(message)));
        }

        /// <summary>
        /// Rejects a null entry, a null event or a blank event id before anything is written. The
        /// event is modified in place: its rating rules are normalized and its ChartId is set from
        /// the entry, so TryResume can find the song later.
        /// </summary>
        public PlayCommitOutcome Commit(SongLibraryEntry entry, PlayResultEvent playEvent)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (playEvent == null) throw new ArgumentNullException(nameof(playEvent));
            if (string.IsNullOrWhiteSpace(playEvent.EventId))
            {
                throw new ArgumentException("A play event ID is required.", nameof(playEvent));
            }

            playEvent.NormalizeRatingRules();
            playEvent.ChartId = ChartIdentityResolver.Resolve(entry).Value;
            // The event is saved before any record write, so a failure in the steps below leaves
            // it on disk for TryResume.
            _pendingFile.Save(new PendingPlayCommitDocument { PlayEvent = playEvent });

            // The previous rating is read before the writes and the current one after, so the
            // outcome shows the change this play made. Ineligible plays get default summaries.
            RatingSummary previous = RatingFor(playEvent);
            _songRecords.RecordPlay(entry, SongPlayResult.FromEvent(playEvent));
            _songRecords.RecordClearLamp(entry, NormalizeLamp(playEvent.ClearLamp));
            ProfileProgressUpdate profile = _progression.Record(playEvent);
            RatingSummary current = RatingFor(playEvent);
            // Reached only if all three writes returned. An exception before this leaves the
            // pending file in place.
            ClearPending();

            return new PlayCommitOutcome(profile, new RatingUpdate(
                playEvent.RatingEligible,
                playEvent.PlayRating,
                previous,
                current));
        }

        /// <summary>
        /// Returns false when there is no valid pending file, or when no song in the list resolves
        /// to its chart id; in both cases the pending file stays.
        /// </summary>
        public bool TryResume(IReadOnlyList<SongLibraryEntry> songs, out PlayCommitOutcome outcome)
        {
            outcome = default;
            if (!_pendingFile.TryLoad(out PendingPlayCommitDocument pending, out _))
            {
                return false;
            }

            // The stored ChartId is trimmed and lowercased, then compared ordinally with each
            // song's resolved id.
            string chartId = (pending.PlayEvent.ChartId ?? string.Empty).Trim().ToLowerInvariant();
            SongLibraryEntry song = (songs ?? Array.Empty<SongLibraryEntry>()).FirstOrDefault(item =>
                item != null &&
                string.Equals(ChartIdentityResolver.Resolve(item).Value, chartId, StringComparison.Ordinal));
            if (song == null)
            {
                return false;
            }

            // Replays through Commit, which saves the event again and clears it on success.
            outcome = Commit(song, pending.PlayEvent);
            return true;
        }

        private RatingSummary RatingFor(PlayResultEvent playEvent)
        {
            return playEvent.RatingEligible
                ? _songRecords.CalculateRating(
                    playEvent.ProviderId,
                    playEvent.ProviderDisplayName,
                    playEvent.KeyCount,
                    playEvent.HasScratch)
                : default;
        }

        /// <summary>
        /// Deletes the pending file, its backup and a ".tmp" sibling, so no copy of the event is
        /// left for a later TryResume.
        /// </summary>
        private void ClearPending()
        {
            DeleteIfPresent(_pendingFile.Path);
            DeleteIfPresent(_pendingFile.BackupPath);
            DeleteIfPresent(_pendingFile.Path + ".tmp");
        }

        private static void DeleteIfPresent(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// An integer that is not a defined SongClearLamp value becomes None rather than an unnamed
        /// enum value.
        /// </summary>
        private static SongClearLamp NormalizeLamp(int value)
        {
            return Enum.IsDefined(typeof(SongClearLamp), value)
                ? (SongClearLamp)value
                : SongClearLamp.None;
        }
    }
}
