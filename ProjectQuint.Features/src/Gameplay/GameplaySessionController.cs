/*
 * Runs one rhythm-game play session. LoadChart stores a chart, sizes the lane arrays and indexes
 * notes by id; Start builds a judgement engine and gauge chain and anchors the song clock. Each
 * frame the caller then runs AdvanceClock before EvaluateFrame, and forwards Press, Release and
 * Resume from input. Song time comes from a resilient clock fed with DSP and realtime readings,
 * shifted back by the audio output latency. Judgement results pass through OnJudged into the gauge
 * chain and out through the Judged event, and gauge shifts wait for the next EvaluateFrame to
 * report them. Autoplay and auto-scratch replay presses from a time-sorted event list walked by a
 * forward-only cursor.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Core.Timing;

namespace ProjectQuint.Features.Gameplay
{
    /// <summary>
    /// One clock reading: current DSP time, the DSP time the song started at, realtime, and output
    /// latency. SampleSongTime returns 0 when StartDspTime is not positive.
    /// </summary>
    internal readonly struct GameplayClockSample
    {
        public GameplayClockSample(double currentDspTime, double startDspTime, double currentRealtime, int audioOutputLatencyMilliseconds)
        {
            CurrentDspTime = currentDspTime;
            StartDspTime = startDspTime;
            CurrentRealtime = currentRealtime;
            AudioOutputLatencyMilliseconds = audioOutputLatencyMilliseconds;
        }

        public double CurrentDspTime { get; }
        public double StartDspTime { get; }
        public double CurrentRealtime { get; }
        public int AudioOutputLatencyMilliseconds { get; }
    }

    /// <summary>
    /// Options for Start. RestoredCombo and RestoredMaxCombo go to RestoreCourseCombo, and
    /// RestoredGaugeValue and CourseGaugeProfile go to the gauge chain. AutoScratch is dropped when
    /// AutoPlay is on or the chart has no scratch.
    /// </summary>
    internal readonly struct GameplaySessionStartRequest
    {
        public GameplaySessionStartRequest(
            GaugeMode gaugeType,
            double? restoredGaugeValue = null,
            int restoredCombo = 0,
            int restoredMaxCombo = 0,
            CourseGaugeProfile courseGaugeProfile = CourseGaugeProfile.Lr2,
            bool autoPlay = false,
            bool gaugeFallbackEnabled = false,
            bool autoScratch = false)
        {
            GaugeType = gaugeType;
            RestoredGaugeValue = restoredGaugeValue;
            RestoredCombo = restoredCombo;
            RestoredMaxCombo = restoredMaxCombo;
            CourseGaugeProfile = courseGaugeProfile;
            AutoPlay = autoPlay;
            GaugeFallbackEnabled = gaugeFallbackEnabled;
            AutoScratch = autoScratch;
        }

        public GaugeMode GaugeType { get; }
        public double? RestoredGaugeValue { get; }
        public int RestoredCombo { get; }
        public int RestoredMaxCombo { get; }
        public CourseGaugeProfile CourseGaugeProfile { get; }
        public bool AutoPlay { get; }
        public bool GaugeFallbackEnabled { get; }
        public bool AutoScratch { get; }
    }

    /// <summary>
    /// Owns scene-independent gameplay rules and runtime state. Timing, input,
    /// clock sampling, and song presentation remain injected boundaries.
    /// </summary>
    internal sealed class GameplaySessionController : IDisposable
    {
        private readonly ResilientSongClock _songClock = new ResilientSongClock();
        /// <summary>
        /// Either the caller's dictionary or one built from chart.Notes, where a duplicate Id keeps
        /// the last note. It is used for key sounds, autoplay callbacks and hold-tick flashes.
        /// </summary>
        private IReadOnlyDictionary<int, PlayableNote> _notesById = new Dictionary<int, PlayableNote>();
        private readonly List<AutoPlayEvent> _autoPlayEvents = new List<AutoPlayEvent>();
        /// <summary>
        /// Index of the next unprocessed entry in the sorted _autoPlayEvents. It only moves
        /// forward, so each event fires once.
        /// </summary>
        private int _autoPlayEventCursor;
        /// <summary>
        /// Fallback state seen at the previous AdvanceClock, so ClockFallbackActivated is raised
        /// only on the false-to-true edge.
        /// </summary>
        private bool _previousClockFallbackState;
        private List<LaneKeySoundCandidate>[] _laneKeySounds = Array.Empty<List<LaneKeySoundCandidate>>();
        private GaugeFallbackChain _gaugeChain;
        /// <summary>
        /// Set by RegisterGaugeTransition while judging, and cleared by EvaluateFrame once it has
        /// reported GaugeShifted.
        /// </summary>
        private bool _gaugeShiftPending;

        public GameplaySessionController()
        {
            // Five lanes until a chart is loaded; ConfigureLaneState then resizes the arrays to
            // the chart's lane count.
            LaneHeld = new bool[5];
            LaneFlashTimes = new double[5];
            ResetLaneState();
        }

        public event Action<JudgementResult> Judged;
        public event Action<PlayableNote> AutoPlayNotePressed;
        public PlayableChart Chart { get; private set; }
        public RhythmJudgementEngine Judgement { get; private set; }
        public PlayGauge Gauge => _gaugeChain?.ActiveGauge;
        public GaugeMode LastGaugeShiftFrom { get; private set; }
        public GaugeMode LastGaugeShiftTo { get; private set; }
        public bool[] LaneHeld { get; private set; }
        public double[] LaneFlashTimes { get; private set; }
        public double FrameSongTime { get; private set; }
        public double LastPressSongTime { get; private set; }
        public bool IsActive { get; private set; }
        public bool IsClockFallbackActive => IsActive && _songClock.IsFallbackActive;
        public bool IsAutoPlay { get; private set; }
        public bool IsAutoScratch { get; private set; }
        public bool AllowsRecordCommit => IsActive && !IsAutoPlay;

        public void LoadChart(PlayableChart chart, IReadOnlyDictionary<int, PlayableNote> notesById = null)
        {
            if (chart == null) throw new ArgumentNullException(nameof(chart));
            // Clear also ends any running session and unhooks the old engine, so loading mid-play
            // cannot leave stale judgement state.
            Clear();
            Chart = chart;
            // Missing metadata falls back to 5 lanes; ConfigureLaneState clamps the count to 1..8.
            ConfigureLaneState(chart.Metadata?.TotalLaneCount ?? 5);
            _laneKeySounds = LaneKeySoundResolver.Build(chart, LaneHeld.Length);
            if (notesById != null)
            {
                _notesById = notesById;
                return;
            }
            var loaded = new Dictionary<int, PlayableNote>(chart.Notes.Count);
            foreach (var note in chart.Notes) loaded[note.Id] = note;
            _notesById = loaded;
        }

        public void Start(GameplaySessionStartRequest request, GameplayClockSample clock)
        {
            if (Chart == null) throw new InvalidOperationException("A chart must be loaded before gameplay starts.");
            // Detaches OnJudged from any previous engine so a restart does not apply results to
            // the gauge twice.
            ResetRuntimeState();
            // The suppressMissPenalty lambda reads IsAutoScratch when the engine calls it, so it
            // sees the value assigned further down, not the false left by ResetRuntimeState.
            Judgement = new RhythmJudgementEngine(
                Chart.Notes,
                profile: null,
                laneCount: Chart.Metadata?.TotalLaneCount ?? 5,
                tempoMap: Chart.TempoMap,
                suppressMissPenalty: note => IsAutoScratch && (note?.IsScratch ?? false));
            Judgement.RestoreCourseCombo(request.RestoredCombo, request.RestoredMaxCombo);
            _gaugeChain = new GaugeFallbackChain(
                request.GaugeType,
                Chart.Metadata?.GaugeTotal ?? default,
                Chart.Notes.Count,
                request.GaugeFallbackEnabled,
                request.RestoredGaugeValue,
                request.CourseGaugeProfile);
            Judgement.Judged += OnJudged;
            _songClock.Reset(clock.CurrentDspTime, clock.StartDspTime, clock.CurrentRealtime);
            _previousClockFallbackState = false;
            IsAutoPlay = request.AutoPlay;
            // Auto-scratch applies only without full autoplay and only to charts flagged
            // HasScratch.
            IsAutoScratch = !IsAutoPlay && request.AutoScratch && Chart.Metadata?.HasScratch == true;
            // Must run after IsAutoPlay and IsAutoScratch are set, because it reads both to choose
            // which notes get events.
            PrepareAutoPlayEvents();
            // Reads the clock directly because IsActive is still false here and SampleSongTime
            // would return 0.
            FrameSongTime = ResolveAudibleSongTime(_songClock.CurrentSongTime, clock.AudioOutputLatencyMilliseconds);
            IsActive = true;
        }

        public GameplaySessionSignal AdvanceClock(GameplayClockSample clock)
        {
            if (!IsActive) return GameplaySessionSignal.None;
            FrameSongTime = SampleSongTime(clock);
            // Example: three frames with fallback false, true, true yield None,
            // ClockFallbackActivated, None.
            var signal = !_previousClockFallbackState && _songClock.IsFallbackActive
                ? GameplaySessionSignal.ClockFallbackActivated
                : GameplaySessionSignal.None;
            _previousClockFallbackState = _songClock.IsFallbackActive;
            return signal;
        }

        public GameplaySessionSignal EvaluateFrame(int judgementOffsetMilliseconds)
        {
            if (!IsActive || Judgement == null || Chart == null) return GameplaySessionSignal.None;
            // Autoplay presses up to FrameSongTime are issued before Judgement.Update, so those
            // notes are already pressed when the engine advances to that time.
            if (IsAutoPlay || IsAutoScratch) ProcessAutoPlayEvents(FrameSongTime);
            // Converts the offset from milliseconds to seconds (15 → 0.015). Autoplay always uses
            // 0 so its exact event times are judged unshifted.
            Judgement.Update(FrameSongTime, IsAutoPlay ? 0 : judgementOffsetMilliseconds * 0.001);
            GameplaySessionSignal signal = GameplaySessionSignal.None;
            if (_gaugeShiftPending)
            {
                signal |= GameplaySessionSignal.GaugeShifted;
                _gaugeShiftPending = false;
            }
            if (Gauge?.IsFailed == true) signal |= GameplaySessionSignal.GaugeFailed;
            // The song counts as finished half a second after Chart.Duration, e.g. at 120.5 s for
            // a 120 s chart.
            if (FrameSongTime >= Chart.Duration + 0.5) signal |= GameplaySessionSignal.SongFinished;
            return signal;
        }

        public JudgementResult? Press(int lane, double inputEventTime, double currentInputTime, GameplayClockSample clock, int judgementOffsetMilliseconds)
        {
            // Returns null when inactive or when the lane is outside 0..LaneHeld.Length-1.
            // Auto-scratch lane presses are also ignored, since autoplay events drive that lane.
            if (!IsActive || Judgement == null || lane < 0 || lane >= LaneHeld.Length) return null;
            if (IsAutoScratchLane(lane)) return null;
            LaneHeld[lane] = true;
            // Maps the input event's own timestamp onto a freshly sampled song time rather than
            // FrameSongTime, so input timing is not quantised to the frame.
            double songTime = ResolveInputEventSongTime(inputEventTime, currentInputTime, SampleSongTime(clock));
            LastPressSongTime = songTime;
            var result = Judgement.Press(lane, songTime, judgementOffsetMilliseconds * 0.001);
            // The lane flashes only when the engine returned a judgement for the press.
            if (result.HasValue) LaneFlashTimes[lane] = songTime;
            return result;
        }

        public JudgementResult? Release(int lane, double inputEventTime, double currentInputTime, GameplayClockSample clock)
        {
            if (!IsActive || Judgement == null || lane < 0 || lane >= LaneHeld.Length) return null;
            if (IsAutoScratchLane(lane)) return null;
            LaneHeld[lane] = false;
            return Judgement.Release(lane, ResolveInputEventSongTime(inputEventTime, currentInputTime, SampleSongTime(clock)));
        }

        public void Resume(GameplayClockSample clock, IReadOnlyList<bool> physicallyHeldLanes)
        {
            if (!IsActive || Judgement == null) return;
            // Turns the audible FrameSongTime back into raw clock time before reanchoring. For
            // example, 1.200 s with 30 ms latency gives 1.230 s, so play resumes at the paused
            // frame.
            _songClock.Reanchor(
                RestoreRawSongTime(FrameSongTime, clock.AudioOutputLatencyMilliseconds),
                clock.CurrentDspTime,
                clock.CurrentRealtime);
            _previousClockFallbackState = false;
            if (IsAutoPlay) return;
            if (physicallyHeldLanes == null) return;
            // A lane held before the pause but no longer physically held gets a Release at
            // FrameSongTime. The &= only clears, so a lane pressed during the pause is not marked
            // held, and lanes beyond the list count as not held.
            for (int lane = 0; lane < LaneHeld.Length; lane++)
            {
                if (IsAutoScratchLane(lane)) continue;
                bool physicalHeld = lane < physicallyHeldLanes.Count && physicallyHeldLanes[lane];
                if (LaneHeld[lane] && !physicalHeld) Judgement.Release(lane, FrameSongTime);
                LaneHeld[lane] &= physicalHeld;
            }
        }

        public double SampleSongTime(GameplayClockSample clock)
        {
            if (!IsActive || clock.StartDspTime <= 0) return 0;
            return ResolveAudibleSongTime(
                _songClock.Sample(clock.CurrentDspTime, clock.StartDspTime, clock.CurrentRealtime),
                clock.AudioOutputLatencyMilliseconds);
        }

        public bool TryGetLoadedNote(int noteId, out PlayableNote note)
        {
            return _notesById.TryGetValue(noteId, out note);
        }

        public bool TryResolvePressedKeySound(int lane, JudgementResult? result, out string soundId)
        {
            soundId = string.Empty;
            if (IsAutoScratchLane(lane)) return false;
            // A note's own SoundId wins. Otherwise the lane's candidate list is resolved at
            // LastPressSongTime.
            if (result.HasValue && _notesById.TryGetValue(result.Value.NoteId, out var note) && !string.IsNullOrWhiteSpace(note.SoundId))
            {
                soundId = note.SoundId;
                return true;
            }
            return lane >= 0
                && lane < _laneKeySounds.Length
                && LaneKeySoundResolver.TryResolve(_laneKeySounds[lane], LastPressSongTime, out soundId);
        }

        public void Clear()
        {
            ResetRuntimeState();
            Chart = null;
            _notesById = new Dictionary<int, PlayableNote>();
            _laneKeySounds = Array.Empty<List<LaneKeySoundCandidate>>();
        }

        public void Dispose()
        {
            Clear();
            // Dropping subscribers lets handlers be collected and stops callbacks after disposal.
            Judged = null;
            AutoPlayNotePressed = null;
        }

        internal static double ResolveInputEventSongTime(double inputEventTime, double currentInputTime, double currentSongTime)
        {
            return ResilientSongClock.ResolveInputEventSongTime(inputEventTime, currentInputTime, currentSongTime);
        }

        internal static double ResolveAudibleSongTime(double rawSongTime, int audioOutputLatencyMilliseconds)
        {
            // Negative latency is treated as zero. For example, 2.000 s raw with 45 ms latency is
            // 1.955 s audible.
            return rawSongTime - Math.Max(0, audioOutputLatencyMilliseconds) * 0.001;
        }

        internal static double RestoreRawSongTime(double audibleSongTime, int audioOutputLatencyMilliseconds)
        {
            return audibleSongTime + Math.Max(0, audioOutputLatencyMilliseconds) * 0.001;
        }

        internal static double ResolveGameplayRenderSongTime(bool isGameplay, double currentSongTime, double frozenSongTime)
        {
            return isGameplay ? currentSongTime : frozenSongTime;
        }

        private void OnJudged(JudgementResult result)
        {
            // Hold ticks and penalty-suppressed results skip the gauge and only refresh their
            // note's lane flash at FrameSongTime. Every result is still forwarded through Judged.
            if (!result.IsHoldTick && !result.SuppressGameplayPenalty)
                RegisterGaugeTransition(_gaugeChain?.Apply(result) ?? GaugeTransition.None);
            else if (_notesById.TryGetValue(result.NoteId, out var note) && note.Lane >= 0 && note.Lane < LaneFlashTimes.Length)
                LaneFlashTimes[note.Lane] = FrameSongTime;
            Judged?.Invoke(result);
        }

        private void ResetRuntimeState()
        {
            if (Judgement != null) Judgement.Judged -= OnJudged;
            Judgement = null;
            _gaugeChain = null;
            _gaugeShiftPending = false;
            LastGaugeShiftFrom = default;
            LastGaugeShiftTo = default;
            FrameSongTime = 0;
            LastPressSongTime = 0;
            IsActive = false;
            IsAutoPlay = false;
            IsAutoScratch = false;
            _autoPlayEventCursor = 0;
            _autoPlayEvents.Clear();
            _previousClockFallbackState = false;
            ResetLaneState();
        }

        private void RegisterGaugeTransition(GaugeTransition transition)
        {
            if (!transition.Changed) return;
            // From is kept from the first shift since the last report, and To from the latest, so
            // shifts A→B then B→C before EvaluateFrame report A→C.
            if (!_gaugeShiftPending) LastGaugeShiftFrom = transition.From;
            LastGaugeShiftTo = transition.To;
            _gaugeShiftPending = true;
        }

        private void ResetLaneState()
        {
            Array.Clear(LaneHeld, 0, LaneHeld.Length);
            // -10 s places every lane's last flash well before song time 0.
            for (int i = 0; i < LaneFlashTimes.Length; i++) LaneFlashTimes[i] = -10;
        }

        private void ConfigureLaneState(int laneCount)
        {
            // Clamps to 1..8, e.g. 10 becomes 8 and 0 becomes 1. When the sizes already match, the
            // existing arrays are kept and cleared only by the earlier ResetLaneState.
            laneCount = Math.Max(1, Math.Min(8, laneCount));
            if (LaneHeld?.Length == laneCount && LaneFlashTimes?.Length == laneCount) return;
            LaneHeld = new bool[laneCount];
            LaneFlashTimes = new double[laneCount];
            ResetLaneState();
        }

        private void PrepareAutoPlayEvents()
        {
            _autoPlayEventCursor = 0;
            _autoPlayEvents.Clear();
            // Parsed as (neither mode) || no chart; in either case the list stays empty.
            if (!IsAutoPlay && !IsAutoScratch || Chart == null) return;
            foreach (var note in Chart.Notes)
            {
                // With only auto-scratch, non-scratch notes get no events; full autoplay covers
                // every note.
                if (!IsAutoPlay && !note.IsScratch) continue;
                _autoPlayEvents.Add(new AutoPlayEvent(note.StartTime, note.Lane, note.Id, false));
                // Long notes also get a release event at EndTime so the lane stays held until
                // then.
                if (note.IsLong) _autoPlayEvents.Add(new AutoPlayEvent(note.EndTime, note.Lane, note.Id, true));
            }
            _autoPlayEvents.Sort(AutoPlayEvent.Compare);
        }

        private void ProcessAutoPlayEvents(double songTime)
        {
            // The 1e-6 s tolerance keeps an event timed exactly at the frame from being deferred
            // by floating-point rounding.
            while (_autoPlayEventCursor < _autoPlayEvents.Count && _autoPlayEvents[_autoPlayEventCursor].Time <= songTime + 0.000001)
            {
                var autoEvent = _autoPlayEvents[_autoPlayEventCursor++];
                if (autoEvent.Lane < 0 || autoEvent.Lane >= LaneHeld.Length) continue;
                if (autoEvent.Release)
                {
                    LaneHeld[autoEvent.Lane] = false;
                    // In auto-scratch mode a release only clears LaneHeld; the engine is never
                    // told of the press or release.
                    if (IsAutoPlay) Judgement.Release(autoEvent.Lane, autoEvent.Time);
                    continue;
                }
                LaneHeld[autoEvent.Lane] = true;
                // Auto-scratch never calls Judgement.Press. Its scratch notes rely on the
                // suppressed miss penalty, and this path only drives hold state, flash and
                // AutoPlayNotePressed.
                if (IsAutoScratch)
                {
                    LaneFlashTimes[autoEvent.Lane] = autoEvent.Time;
                    if (_notesById.TryGetValue(autoEvent.NoteId, out var scratchNote))
                    {
                        AutoPlayNotePressed?.Invoke(scratchNote);
                        // Tap notes drop the hold at once; long notes stay held until their
                        // release event.
                        if (!scratchNote.IsLong) LaneHeld[autoEvent.Lane] = false;
                    }
                    else LaneHeld[autoEvent.Lane] = false;
                    continue;
                }
                // Autoplay presses use a zero offset at the event's exact time. A null result
                // means no note was hit, so the lane is released.
                var result = Judgement.Press(autoEvent.Lane, autoEvent.Time, 0);
                if (result.HasValue)
                {
                    LaneFlashTimes[autoEvent.Lane] = autoEvent.Time;
                    if (_notesById.TryGetValue(result.Value.NoteId, out var note))
                    {
                        AutoPlayNotePressed?.Invoke(note);
                        if (!note.IsLong) LaneHeld[autoEvent.Lane] = false;
                    }
                }
                else LaneHeld[autoEvent.Lane] = false;
            }
        }

        private bool IsAutoScratchLane(int lane)
        {
            // Lane 0 is treated as the scratch lane when auto-scratch is on.
            return IsAutoScratch && Chart?.Metadata?.HasScratch == true && lane == 0;
        }

        private readonly struct AutoPlayEvent
        {
            public AutoPlayEvent(double time, int lane, int noteId, bool release)
            {
                Time = time;
                Lane = lane;
                NoteId = noteId;
                Release = release;
            }

            public double Time { get; }
            public int Lane { get; }
            public int NoteId { get; }
            public bool Release { get; }

            /// <summary>
            /// Orders events by time, then releases before presses at equal times, then by lane and
            /// note id. A long note ending where another starts on the same lane therefore releases
            /// before the new press.
            /// </summary>
            public static int Compare(AutoPlayEvent left, AutoPlayEvent right)
            {
                int byTime = left.Time.CompareTo(right.Time);
                if (byTime != 0) return byTime;
                if (left.Release != right.Release) return left.Release ? -1 : 1;
                int byLane = left.Lane.CompareTo(right.Lane);
                return byLane != 0 ? byLane : left.NoteId.CompareTo(right.NoteId);
            }
        }
    }
}
