/*
 * Holds everything loaded for one song (library entry, chart, notes keyed by id, lane map, audio
 * backend, BGA system, stage texture and a Unity root object) and owns the disposable parts of it.
 * State moves only forward here: TryCommit turns Prepared into Committed, and Dispose turns any
 * state into Disposed and releases audio, BGA, texture and root. AttachStageTexture is accepted
 * only while the state is Prepared.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Audio;
using ProjectQuint.Core.Charts;
using ProjectQuint.Library;
using ProjectQuint.Video;
using UnityEngine;

namespace ProjectQuint.Features.Loading
{
    internal sealed class PreparedSong : IDisposable
    {
        private GameObject _resourceRoot;

        public PreparedSong(
            SongLibraryEntry entry,
            PlayableChart chart,
            IReadOnlyDictionary<int, PlayableNote> notesById,
            int[] laneMap,
            ISongAudioBackend audio,
            BmsBgaSystem bga,
            GameObject resourceRoot)
        {
            // Every constructor argument is required; the stage texture is the only resource
            // attached afterwards.
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            Chart = chart ?? throw new ArgumentNullException(nameof(chart));
            NotesById = notesById ?? throw new ArgumentNullException(nameof(notesById));
            LaneMap = laneMap ?? throw new ArgumentNullException(nameof(laneMap));
            Audio = audio ?? throw new ArgumentNullException(nameof(audio));
            Bga = bga ?? throw new ArgumentNullException(nameof(bga));
            _resourceRoot = resourceRoot ?? throw new ArgumentNullException(nameof(resourceRoot));
        }

        public SongLibraryEntry Entry { get; }
        public PlayableChart Chart { get; }
        public IReadOnlyDictionary<int, PlayableNote> NotesById { get; }
        public int[] LaneMap { get; }
        public ISongAudioBackend Audio { get; private set; }
        public BmsBgaSystem Bga { get; private set; }
        public Texture2D StageTexture { get; private set; }
        public PreparedSongState State { get; private set; }

        public bool IsDisposed => State == PreparedSongState.Disposed;

        public void AttachStageTexture(Texture2D texture)
        {
            if (State != PreparedSongState.Prepared)
                throw new InvalidOperationException("Stage texture can only be attached while a song is being prepared.");

            // Replacing a different texture destroys the old one so it is not leaked, while
            // attaching the same texture again leaves it alone.
            if (StageTexture != null && StageTexture != texture)
                DestroyUnityObject(StageTexture);
            StageTexture = texture;
        }

        public bool TryCommit()
        {
            if (State != PreparedSongState.Prepared)
                return false;

            // A second call finds Committed and returns false, so the root is renamed once.
            State = PreparedSongState.Committed;
            if (_resourceRoot != null)
                _resourceRoot.name = $"Active Song Resources - {Chart.Metadata.Title}";
            return true;
        }

        public void Dispose()
        {
            if (State == PreparedSongState.Disposed)
                return;

            // State and fields are cleared before anything is released, so a repeated Dispose
            // returns early and the properties stop exposing released objects even if a release
            // throws.
            State = PreparedSongState.Disposed;
            var audio = Audio;
            var bga = Bga;
            var texture = StageTexture;
            var root = _resourceRoot;
            Audio = null;
            Bga = null;
            StageTexture = null;
            _resourceRoot = null;

            // The nested finally blocks make sure BGA, texture and root are still released when an
            // earlier Dispose throws; that exception then propagates after cleanup.
            try
            {
                audio?.Dispose();
            }
            finally
            {
                try
                {
                    bga?.Dispose();
                }
                finally
                {
                    DestroyUnityObject(texture);
                    DestroyUnityObject(root);
                }
            }
        }

        internal GameObject ResourceRoot => _resourceRoot;

        private static void DestroyUnityObject(UnityEngine.Object target)
        {
            // Unity's overloaded null check also covers objects that are already destroyed.
            // Destroy is deferred and only allowed in play mode, so DestroyImmediate is used
            // outside it.
            if (target == null)
                return;
            if (UnityEngine.Application.isPlaying)
                UnityEngine.Object.Destroy(target);
            else
                UnityEngine.Object.DestroyImmediate(target);
        }
    }
}
