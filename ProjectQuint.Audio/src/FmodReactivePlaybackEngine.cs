/*
 * Schedules a chart's background audio against the FMOD context clock and plays player-triggered
 * keysounds immediately, tracking every channel it starts as a Voice. Prepare builds the timeline
 * and keeps the sound bank, and Begin fixes StartDspTime. Each Update prunes finished voices and
 * schedules events up to SchedulingHorizonSeconds ahead through the _nextBackgroundEvent cursor.
 * Pause stops voices scheduled for the future and rewinds the cursor so that Resume can reschedule
 * them. Channels that FMOD reports as invalid or stolen are treated as finished rather than as
 * errors.
 */
using System;
using System.Collections.Generic;
using FMOD;
using ProjectQuint.Core.Charts;

namespace ProjectQuint.Audio
{
    internal sealed class FmodReactivePlaybackEngine
    {
        /// <summary>
        /// An event is handed to FMOD once its song time is within this many seconds of the current
        /// song time.
        /// </summary>
        internal const double SchedulingHorizonSeconds = 1.0;
        /// <summary>
        /// Events whose time is already more than this far in the past are skipped and counted in
        /// DroppedLateEventCount.
        /// </summary>
        internal const double LateEventDropThresholdSeconds = 0.1;
        /// <summary>
        /// Events due sooner than this are scheduled this far ahead instead of at their exact clock
        /// time.
        /// </summary>
        private const double MinimumScheduleLeadSeconds = 0.005;
        /// <summary>
        /// PlayKeySound accepts lanes 0 through 7 only.
        /// </summary>
        private const int LaneCount = 8;
        private readonly FmodCoreAudioContext _context;
        /// <summary>
        /// The scheduling loop stops at the first event past the horizon, so it relies on this list
        /// being in ascending Time order.
        /// </summary>
        private readonly List<ScheduledAudioEvent> _backgroundEvents =
            new List<ScheduledAudioEvent>();
        private readonly List<Voice> _voices = new List<Voice>();
        private FmodReactiveSoundBank _bank;
        /// <summary>
        /// Index of the next event not yet scheduled. Pause can move it backwards.
        /// </summary>
        private int _nextBackgroundEvent;
        private bool _prepared;
        private bool _running;
        private bool _paused;
        public FmodReactivePlaybackEngine(
            FmodCoreAudioContext context)
        {
            _context = context
                ?? throw new ArgumentNullException(nameof(context));
        }
        public double StartDspTime { get; private set; }
        public int ActiveVoiceCount => _voices.Count;
        /// <summary>
        /// Counts the events not yet handed to FMOD; Math.Max keeps the result from going negative.
        /// </summary>
        public int PendingEventCount =>
            Math.Max(0, _backgroundEvents.Count - _nextBackgroundEvent);
        public int DroppedLateEventCount { get; private set; }
        public void Prepare(
            PlayableChart chart,
            FmodReactiveSoundBank bank)
        {
            if (chart == null)
            {
                throw new ArgumentNullException(nameof(chart));
            }
            if (bank == null || !bank.IsReady)
            {
                throw new InvalidOperationException(
                    "FMOD reactive sound bank is not ready.");
            }
            // Clear stops every voice and drops the old timeline before the new one is built.
            Clear();
            _bank = bank;
            _backgroundEvents.AddRange(AudioPlaybackTimeline.Build(
                chart,
                reactiveKeySoundsEnabled: true));
            _prepared = true;
        }
        /// <summary>
        /// Restarts from the first event and resets the drop count. It then runs one scheduling
        /// pass at once, so events within the first horizon are queued before the first Update.
        /// </summary>
        public void Begin(double leadSeconds)
        {
            if (!_prepared || _bank == null || !_bank.IsReady)
            {
                throw new InvalidOperationException(
                    "FMOD reactive playback was not prepared.");
            }
            StopVoices();
            _nextBackgroundEvent = 0;
            DroppedLateEventCount = 0;
            _paused = false;
            _running = true;
            ulong rawStartClock = _context.ScheduleAfter(leadSeconds);
            StartDspTime = _context.LogicalTimeForRawClock(rawStartClock);
            ScheduleBackgroundEvents();
        }
        public void Update()
        {
            PruneFinishedVoices();
            if (!_running || _paused)
            {
                return;
            }
            ScheduleBackgroundEvents();
        }
        /// <summary>
        /// Invalid lanes, unknown IDs and calls while paused or stopped are silently ignored. The
        /// sound plays at once rather than scheduled, and it is stored with event index -1 and a
        /// NaN time because it belongs to no timeline event.
        /// </summary>
        public void PlayKeySound(string soundId, int lane)
        {
            if (!_running || _paused || lane < 0 || lane >= LaneCount
                || string.IsNullOrWhiteSpace(soundId)
                || _bank == null
                || !_bank.TryGet(soundId, out FmodReactiveSoundAsset asset))
            {
                return;
            }
            Channel channel = _context.PlayImmediate(asset.Sound);
            _voices.Add(new Voice(channel, true, -1, double.NaN));
        }
        /// <summary>
        /// Example: the cursor is at 10, and voices for events 8 and 9 are scheduled after the
        /// current song time. Both are stopped and removed, and the cursor rewinds to 8. Reactive
        /// voices and background voices that are already sounding are paused in place, and a voice
        /// whose channel has expired is dropped.
        /// </summary>
        public void Pause()
        {
            if (!_running || _paused)
            {
                return;
            }
            double songTime = _context.CurrentTime - StartDspTime;
            int rewindTo = _nextBackgroundEvent;
            for (int index = _voices.Count - 1; index >= 0; index--)
            {
                Voice voice = _voices[index];
                if (!voice.Reactive && voice.ScheduledSongTime > songTime)
                {
                    StopVoice(voice.Channel);
                    rewindTo = Math.Min(
                        rewindTo,
                        voice.EventIndex);
                    _voices.RemoveAt(index);
                    continue;
                }
                if (!TrySetPaused(voice.Channel, true))
                {
                    _voices.RemoveAt(index);
                }
            }
            _nextBackgroundEvent = rewindTo;
            _paused = true;
        }
        /// <summary>
        /// Unpauses the surviving voices, dropping any whose channel has expired, and then
        /// schedules the rewound events against the current clock.
        /// </summary>
        public void Resume()
        {
            if (!_running || !_paused)
            {
                return;
            }
            for (int index = _voices.Count - 1; index >= 0; index--)
            {
                if (!TrySetPaused(_voices[index].Channel, false))
                {
                    _voices.RemoveAt(index);
                }
            }
            _paused = false;
            ScheduleBackgroundEvents();
        }
        /// <summary>
        /// Keeps the timeline and the bank, so Begin can run again without calling Prepare.
        /// </summary>
        public void StopPlayback()
        {
            StopVoices();
            _nextBackgroundEvent = 0;
            DroppedLateEventCount = 0;
            StartDspTime = 0.0;
            _running = false;
            _paused = false;
        }
        /// <summary>
        /// After this call, Prepare must run again before Begin will succeed.
        /// </summary>
        public void Clear()
        {
            StopPlayback();
            _backgroundEvents.Clear();
            _bank = null;
            _prepared = false;
        }
        /// <summary>
        /// Example: StartDspTime is 10.0 and the current time is 12.5, so the horizon song time is
        /// 3.5. An event at 3.2 is scheduled at clock 13.2. One at 2.45 (clock 12.45) is late but
        /// within 0.1 s, so it plays 5 ms from now. One at 2.3 (12.3, before 12.4) is dropped.
        /// Events whose sound is not in the bank are consumed without being counted.
        /// </summary>
        private void ScheduleBackgroundEvents()
        {
            double currentContextTime = _context.CurrentTime;
            double horizonSongTime = currentContextTime
                - StartDspTime
                + SchedulingHorizonSeconds;
            while (_nextBackgroundEvent < _backgroundEvents.Count)
            {
                int index = _nextBackgroundEvent;
                ScheduledAudioEvent scheduledEvent = _backgroundEvents[index];
                if (scheduledEvent.Time > horizonSongTime)
                {
                    break;
                }
                _nextBackgroundEvent++;
                if (!_bank.TryGet(
                        scheduledEvent.SoundId,
                        out FmodReactiveSoundAsset asset))
                {
                    continue;
                }
                double eventContextTime = StartDspTime
                    + scheduledEvent.Time;
                if (eventContextTime
                    < currentContextTime
                        - LateEventDropThresholdSeconds)
                {
                    DroppedLateEventCount++;
                    continue;
                }
                ulong rawTime = eventContextTime
                    <= currentContextTime
                        + MinimumScheduleLeadSeconds
                    ? _context.ScheduleAfter(
                        MinimumScheduleLeadSeconds)
                    : _context.RawClockForLogicalTime(eventContextTime);
                Channel channel = _context.PlayScheduledAt(
                    asset.Sound,
                    rawTime);
                _voices.Add(new Voice(
                    channel,
                    false,
                    index,
                    scheduledEvent.Time));
            }
        }
        /// <summary>
        /// Removes voices that are no longer playing. Expired handles are removed quietly, while
        /// any other query failure is first passed to FmodCoreAudioContext.Check.
        /// </summary>
        private void PruneFinishedVoices()
        {
            for (int index = _voices.Count - 1; index >= 0; index--)
            {
                RESULT result = _voices[index].Channel.isPlaying(
                    out bool playing);
                if (result == RESULT.OK && playing)
                {
                    continue;
                }
                if (result != RESULT.OK && !IsExpiredChannel(result))
                {
                    FmodCoreAudioContext.Check(
                        result,
                        "query reactive playback channel");
                }
                _voices.RemoveAt(index);
            }
        }
        private void StopVoices()
        {
            foreach (Voice voice in _voices)
            {
                StopVoice(voice.Channel);
            }
            _voices.Clear();
        }
        private static void StopVoice(Channel channel)
        {
            RESULT result = channel.stop();
            if (result != RESULT.OK && !IsExpiredChannel(result))
            {
                FmodCoreAudioContext.Check(
                    result,
                    "stop reactive playback channel");
            }
        }
        /// <summary>
        /// Returns false when the channel has expired, so callers drop that voice instead of
        /// keeping a dead handle.
        /// </summary>
        private static bool TrySetPaused(
            Channel channel,
            bool paused)
        {
            RESULT result = channel.setPaused(paused);
            if (result == RESULT.OK)
            {
                return true;
            }
            if (IsExpiredChannel(result))
            {
                return false;
            }
            FmodCoreAudioContext.Check(
                result,
                paused
                    ? "pause reactive playback channel"
                    : "resume reactive playback channel");
            return false;
        }
        private static bool IsExpiredChannel(RESULT result)
        {
            return result == RESULT.ERR_INVALID_HANDLE
                || result == RESULT.ERR_CHANNEL_STOLEN;
        }
        /// <summary>
        /// For background voices, EventIndex and ScheduledSongTime tell Pause which events to
        /// rewind. Reactive voices carry -1 and NaN in these fields and are never rewound.
        /// </summary>
        private readonly struct Voice
        {
            public Voice(
                Channel channel,
                bool reactive,
                int eventIndex,
                double scheduledSongTime)
            {
                Channel = channel;
                Reactive = reactive;
                EventIndex = eventIndex;
                ScheduledSongTime = scheduledSongTime;
            }
            public Channel Channel { get; }
            public bool Reactive { get; }
            public int EventIndex { get; }
            public double ScheduledSongTime { get; }
        }
    }
}
