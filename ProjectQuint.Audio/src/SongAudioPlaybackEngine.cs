/*
 * Plays a chart's audio on Unity AudioSources, in one of two modes. In smooth mode a single
 * premixed clip is scheduled to start at StartDspTime. In reactive mode eight lane sources play
 * key sounds on demand, while background events are scheduled ahead from a sorted timeline.
 * BeginPlayback sets StartDspTime and schedules the first window. Update must then be called
 * repeatedly to schedule each event that enters the one-second horizon, reusing a pool of slots
 * sized ahead of time by PrewarmScheduledSources. PrepareReactivePlayback may run first so that a
 * matching BeginPlayback skips rebuilding the timeline.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using Unity.Profiling;
using UnityEngine;

namespace ProjectQuint.Audio
{
    internal sealed class SongAudioPlaybackEngine : IDisposable
    {
        private static readonly ProfilerMarker ScheduleAudioMarker = new ProfilerMarker("ProjectQuint.Audio.Schedule");

        /// <summary>
        /// How far ahead of the clock, in seconds, events are handed to AudioSource.PlayScheduled.
        /// </summary>
        internal const double SchedulingHorizon = 1.0;
        /// <summary>
        /// An event more than this far behind the clock is skipped instead of played late.
        /// </summary>
        internal const double LateEventDropThresholdSeconds = 0.1;
        /// <summary>
        /// Extra sources created on top of the planned peak, because run-time reservation uses the
        /// clock and clip lengths and may need more slots than the plan.
        /// </summary>
        internal const int ScheduledSourceHeadroom = 8;
        /// <summary>
        /// In Unity a lower priority value is more important, so lane key sounds outrank scheduled
        /// sounds.
        /// </summary>
        private const int KeySoundPriority = 32;
        private const int ScheduledSoundPriority = 96;

        private readonly GameObject _owner;
        private readonly IAudioClock _clock;
        private readonly AudioSource[] _laneSources = new AudioSource[8];
        private readonly AudioSource _premixSource;
        private readonly List<AudioSlot> _scheduledSlots = new List<AudioSlot>();
        private readonly DspReservationPool _scheduledReservations = new DspReservationPool();
        /// <summary>
        /// Sorted timeline for the current reactive playback, with _nextScheduledEvent as the
        /// cursor of the next entry not yet scheduled.
        /// </summary>
        private readonly List<ScheduledAudioEvent> _scheduledEvents = new List<ScheduledAudioEvent>();

        private PlayableChart _chart;
        private AudioAssetStore _assets;
        private int _nextScheduledEvent;
        private bool _usingPremix;
        private bool _disposed;

        public SongAudioPlaybackEngine(GameObject owner, IAudioClock clock)
        {
            _owner = owner ?? throw new ArgumentNullException("owner");
            _clock = clock ?? throw new ArgumentNullException("clock");
            for (int lane = 0; lane < _laneSources.Length; lane++)
                _laneSources[lane] = CreateSource(KeySoundPriority);
            _premixSource = CreateSource(ScheduledSoundPriority);
        }

        public double StartDspTime { get; private set; }
        /// <summary>
        /// Reports 1 in smooth mode because only the premix source is used.
        /// </summary>
        public int ScheduledSourceCount { get { return _usingPremix ? 1 : _scheduledSlots.Count; } }
        public int PendingScheduledEventCount { get { return Math.Max(0, _scheduledEvents.Count - _nextScheduledEvent); } }
        public int DroppedLateEventCount { get; private set; }

        /// <summary>
        /// Builds the reactive timeline and creates its sources ahead of time without starting
        /// playback. StartDspTime stays 0, so Update does nothing until BeginPlayback.
        /// </summary>
        public void PrepareReactivePlayback(PlayableChart chart, AudioAssetStore assets, double leadSeconds = 0.35)
        {
            ThrowIfDisposed();
            if (chart == null) throw new ArgumentNullException("chart");
            if (assets == null) throw new ArgumentNullException("assets");

            Stop();
            _chart = chart;
            _assets = assets;
            _scheduledEvents.AddRange(AudioPlaybackTimeline.Build(chart, reactiveKeySoundsEnabled: true));
            PrewarmScheduledSources(assets, leadSeconds);
        }

        public void BeginPlayback(
            PlayableChart chart,
            AudioAssetStore assets,
            AudioClip premixedClip,
            bool reactiveKeySoundsEnabled,
            double leadSeconds = 0.35)
        {
            ThrowIfDisposed();
            if (chart == null) throw new ArgumentNullException("chart");
            if (assets == null) throw new ArgumentNullException("assets");

            // The prepared timeline is reused only for reactive playback of the same chart and
            // asset store objects, and only if it is not empty.
            bool reusePreparedSchedule = reactiveKeySoundsEnabled &&
                                         ReferenceEquals(_chart, chart) &&
                                         ReferenceEquals(_assets, assets) &&
                                         _scheduledEvents.Count > 0;
            if (!reusePreparedSchedule)
                Stop();
            else
            {
                // Stops sound and rewinds the cursor, but keeps _scheduledEvents and the created
                // slots, unlike Stop.
                for (int i = 0; i < _laneSources.Length; i++)
                    _laneSources[i].Stop();
                _premixSource.Stop();
                for (int i = 0; i < _scheduledSlots.Count; i++)
                    _scheduledSlots[i].Source.Stop();
                _scheduledReservations.Reset();
                _nextScheduledEvent = 0;
                StartDspTime = 0;
                _usingPremix = false;
            }
            DroppedLateEventCount = 0;
            // Assigned after Stop, because Stop clears both fields.
            _chart = chart;
            _assets = assets;
            // Playback starts leadSeconds after the current clock time, giving the first scheduled
            // sounds time to be queued.
            StartDspTime = _clock.CurrentTime + leadSeconds;

            if (!reactiveKeySoundsEnabled)
            {
                // Smooth mode needs a clip that has already been prepared; the reactive timeline
                // is cleared because Update never uses it in this mode.
                if (premixedClip == null)
                    throw new InvalidOperationException("Smooth playback was requested before its single-track mix was prepared.");
                _scheduledEvents.Clear();
                _usingPremix = true;
                _premixSource.clip = premixedClip;
                _premixSource.PlayScheduled(StartDspTime);
                return;
            }

            if (!reusePreparedSchedule)
            {
                _scheduledEvents.AddRange(AudioPlaybackTimeline.Build(chart, reactiveKeySoundsEnabled: true));
                PrewarmScheduledSources(assets, leadSeconds);
            }
            ScheduleAudio(_clock.CurrentTime);
        }

        public void Update()
        {
            // A StartDspTime of 0 means playback has not begun or has been stopped.
            if (_usingPremix || _chart == null || _assets == null || StartDspTime <= 0) return;
            ScheduleAudio(_clock.CurrentTime);
        }

        /// <summary>
        /// Requests are ignored for an out-of-range lane, a blank ID, before assets are set, or
        /// when the clip is not found. PlayOneShot lets repeated hits on one lane overlap.
        /// </summary>
        public void PlayKeySound(string soundId, int lane)
        {
            if (lane < 0 || lane >= _laneSources.Length || string.IsNullOrWhiteSpace(soundId) || _assets == null) return;
            AudioClip clip;
            if (_assets.TryGetClip(soundId, out clip)) _laneSources[lane].PlayOneShot(clip);
        }

        /// <summary>
        /// Clears all playback state but keeps the created AudioSources for later use. Once the
        /// engine is disposed, it does nothing.
        /// </summary>
        public void Stop()
        {
            if (_disposed) return;
            for (int i = 0; i < _laneSources.Length; i++)
                _laneSources[i].Stop();
            _premixSource.Stop();
            _premixSource.clip = null;
            for (int i = 0; i < _scheduledSlots.Count; i++)
            {
                _scheduledSlots[i].Source.Stop();
                _scheduledSlots[i].Source.clip = null;
            }
            _scheduledReservations.Reset();
            _scheduledEvents.Clear();
            _nextScheduledEvent = 0;
            StartDspTime = 0;
            _usingPremix = false;
            _chart = null;
            _assets = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Stop must run before _disposed is set, because Stop returns early on a disposed
            // engine.
            Stop();
            _disposed = true;
            for (int i = 0; i < _laneSources.Length; i++)
                DestroyUnityObject(_laneSources[i]);
            DestroyUnityObject(_premixSource);
            for (int i = 0; i < _scheduledSlots.Count; i++)
                DestroyUnityObject(_scheduledSlots[i].Source);
            _scheduledSlots.Clear();
        }

        internal static bool ShouldDropLateScheduledEvent(double scheduledDspTime, double currentDspTime)
        {
            // For example, with the clock at 10.0, an event due at 9.85 is dropped, while one due
            // at 9.95 is kept.
            return scheduledDspTime < currentDspTime - LateEventDropThresholdSeconds;
        }

        private void ScheduleAudio(double currentDspTime)
        {
            using (ScheduleAudioMarker.Auto())
            {
                double horizon = currentDspTime + SchedulingHorizon;
                // Depends on the timeline being sorted: the first event past the horizon ends this
                // pass.
                while (_nextScheduledEvent < _scheduledEvents.Count)
                {
                    ScheduledAudioEvent scheduledEvent = _scheduledEvents[_nextScheduledEvent];
                    double scheduledDspTime = StartDspTime + scheduledEvent.Time;
                    if (scheduledDspTime > horizon) break;
                    // The cursor moves forward before the checks, so missing-clip and dropped
                    // events are never looked at again.
                    _nextScheduledEvent++;
                    AudioClip clip;
                    if (!_assets.TryGetClip(scheduledEvent.SoundId, out clip)) continue;
                    if (ShouldDropLateScheduledEvent(scheduledDspTime, currentDspTime))
                    {
                        DroppedLateEventCount++;
                        continue;
                    }
                    // A slightly late event is moved to 5 ms from now, so an event due at 9.95
                    // with the clock at 10.0 plays at 10.005.
                    scheduledDspTime = Math.Max(scheduledDspTime, currentDspTime + 0.005);
                    int slotIndex = _scheduledReservations.Reserve(currentDspTime, scheduledDspTime, Math.Max(clip.length, 0.01f));
                    // The pool never has more slots than _scheduledSlots, so a new index can only
                    // equal the list count; a source is then created to match it.
                    if (slotIndex == _scheduledSlots.Count)
                        _scheduledSlots.Add(new AudioSlot(CreateSource(ScheduledSoundPriority)));
                    AudioSlot slot = _scheduledSlots[slotIndex];
                    slot.Source.clip = clip;
                    slot.Source.PlayScheduled(scheduledDspTime);
                }
            }
        }

        /// <summary>
        /// Creates sources up to the planned peak plus headroom. It never removes sources, and adds
        /// no headroom when nothing needs a slot.
        /// </summary>
        private void PrewarmScheduledSources(AudioAssetStore assets, double leadSeconds)
        {
            int requiredSlotCount = ScheduledAudioSourcePlanner.CalculateRequiredSlotCount(
                _scheduledEvents,
                assets.GetClipDurations(),
                SchedulingHorizon,
                Math.Max(leadSeconds, 0));
            if (requiredSlotCount > 0)
                requiredSlotCount += ScheduledSourceHeadroom;
            while (_scheduledSlots.Count < requiredSlotCount)
                _scheduledSlots.Add(new AudioSlot(CreateSource(ScheduledSoundPriority)));
        }

        /// <summary>
        /// Each source is 2D, does not play on awake, and bypasses effects and reverb zones.
        /// </summary>
        private AudioSource CreateSource(int priority)
        {
            AudioSource source = _owner.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0;
            source.priority = priority;
            source.bypassEffects = true;
            source.bypassListenerEffects = true;
            source.bypassReverbZones = true;
            return source;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException("SongAudioPlaybackEngine");
        }

        private static void DestroyUnityObject(UnityEngine.Object target)
        {
            // Unity's overloaded null check also treats destroyed objects as null.
            // DestroyImmediate is used outside play mode, where Destroy is not allowed.
            if (target == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(target);
            else UnityEngine.Object.DestroyImmediate(target);
        }

        private sealed class AudioSlot
        {
            public AudioSlot(AudioSource source) { Source = source; }
            public AudioSource Source { get; }
        }
    }
}
