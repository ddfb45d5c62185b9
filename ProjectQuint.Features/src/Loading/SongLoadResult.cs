/*
 * Carries one of three load outcomes, built only through the factories: success with a
 * PreparedSong, cancellation, or failure with a title and detail. A success result owns its
 * PreparedSong and disposes it in Dispose unless the caller has taken it with TakePreparedSong
 * first.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using ProjectQuint.Library;
using UnityEngine;

namespace ProjectQuint.Features.Loading
{
    internal sealed class SongLoadResult : IDisposable
    {
        public string ErrorTitle { get; private set; } = string.Empty;
        public string ErrorDetail { get; private set; } = string.Empty;

        private SongLoadResult()
        {
        }

        public bool IsSuccess { get; private set; }
        public bool IsCancelled { get; private set; }
        public PreparedSong PreparedSong { get; private set; }

        /// <summary>
        /// These forward to the prepared song and are null once it is taken or disposed, or when
        /// the load did not succeed; LaneMap falls back to an empty array instead.
        /// </summary>
        public SongLibraryEntry Entry => PreparedSong?.Entry;
        public PlayableChart Chart => PreparedSong?.Chart;
        public Texture2D StageTexture => PreparedSong?.StageTexture;
        public IReadOnlyDictionary<int, PlayableNote> NotesById => PreparedSong?.NotesById;
        public int[] LaneMap => PreparedSong?.LaneMap ?? Array.Empty<int>();

        public static SongLoadResult Success(PreparedSong preparedSong)
        {
            return new SongLoadResult
            {
                IsSuccess = true,
                PreparedSong = preparedSong ?? throw new ArgumentNullException(nameof(preparedSong))
            };
        }

        public static SongLoadResult Cancelled()
        {
            return new SongLoadResult { IsCancelled = true };
        }

        public static SongLoadResult Failed(string title, string detail)
        {
            return new SongLoadResult
            {
                ErrorTitle = title ?? "SONG LOAD FAILED",
                ErrorDetail = detail ?? string.Empty
            };
        }

        // Ownership of the successful preparation is transferred to the caller.
        public PreparedSong TakePreparedSong()
        {
            // After the take, Dispose here no longer touches the song, while IsSuccess stays true.
            var value = PreparedSong;
            PreparedSong = null;
            return value;
        }

        public void Dispose()
        {
            PreparedSong?.Dispose();
            PreparedSong = null;
        }
    }
}
