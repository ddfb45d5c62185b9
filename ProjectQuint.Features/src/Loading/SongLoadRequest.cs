/*
 * Mutable set of inputs for one song load: the library entry, the lane modifier with its random
 * seed, reactive key sounds, the BGA playback mode, and a callback reporting whether cancellation
 * was requested.
 */
using System;
using ProjectQuint.Core.Charts;
using ProjectQuint.Library;
using ProjectQuint.Settings;

namespace ProjectQuint.Features.Loading
{
    internal sealed class SongLoadRequest
    {
        public SongLibraryEntry Entry { get; set; }
        public LaneModifier LaneModifier { get; set; }
        public int LaneRandomSeed { get; set; }
        public bool ReactiveKeySoundsEnabled { get; set; }
        public BgaPlaybackMode BgaPlaybackMode { get; set; }
        /// <summary>
        /// Full plays video; every mode except Black still shows the stage image.
        /// </summary>
        public bool BgaEnabled => BgaPlaybackMode == BgaPlaybackMode.Full;
        public bool StageImageEnabled => BgaPlaybackMode != BgaPlaybackMode.Black;
        public Func<bool> CancellationRequested { get; set; }
    }
}
