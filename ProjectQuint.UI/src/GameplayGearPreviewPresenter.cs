/*
 * Runs a looping demo of the gameplay gear: a seeded ten-note pattern replays every 9 seconds
 * through a judgement engine, drawn by playfield and HUD presenters. SetVisible(true) must come
 * before Update. The first Update normalizes the lane count and builds the pattern, lane arrays
 * and engine, and later Updates rebuild them when the lane count changes. PressLane and
 * ReleaseLane feed input into the same engine at the current loop time. Both presenters are
 * recreated whenever the screen size changes.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Settings;
using UnityEngine;

namespace ProjectQuint.UI
{
    internal sealed class GameplayGearPreviewPresenter : IDisposable
    {
        private const double PatternDuration = 9.0;
        private const int MaximumNotes = 10;
        private readonly GameObject _owner;
        private GameplayPlayfieldPresenter _playfield;
        private GameplayHudPresenter _hud;
        private RhythmJudgementEngine _judgement;
        private readonly List<PlayableNote> _notes = new List<PlayableNote>(MaximumNotes);
        private bool[] _laneHeld = Array.Empty<bool>();
        private double[] _laneFlashTimes = Array.Empty<double>();
        private double _startedAt;
        private double _previousSongTime = -1.0;
        private bool _visible;
        private int _laneCount = -1;
        private int _judgementOffsetMilliseconds;
        private int _surfaceWidth = -1;
        private int _surfaceHeight = -1;
        internal int LaneCount { get { return _laneCount; } }
        internal int LaneStateCount { get { return _laneHeld.Length; } }

        internal GameplayGearPreviewPresenter(GameObject owner, Font displayFont)
        {
            if (owner == null)
                throw new ArgumentNullException("owner");
            _owner = owner;
        }

        internal void SetVisible(bool visible)
        {
            if (_visible == visible) return;
            _visible = visible;
            if (visible)
            {
                EnsureSurface();
                _playfield.SetVisible(true);
                _hud.SetVisible(true);
                _startedAt = Time.unscaledTimeAsDouble;
                // -1 means no previous time, so the first Update after showing is not taken as a
                // loop wrap.
                _previousSongTime = -1.0;
                // Before the first Update the lane count is still -1, so this returns without an
                // engine; RebuildForKeyProfile, called from Update, creates it.
                RebuildJudgement();
            }
            else
            {
                _playfield?.SetVisible(false);
                _hud?.SetVisible(false);
            }
        }

        internal void Update(int laneCount, float noteSpeed, GameplaySkin skin,
            GameplayNoteSkin noteSkin, LongNoteVisualStyle longNoteStyle,
            bool laneSeparatorsEnabled, int judgementOffsetMilliseconds)
        {
            if (!_visible) return;
            EnsureSurface();
            laneCount = GameSettings.NormalizeInputKeyCount(laneCount);
            if (_laneCount != laneCount)
                RebuildForKeyProfile(laneCount);
            _judgementOffsetMilliseconds = judgementOffsetMilliseconds;
            // Time since showing wraps into [0, 9): 20.5 s after showing reads as 2.5.
            double songTime = Repeat(Time.unscaledTimeAsDouble - _startedAt, PatternDuration);
            // A time smaller than last frame's means the loop restarted, so a fresh engine lets
            // the same notes be judged again.
            if (_previousSongTime >= 0.0 && songTime < _previousSongTime)
                RebuildJudgement();
            _previousSongTime = songTime;
            // The offset is kept in milliseconds and passed in seconds, so 25 ms becomes 0.025.
            _judgement.Update(songTime, _judgementOffsetMilliseconds / 1000.0);

            _playfield.Update(_notes, _judgement, songTime, _laneHeld, _laneFlashTimes,
                null, null, null, null, 0f, noteSpeed, GameplayGearPosition.Center,
                noteSkin, longNoteStyle, BgaDisplayMode.Off, skin, laneSeparatorsEnabled,
                false, null, 150.0, false);
            _hud.Update(_judgement, null, songTime, GameplayGearPosition.Center, skin,
                string.Empty, true, null);
        }

        internal JudgementResult? PressLane(int lane)
        {
            // This also rejects input before the first Update, while the lane count is still -1.
            if (!_visible || lane < 0 || lane >= _laneCount) return null;
            double songTime = Repeat(Time.unscaledTimeAsDouble - _startedAt, PatternDuration);
            // Press time and held state go into the arrays that the next playfield Update
            // receives.
            _laneFlashTimes[lane] = songTime;
            _laneHeld[lane] = true;
            return _judgement.Press(lane, songTime, _judgementOffsetMilliseconds / 1000.0);
        }

        internal JudgementResult? ReleaseLane(int lane)
        {
            if (!_visible || lane < 0 || lane >= _laneCount) return null;
            _laneHeld[lane] = false;
            double songTime = Repeat(Time.unscaledTimeAsDouble - _startedAt, PatternDuration);
            return _judgement.Release(lane, songTime);
        }

        internal void RebuildForKeyProfile(int laneCount)
        {
            laneCount = GameSettings.NormalizeInputKeyCount(laneCount);
            _laneCount = laneCount;
            _laneHeld = new bool[laneCount];
            _laneFlashTimes = new double[laneCount];
            PopulatePreviewPattern(_notes, laneCount);
            RebuildJudgement();
        }

        internal static void PopulatePreviewPattern(List<PlayableNote> notes, int laneCount)
        {
            if (notes == null)
                throw new ArgumentNullException("notes");
            laneCount = GameSettings.NormalizeInputKeyCount(laneCount);
            notes.Clear();
            double time = 0.72;
            int previousLane = -1;
            // The seed depends only on the lane count, so a given lane count always yields the
            // same pattern.
            uint seed = unchecked((uint)0x9E3779B9 ^ (uint)(laneCount * 0x2C9277B5));
            for (int index = 0; index < MaximumNotes; index++)
            {
                seed = NextRandom(seed);
                int lane = (int)(seed % (uint)laneCount);
                // With two or more lanes, a repeat of the previous lane is shifted by between 1
                // and laneCount − 1, so consecutive notes never share a lane. For example, with 4
                // lanes at index 3, lane 2 moves by 1 + 3 % 3 = 1 to lane 3.
                if (lane == previousLane)
                    lane = (lane + 1 + index % (laneCount - 1)) % laneCount;
                previousLane = lane;
                // Only index 6 gets an end time, 0.42 s after its start; every other note has
                // EndTime 0.
                notes.Add(new PlayableNote
                {
                    Id = index,
                    Lane = lane,
                    StartTime = time,
                    EndTime = index == 6 ? time + 0.42 : 0.0
                });
                seed = NextRandom(seed);
                // After a first note at 0.72 s, the gaps range from 0.55 s to 1.0 s in 0.075 s
                // steps.
                time += 0.55 + (seed % 7) * 0.075;
            }
        }

        private static uint NextRandom(uint value)
        {
            // Three shift-xor steps (13, 17, 5) on 32 bits; an input of zero stays zero.
            value ^= value << 13;
            value ^= value >> 17;
            value ^= value << 5;
            return value;
        }

        private void RebuildJudgement()
        {
            if (_laneCount <= 0 || _notes.Count == 0) return;
            _judgement = new RhythmJudgementEngine(_notes, JudgementProfile.ProjectQuint, _laneCount);
            // A new engine starts with no lane held and every flash time at -10, before any loop
            // time, so state from before the rebuild is cleared.
            Array.Clear(_laneHeld, 0, _laneHeld.Length);
            for (int lane = 0; lane < _laneFlashTimes.Length; lane++)
                _laneFlashTimes[lane] = -10.0;
        }

        private void EnsureSurface()
        {
            int width = Mathf.Max(1, Screen.width);
            int height = Mathf.Max(1, Screen.height);
            // Presenters are reused while the screen size is unchanged. A resize disposes both and
            // builds new ones for the new size, then reapplies the current visibility.
            if (_playfield != null && _hud != null &&
                _surfaceWidth == width && _surfaceHeight == height)
                return;
            _playfield?.Dispose();
            _hud?.Dispose();
            var visual = GameplayPresentationSurface.CreateOptionsActualLeftGear(width, height);
            _playfield = new GameplayPlayfieldPresenter(_owner, visual, 121);
            _hud = new GameplayHudPresenter(_owner, visual, 122f, false);
            _surfaceWidth = width;
            _surfaceHeight = height;
            if (_visible)
            {
                _playfield.SetVisible(true);
                _hud.SetVisible(true);
            }
        }

        private static double Repeat(double value, double length)
        {
            // C# % keeps the sign of the dividend, so negative results are shifted up: -1 with
            // length 9 gives 8.
            value %= length;
            return value < 0.0 ? value + length : value;
        }

        public void Dispose()
        {
            _playfield?.Dispose();
            _hud?.Dispose();
        }
    }
}
