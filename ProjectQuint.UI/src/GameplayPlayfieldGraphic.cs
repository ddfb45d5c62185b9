/*
 * Draws a rhythm-game playfield into a UI mesh each time the graphic is rebuilt: a gear frame,
 * lane surfaces, falling notes and long-note bodies, the judgement line, and hit-flash beams above
 * it. A caller pushes the whole per-frame state through UpdateFrame (or UpdatePreviewFrame), which
 * stores it in fields and marks the vertices dirty. Unity then calls OnPopulateMesh, which reads
 * those fields and builds every quad and circle through the AddRect, AddNoteRect and AddCircle
 * helpers. When telemetry is on, each rebuild adds its time and vertex count to pending totals.
 * TryConsumeMeshTelemetry later reads those totals and resets them.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Core.Timing;
using ProjectQuint.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectQuint.UI
{
    internal sealed class GameplayPlayfieldGraphic : MaskableGraphic
    {
        /// <summary>
        /// Length of a lane's hit-flash animation in song seconds; DrawKeysAndFlashes maps flash
        /// age over this span to a 0..1 progress.
        /// </summary>
        private const double HitFlashDurationSeconds = 0.24;
        private const float NoteHeadHeight = 22f;
        private const float LongNoteTailHeight = 18f;
        private const float LongNoteBodyMinHeight = 12f;
        /// <summary>
        /// The scratch lane is 1.3 times the width of each other lane (see CalculateLaneRect).
        /// </summary>
        private const float ScratchLaneWidthMultiplier = 1.3f;
        /// <summary>
        /// Number of outer vertices in each circle fan built by AddCircle.
        /// </summary>
        private const int CircleSegments = 20;

        private IReadOnlyList<PlayableNote> _visibleNotes;
        private RhythmJudgementEngine _judgement;
        private double _songTime;
        private IReadOnlyList<bool> _laneHeld;
        private IReadOnlyList<double> _laneFlashTimes;
        private float _noteSpeed;
        private GameplayGearPosition _gearPosition;
        private GameplayNoteSkin _noteSkin;
        private LongNoteVisualStyle _longNoteStyle;
        private GameplaySkin _skin;
        private bool _laneSeparatorsEnabled;
        private bool _hasScratch;
        private bool _autoScratch;
        private bool _previewMode;
        private bool _fillGearBounds;
        private IReadOnlyList<bool> _previewConsumedNotes;
        private ScrollMap _scrollMap;
        /// <summary>
        /// Tempo used to convert the approach time into scroll-map units; UpdateFrame replaces a
        /// non-positive value with 150.
        /// </summary>
        private double _initialTempo = 150d;
        /// <summary>
        /// Telemetry totals gathered since the last TryConsumeMeshTelemetry call: summed build
        /// time, build count and the largest vertex count seen.
        /// </summary>
        private double _pendingMeshMilliseconds;
        private int _pendingMeshBuildCount;
        private int _pendingMaximumVertexCount;
        private bool _telemetryEnabled;

        internal void SetTelemetryEnabled(bool enabled)
        {
            _telemetryEnabled = enabled;

            // Turning telemetry off drops any pending totals, so the next consume call returns
            // false instead of reporting stale numbers.
            if (!enabled)
            {
                _pendingMeshMilliseconds = 0d;
                _pendingMeshBuildCount = 0;
                _pendingMaximumVertexCount = 0;
            }
        }

        public void UpdateFrame(
            IReadOnlyList<PlayableNote> visibleNotes,
            RhythmJudgementEngine judgement,
            double songTime,
            IReadOnlyList<bool> laneHeld,
            IReadOnlyList<double> laneFlashTimes,
            float noteSpeed,
            GameplayGearPosition gearPosition,
            GameplayNoteSkin noteSkin,
            LongNoteVisualStyle longNoteStyle,
            GameplaySkin skin,
            bool laneSeparatorsEnabled,
            bool hasScratch,
            ScrollMap scrollMap = null,
            double initialTempo = 150d,
            bool autoScratch = false)
        {
            _visibleNotes = visibleNotes;
            _judgement = judgement;
            _songTime = songTime;
            _laneHeld = laneHeld;
            _laneFlashTimes = laneFlashTimes;
            _noteSpeed = noteSpeed;
            _gearPosition = gearPosition;
            _noteSkin = noteSkin;
            _longNoteStyle = longNoteStyle;
            _skin = skin;
            _laneSeparatorsEnabled = laneSeparatorsEnabled;
            _hasScratch = hasScratch;
            // Auto-scratch colouring applies only when the chart has a scratch lane.
            _autoScratch = autoScratch && hasScratch;
            _scrollMap = scrollMap;
            _initialTempo = initialTempo > 0d ? initialTempo : 150d;
            _previewMode = false;
            _fillGearBounds = false;
            _previewConsumedNotes = null;
            // Only stores state; the mesh is rebuilt later when Unity calls OnPopulateMesh.
            SetVerticesDirty();
        }

        internal void UpdatePreviewFrame(
            IReadOnlyList<PlayableNote> visibleNotes,
            RhythmJudgementEngine judgement,
            double songTime,
            IReadOnlyList<bool> laneHeld,
            IReadOnlyList<double> laneFlashTimes,
            float noteSpeed,
            GameplayGearPosition gearPosition,
            GameplayNoteSkin noteSkin,
            LongNoteVisualStyle longNoteStyle,
            GameplaySkin skin,
            bool laneSeparatorsEnabled)
        {
            _visibleNotes = visibleNotes;
            _previewConsumedNotes = null;
            _judgement = judgement;
            _songTime = songTime;
            _laneHeld = laneHeld;
            _laneFlashTimes = laneFlashTimes;
            _noteSpeed = noteSpeed;
            _gearPosition = gearPosition;
            _noteSkin = noteSkin;
            _longNoteStyle = longNoteStyle;
            _skin = skin;
            _laneSeparatorsEnabled = laneSeparatorsEnabled;
            // This path turns off scratch layout and the scroll map, so notes are placed by plain
            // time and every lane gets equal width.
            _hasScratch = false;
            _autoScratch = false;
            _scrollMap = null;
            _initialTempo = 150d;
            _previewMode = false;
            _fillGearBounds = false;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            // The timestamp is taken only when telemetry is on; the finally block reads it under
            // the same flag.
            long startedAt = _telemetryEnabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;

            try
            {
                // The mesh is cleared first, so every early return below leaves an empty mesh and
                // no leftover geometry.
                vertexHelper.Clear();
                // Without a judgement engine nothing is drawn, unless preview mode is on.
                if (_judgement == null && !_previewMode)
                {
                    return;
                }

                Rect bounds = rectTransform.rect;
                float width = bounds.width;
                float height = bounds.height;
                if (width <= 0f || height <= 0f)
                {
                    return;
                }

                Color accent = ProjectQuintPresentation.SkinAccentColor(_skin);
                Color structureLight = _skin == GameplaySkin.Rose
                    ? new Color(0.46f, 0.06f, 0.16f, 1f)
                    : new Color(0.06f, 0.22f, 0.42f, 1f);
                Color structureMid = _skin == GameplaySkin.Rose
                    ? new Color(0.68f, 0.49f, 0.55f, 1f)
                    : new Color(0.48f, 0.57f, 0.68f, 1f);

                // The gear width is the smaller of 28% of the width and 40% of the height, clamped
                // to 340..460. For 1920x1080 that gives min(537.6, 432) = 432. In fill mode the
                // gear spans the rect minus 5 px on each side.
                float lanesWidth = _fillGearBounds
                    ? width - 10f
                    : Mathf.Min(width * 0.28f, Mathf.Clamp(height * 0.4f, 340f, 460f));
                float gearX = _fillGearBounds
                    ? 5f
                    : ProjectQuintPresentation.CalculateGearX(width, lanesWidth, _gearPosition);
                Rect gear = new Rect(gearX, 0f, lanesWidth, height);

                // Draw order sets the layering: first a frame 5 px wider on each side, then 2 px
                // accent borders on the left and right, then the black gear interior on top.
                AddRect(vertexHelper, bounds, new Rect(gear.x - 5f, 0f, gear.width + 10f, height), new Color(structureLight.r, structureLight.g, structureLight.b, 0.96f));
                AddRect(vertexHelper, bounds, new Rect(gear.x - 2f, 0f, 2f, height), new Color(accent.r, accent.g, accent.b, 0.78f));
                AddRect(vertexHelper, bounds, new Rect(gear.xMax, 0f, 2f, height), new Color(accent.r, accent.g, accent.b, 0.78f));
                AddRect(vertexHelper, bounds, gear, Color.black);

                float judgeY = ProjectQuintPresentation.CalculateJudgementLineY(height);
                // Lanes are inset 2 px from the gear edges and run from the top down to the
                // judgement line, so laneRect.height equals judgeY.
                Rect laneRect = new Rect(gear.x + 2f, 0f, gear.width - 4f, judgeY);
                // With no lane-held list, five lanes are laid out; at least one lane is always
                // drawn.
                int laneCount = Math.Max(1, _laneHeld?.Count ?? 5);
                for (int lane = 0; lane < laneCount; lane++)
                {
                    Rect laneSurface = CalculateLaneRect(laneRect, laneCount, _hasScratch, lane);
                    AddRect(vertexHelper, bounds, laneSurface, Color.black);
                    // Each 1 px separator sits on the left edge of every lane except the first.
                    if (_laneSeparatorsEnabled && lane > 0)
                    {
                        AddRect(vertexHelper, bounds, new Rect(laneSurface.x, laneSurface.y, 1f, laneSurface.height), new Color(structureMid.r, structureMid.g, structureMid.b, 0.25f));
                    }
                }

                // Notes are drawn before the 3 px judgement line and the flashes, so both appear
                // on top of notes.
                DrawNotes(vertexHelper, bounds, laneRect, laneCount, judgeY, accent);
                AddRect(vertexHelper, bounds, new Rect(laneRect.x, judgeY - 2f, laneRect.width, 3f), accent);
                DrawKeysAndFlashes(vertexHelper, bounds, laneRect, laneCount, judgeY, accent);
            }
            finally
            {
                // This runs in finally, so early-return builds are also timed and counted.
                if (_telemetryEnabled)
                {
                    // Stopwatch ticks are converted to milliseconds as ticks * 1000 / Frequency.
                    _pendingMeshMilliseconds += (System.Diagnostics.Stopwatch.GetTimestamp() - startedAt) * 1000d / System.Diagnostics.Stopwatch.Frequency;
                    _pendingMeshBuildCount++;
                    _pendingMaximumVertexCount = Math.Max(_pendingMaximumVertexCount, vertexHelper.currentVertCount);
                }
            }
        }

        /// <summary>
        /// Reports the average build time and the peak vertex count since the last call, then
        /// resets the totals. It returns false when no build has been recorded.
        /// </summary>
        internal bool TryConsumeMeshTelemetry(out double elapsedMilliseconds, out int vertexCount)
        {
            if (_pendingMeshBuildCount <= 0)
            {
                elapsedMilliseconds = 0d;
                vertexCount = 0;
                return false;
            }

            elapsedMilliseconds = _pendingMeshMilliseconds / _pendingMeshBuildCount;
            vertexCount = _pendingMaximumVertexCount;
            _pendingMeshMilliseconds = 0d;
            _pendingMeshBuildCount = 0;
            _pendingMaximumVertexCount = 0;
            return true;
        }

        /// <summary>
        /// Projects each visible note onto the lane area. A note's distance from the current scroll
        /// position is divided by the visible window, so a distance equal to the window lands at
        /// the top (y 0) and a distance of zero lands on the judgement line.
        /// </summary>
        private void DrawNotes(VertexHelper vertexHelper, Rect bounds, Rect laneRect, int laneCount, float judgeY, Color accent)
        {
            if (_visibleNotes == null)
            {
                return;
            }

            double approachSeconds = ProjectQuintPresentation.CalculateApproachSeconds(_noteSpeed);
            // Without a scroll map, positions are song times in seconds. With one, both the
            // current position and the note positions come from the map.
            double currentScrollPosition = _scrollMap == null ? _songTime : _scrollMap.PositionAtTime(_songTime);
            for (int noteIndex = 0; noteIndex < _visibleNotes.Count; noteIndex++)
            {
                PlayableNote note = _visibleNotes[noteIndex];
                bool deadLongNote = false;
                if (_previewMode)
                {
                    if (_previewConsumedNotes != null && note.Id >= 0 && note.Id < _previewConsumedNotes.Count && _previewConsumedNotes[note.Id])
                    {
                        continue;
                    }
                }
                else
                {
                    RuntimeNoteState state = _judgement.GetState(note.Id);
                    // During gameplay, the presentation policy uses the judgement state to decide
                    // whether to skip the note and whether a long note is dead.
                    if (!GameplayNotePresentationPolicy.ShouldDraw(note, state, _songTime))
                    {
                        continue;
                    }

                    deadLongNote = GameplayNotePresentationPolicy.IsDeadLongNote(note, state, _songTime);
                }

                double startDelta = CalculateScrollDelta(note.StartTime, note.StartBeat, currentScrollPosition);
                double endDelta = CalculateScrollDelta(note.EndTime, note.EndBeat, currentScrollPosition);
                // The approach time is converted to scroll units at the initial tempo. For
                // example, 1.0 s at 150 gives a window of 2.5.
                double visibleScrollWindow = _scrollMap == null
                    ? approachSeconds
                    : approachSeconds * _initialTempo / 60d;
                // A note is culled only when both its head and its tail are beyond the window, or
                // both are below the judgement line; the -0.000001 tolerance keeps a note sitting
                // exactly on the line.
                if (startDelta > visibleScrollWindow && endDelta > visibleScrollWindow)
                {
                    continue;
                }

                if (startDelta < -0.000001d && endDelta < -0.000001d)
                {
                    continue;
                }

                // Example: judgeY 800, window 2.5, startDelta 1.25 gives headY = 800 - 0.5 * 800 =
                // 400.
                float headY = judgeY - (float)(startDelta / visibleScrollWindow) * laneRect.height;
                float tailY = judgeY - (float)(endDelta / visibleScrollWindow) * laneRect.height;
                // The head may overshoot the line by up to 20 px, but the tail stops at the line.
                // Both may rise at most 12 px above the lane top.
                headY = Mathf.Clamp(headY, laneRect.y - LongNoteBodyMinHeight, judgeY + 20f);
                tailY = Mathf.Clamp(tailY, laneRect.y - LongNoteBodyMinHeight, judgeY);
                Rect laneSurface = CalculateLaneRect(laneRect, laneCount, _hasScratch, note.Lane);
                float laneWidth = laneSurface.width;
                float laneX = laneSurface.x + 3f;
                bool autoScratch = _autoScratch && note.IsScratch;
                Color noteColor = note.IsScratch
                    ? ResolveScratchNoteColor(autoScratch)
                    : LaneColor(note.Lane, accent, _hasScratch);
                // A dead long note is drawn in the broken colour, except an auto-scratch note,
                // which keeps its auto colour.
                if (deadLongNote)
                {
                    if (!autoScratch)
                    {
                        noteColor = ProjectQuintPresentation.BrokenLongNoteColor;
                    }
                }

                if (note.IsLong)
                {
                    // The tail has a larger delta and so a smaller y; sorting the two values keeps
                    // the body height positive either way.
                    float bodyTop = Mathf.Min(headY, tailY);
                    float bodyBottom = Mathf.Max(headY, tailY);
                    // In the Full style the body spans the padded lane width for bars, or the
                    // circle diameter for circles, and is centred. Other styles draw a narrower
                    // body at a fixed offset: 54% wide at 20% for bars, 34% wide at 30% for
                    // circles.
                    bool circleStyle = _longNoteStyle == LongNoteVisualStyle.Full;
                    float longNoteWidthFraction = circleStyle
                        ? _noteSkin == GameplayNoteSkin.Circle
                            ? ProjectQuintPresentation.CalculateCircleNoteDiameter(laneWidth) / laneWidth
                            : (laneWidth - 6f) / laneWidth
                        : _noteSkin == GameplayNoteSkin.Circle ? 0.34f : 0.54f;
                    // Example in the Full style with laneWidth 60 and Bar skin: the fraction is
                    // 54/60 = 0.9, so the offset is (0.9 - 0.9) * 0.5 = 0 and the body fills the
                    // 54 px padded width.
                    float longNoteHorizontalOffset = circleStyle
                        ? ((laneWidth - 6f) / laneWidth - longNoteWidthFraction) * 0.5f
                        : _noteSkin == GameplayNoteSkin.Circle ? 0.30f : 0.20f;
                    AddNoteRect(
                        vertexHelper,
                        bounds,
                        new Rect(
                            laneX + laneWidth * longNoteHorizontalOffset,
                            bodyTop,
                            laneWidth * longNoteWidthFraction,
                            Mathf.Max(LongNoteBodyMinHeight, bodyBottom - bodyTop)),
                        judgeY,
                        new Color(noteColor.r, noteColor.g, noteColor.b, circleStyle ? 0.88f : 0.52f));
                    // The tail cap is drawn after the body, and the head is drawn last, so the
                    // head sits on top.
                    DrawNoteHead(vertexHelper, bounds, laneX, tailY, laneWidth, judgeY, noteColor, true);
                }

                DrawNoteHead(vertexHelper, bounds, laneX, headY, laneWidth, judgeY, noteColor, false);
            }
        }

        /// <summary>
        /// Returns how far ahead of the current position an event lies: seconds without a scroll
        /// map, otherwise scroll-map units. A NaN or infinite beat falls back to the time-based
        /// position.
        /// </summary>
        private double CalculateScrollDelta(double eventTime, double eventBeat, double currentScrollPosition)
        {
            if (_scrollMap == null)
            {
                return eventTime - currentScrollPosition;
            }

            double targetPosition = double.IsNaN(eventBeat) || double.IsInfinity(eventBeat)
                ? _scrollMap.PositionAtTime(eventTime)
                : _scrollMap.PositionAtBeat(eventBeat);
            return targetPosition - currentScrollPosition;
        }

        /// <summary>
        /// Draws the hit-flash beam and line above the judgement line for each lane whose flash is
        /// still visible. The flash age is song time minus the lane's last flash time.
        /// </summary>
        private void DrawKeysAndFlashes(VertexHelper vertexHelper, Rect bounds, Rect laneRect, int laneCount, float judgeY, Color accent)
        {
            for (int lane = 0; lane < laneCount; lane++)
            {
                Rect laneSurface = CalculateLaneRect(laneRect, laneCount, _hasScratch, lane);
                Rect keyRect = new Rect(laneSurface.x + 3f, judgeY + 10f, laneSurface.width - 6f, 30f);
                Color laneColor = _autoScratch && _hasScratch && lane == 0
                    ? ResolveScratchNoteColor(true)
                    : LaneColor(lane, accent, _hasScratch);

                // With no flash entry for a lane, the start is -10 s, which makes the flash age
                // large.
                double flashStart = _laneFlashTimes != null && lane < _laneFlashTimes.Count ? _laneFlashTimes[lane] : -10d;
                double flashAge = _songTime - flashStart;
                float alpha = ProjectQuintPresentation.CalculateHitFlashAlpha(flashAge);
                if (alpha <= 0f)
                {
                    continue;
                }

                // As progress goes from 0 to 1 over 0.24 s, the beam shrinks from 150 to 62 px and
                // the bright line grows from 62% to 100% of the key width. Example: an age of 0.12
                // s gives progress 0.5, a 106 px beam and 81% width.
                float progress = Mathf.Clamp01((float)(flashAge / HitFlashDurationSeconds));
                float beamHeight = Mathf.Lerp(150f, 62f, progress);
                AddRect(vertexHelper, bounds, new Rect(keyRect.x, judgeY - beamHeight, keyRect.width, beamHeight + 8f), new Color(laneColor.r, laneColor.g, laneColor.b, alpha * 0.22f));
                AddRect(vertexHelper, bounds, new Rect(keyRect.x + keyRect.width * 0.16f, judgeY - beamHeight * 0.72f, keyRect.width * 0.68f, beamHeight * 0.72f + 8f), new Color(laneColor.r, laneColor.g, laneColor.b, alpha * 0.38f));
                float lineWidth = Mathf.Lerp(keyRect.width * 0.62f, keyRect.width, progress);
                AddRect(vertexHelper, bounds, new Rect(keyRect.center.x - lineWidth * 0.5f, judgeY - 9f, lineWidth, 16f), new Color(laneColor.r, laneColor.g, laneColor.b, alpha * 0.72f));
                AddRect(vertexHelper, bounds, new Rect(keyRect.x + 2f, judgeY - 3f, keyRect.width - 4f, 5f), new Color(1f, 1f, 1f, alpha * 0.94f));
            }
        }

        /// <summary>
        /// Splits the lane area horizontally. The lane index is clamped into range, so an
        /// out-of-range note lane is drawn in the nearest edge lane. With a scratch lane, lane 0 is
        /// 1.3 times wider than the others. Example: width 300 and 6 lanes give 300 / 6.3 ≈ 47.6 px
        /// per lane and ≈ 61.9 px for scratch.
        /// </summary>
        internal static Rect CalculateLaneRect(Rect laneRect, int laneCount, bool hasScratch, int lane)
        {
            laneCount = Math.Max(1, laneCount);
            lane = Mathf.Clamp(lane, 0, laneCount - 1);
            if (!hasScratch || laneCount <= 1)
            {
                float equalWidth = laneRect.width / laneCount;
                return new Rect(laneRect.x + lane * equalWidth, laneRect.y, equalWidth, laneRect.height);
            }

            int fixedLaneCount = laneCount - 1;
            float fixedWidth = laneRect.width / (fixedLaneCount + ScratchLaneWidthMultiplier);
            float scratchWidth = fixedWidth * ScratchLaneWidthMultiplier;
            if (lane == 0)
            {
                return new Rect(laneRect.x, laneRect.y, scratchWidth, laneRect.height);
            }

            return new Rect(
                laneRect.x + scratchWidth + (lane - 1) * fixedWidth,
                laneRect.y,
                fixedWidth,
                laneRect.height);
        }

        /// <summary>
        /// Bar skins draw a clipped rect 6 px narrower than the lane (18 px tall for tails, 22 px
        /// for heads). Any other skin draws a circle centred on that padded width.
        /// </summary>
        private void DrawNoteHead(VertexHelper vertexHelper, Rect bounds, float laneX, float centerY, float laneWidth, float judgementLineY, Color color, bool isTail)
        {
            if (_noteSkin == GameplayNoteSkin.Bar)
            {
                float height = isTail ? LongNoteTailHeight : NoteHeadHeight;
                AddNoteRect(vertexHelper, bounds, new Rect(laneX, centerY - height * 0.5f, laneWidth - 6f, height), judgementLineY, color);
            }
            else
            {
                float diameter = ProjectQuintPresentation.CalculateCircleNoteDiameter(laneWidth);
                float centerX = laneX + (laneWidth - 6f) * 0.5f;
                AddCircle(vertexHelper, bounds, centerX, centerY, diameter * 0.5f, judgementLineY, color);
            }
        }

        /// <summary>
        /// Non-scratch lanes alternate white and accent, counting from the first lane after the
        /// scratch lane.
        /// </summary>
        private static Color LaneColor(int lane, Color accent, bool hasScratch)
        {
            if (hasScratch && lane == 0)
            {
                return ProjectQuintPresentation.ScratchNoteColor;
            }

            int fixedLane = hasScratch ? lane - 1 : lane;
            return fixedLane % 2 == 0 ? Color.white : accent;
        }

        internal static Color ResolveScratchNoteColor(bool autoScratch)
        {
            return autoScratch
                ? ProjectQuintPresentation.AutoScratchNoteColor
                : ProjectQuintPresentation.ScratchNoteColor;
        }

        /// <summary>
        /// Takes a rect measured downward from the top of bounds and flips it into the mesh's
        /// bottom-up local space through bounds.yMax. It skips empty or fully transparent rects and
        /// emits two triangles.
        /// </summary>
        private static void AddRect(VertexHelper vertexHelper, Rect bounds, Rect topDownRect, Color color)
        {
            if (topDownRect.width <= 0f || topDownRect.height <= 0f || color.a <= 0f)
            {
                return;
            }

            float left = bounds.xMin + topDownRect.xMin;
            float right = bounds.xMin + topDownRect.xMax;
            float top = bounds.yMax - topDownRect.yMin;
            float bottom = bounds.yMax - topDownRect.yMax;
            int index = vertexHelper.currentVertCount;
            AddVertex(vertexHelper, new Vector2(left, bottom), color);
            AddVertex(vertexHelper, new Vector2(left, top), color);
            AddVertex(vertexHelper, new Vector2(right, top), color);
            AddVertex(vertexHelper, new Vector2(right, bottom), color);
            vertexHelper.AddTriangle(index, index + 1, index + 2);
            vertexHelper.AddTriangle(index, index + 2, index + 3);
        }

        /// <summary>
        /// Draws nothing when TryClipNoteRectAtJudgementLine reports false; otherwise it draws the
        /// clipped rect it returns.
        /// </summary>
        private static void AddNoteRect(VertexHelper vertexHelper, Rect bounds, Rect topDownRect, float judgementLineY, Color color)
        {
            if (!ProjectQuintPresentation.TryClipNoteRectAtJudgementLine(topDownRect, judgementLineY, out Rect clippedRect))
            {
                return;
            }

            AddRect(vertexHelper, bounds, clippedRect, color);
        }

        /// <summary>
        /// Builds a triangle fan: one centre vertex plus CircleSegments ring vertices. The last
        /// triangle wraps back to the first ring vertex through the modulo. The centre and every
        /// ring y go through ClipNoteScreenYAtJudgementLine.
        /// </summary>
        private static void AddCircle(VertexHelper vertexHelper, Rect bounds, float centerScreenX, float centerScreenY, float radius, float judgementLineY, Color color)
        {
            float centerScreenYClipped = ProjectQuintPresentation.ClipNoteScreenYAtJudgementLine(centerScreenY, judgementLineY);
            Vector2 center = new Vector2(bounds.xMin + centerScreenX, bounds.yMax - centerScreenYClipped);
            int firstIndex = vertexHelper.currentVertCount;
            AddVertex(vertexHelper, center, color);
            for (int segment = 0; segment < CircleSegments; segment++)
            {
                float angle = Mathf.PI * 2f * segment / CircleSegments;
                float x = centerScreenX + Mathf.Cos(angle) * radius;
                // The y axis here points downward, so the sine is subtracted.
                float sourceY = centerScreenY - Mathf.Sin(angle) * radius;
                float y = ProjectQuintPresentation.ClipNoteScreenYAtJudgementLine(sourceY, judgementLineY);
                AddVertex(vertexHelper, new Vector2(bounds.xMin + x, bounds.yMax - y), color);
            }

            for (int segment = 0; segment < CircleSegments; segment++)
            {
                int next = (segment + 1) % CircleSegments;
                vertexHelper.AddTriangle(firstIndex, firstIndex + 1 + segment, firstIndex + 1 + next);
            }
        }

        private static void AddVertex(VertexHelper vertexHelper, Vector2 position, Color color)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.position = position;
            vertex.color = color;
            vertex.uv0 = Vector2.zero;
            vertexHelper.AddVert(vertex);
        }
    }
}
