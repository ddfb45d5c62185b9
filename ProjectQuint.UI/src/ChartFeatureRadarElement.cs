/*
 * Draws a six-axis radar of a chart's feature values as a UI Toolkit element. SetFeatures clamps
 * each value to 0–200 and snaps or tweens each axis. A scheduled 16 ms tick advances running
 * tweens and requests repaints, and GenerateRadar redraws from the shared _values array. Values up
 * to 100 scale linearly to the reference ring, higher ones into a short overshoot. FeatureColor
 * shifts the fill, outline and node colors as a value passes 80 and 100. Grid rings and spokes are
 * always drawn; fill, outline and nodes only when the last features were current.
 */
using ProjectQuint.Core.Analysis;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    internal sealed class ChartFeatureRadarElement : VisualElement
    {
        /// <summary>
        /// Fraction of the reference radius added across the whole 100–200 overflow range, so a
        /// value of 200 draws at 1.18 times the reference ring.
        /// </summary>
        private const float OverflowDisplayScale = .18f;
        /// <summary>
        /// Each polygon edge is stroked as this many short pieces so its color can change along the
        /// edge.
        /// </summary>
        private const int EdgeGradientSegments = 8;
        private const float TransitionDurationSeconds = .2f;
        private const long TransitionTickMilliseconds = 16L;
        /// <summary>
        /// Order sets angular position: index 0 points straight up, and each following axis is 60°
        /// further clockwise, as computed in RadarPoint.
        /// </summary>
        private static readonly ChartFeatureAxis[] Axes =
        {
            ChartFeatureAxis.Notes,
            ChartFeatureAxis.Peak,
            ChartFeatureAxis.Chord,
            ChartFeatureAxis.Long,
            ChartFeatureAxis.SofLan,
            ChartFeatureAxis.Tech,
        };
        private static readonly Color LowFeatureColor = new Color(.10f, .74f, .92f, 1f);
        private static readonly Color ReferenceFeatureColor = new Color(.42f, .30f, .94f, 1f);
        private static readonly Color ExtremeFeatureColor = new Color(.96f, .36f, .43f, 1f);

        private readonly IVisualElementScheduledItem _transitionTick;
        private bool _hasCurrentFeatures;
        private bool _hasPresentedFeatures;
        /// <summary>
        /// _values holds what is drawn now and _targetValues the clamped values last requested;
        /// each axis tween carries one toward the other.
        /// </summary>
        private readonly float[] _values = new float[Axes.Length];
        private readonly float[] _targetValues = new float[Axes.Length];
        private readonly DaylightFloatTween[] _axisTweens =
            new DaylightFloatTween[Axes.Length];
        /// <summary>
        /// Triangle-fan mesh for the fill: vertex 0 is the center and vertices 1–6 are the axis
        /// points.
        /// </summary>
        private readonly Vertex[] _fillVertices = new Vertex[Axes.Length + 1];
        private readonly ushort[] _fillIndices = new ushort[Axes.Length * 3];

        public ChartFeatureRadarElement()
        {
            // Pointer picking skips this element.
            pickingMode = PickingMode.Ignore;
            for (int index = 0; index < Axes.Length; index++)
            {
                // One triangle per axis runs from the center to two neighbouring axis points. The
                // modulo closes the fan, so the last triangle (index 5) uses vertices 0, 6 and 1.
                int offset = index * 3;
                _fillIndices[offset] = 0;
                _fillIndices[offset + 1] = (ushort)(index + 1);
                _fillIndices[offset + 2] = (ushort)(((index + 1) % Axes.Length) + 1);
            }

            generateVisualContent += GenerateRadar;
            // The tick only needs to run while a tween is running, so it starts paused and
            // SetFeatures resumes it.
            _transitionTick = schedule
                .Execute(UpdateTransition)
                .Every(TransitionTickMilliseconds);
            _transitionTick.Pause();
        }

        public void SetFeatures(ChartFeatureVector features)
        {
            // A null vector, or one not marked current, is treated as all zeros and hides the
            // fill, outline and nodes.
            bool current = features?.IsCurrent == true;
            bool previouslyCurrent = _hasCurrentFeatures;
            // A flip of the current flag counts as a change even when every target stays the same,
            // for example going from all-zero current values to no features.
            bool targetChanged = previouslyCurrent != current;
            _hasCurrentFeatures = current;
            for (int index = 0; index < Axes.Length; index++)
            {
                // features is only dereferenced when current is true, which already rules out
                // null.
                float target = current
                    ? Mathf.Clamp(features.Value(Axes[index]), 0f, 200f)
                    : 0f;
                if (!Mathf.Approximately(_targetValues[index], target))
                {
                    _targetValues[index] = target;
                    targetChanged = true;
                }
            }

            if (!targetChanged)
            {
                return;
            }

            // Tweening only happens between two current sets when one has already been drawn. The
            // first values after none, or a switch to no features, snap straight to their targets.
            bool animate = current && previouslyCurrent && _hasPresentedFeatures;
            double now = Time.realtimeSinceStartupAsDouble;
            bool started = false;
            for (int index = 0; index < Axes.Length; index++)
            {
                if (animate)
                {
                    // Start first advances the tween to now, so a retarget mid-transition
                    // continues from the value on screen. It returns false when that axis is
                    // already at its target.
                    started |= _axisTweens[index].Start(
                        _targetValues[index],
                        now,
                        TransitionDurationSeconds,
                        DaylightTweenEasing.EaseOutCubic);
                }
                else
                {
                    _axisTweens[index].Snap(_targetValues[index]);
                }

                _values[index] = _axisTweens[index].Current;
            }

            // Recorded so the next current set knows whether there is something on screen to
            // animate from.
            _hasPresentedFeatures = current;
            MarkDirtyRepaint();
            // The tick stays paused when every axis snapped or was already at its target.
            if (started)
            {
                _transitionTick.Resume();
            }
            else
            {
                _transitionTick.Pause();
            }
        }

        /// <summary>
        /// Run by the scheduled tick: advances every axis to the same clock reading, repaints when
        /// any tween stepped, and pauses itself once none is left running.
        /// </summary>
        private void UpdateTransition()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            bool changed = false;
            bool running = false;
            for (int index = 0; index < Axes.Length; index++)
            {
                changed |= _axisTweens[index].Tick(now);
                _values[index] = _axisTweens[index].Current;
                running |= _axisTweens[index].IsRunning;
            }

            if (changed)
            {
                MarkDirtyRepaint();
            }

            if (!running)
            {
                _transitionTick.Pause();
            }
        }

        private void GenerateRadar(MeshGenerationContext context)
        {
            Rect rect = contentRect;
            // Below 20 px in either direction nothing is drawn, not even the grid.
            if (rect.width < 20f || rect.height < 20f)
            {
                return;
            }

            Painter2D painter = context.painter2D;
            Vector2 center = rect.center;
            // The reference ring (value 100) is 36.5% of the smaller side. The largest overflow,
            // 1.18 times that, is about 43%, so it still stays under half the smaller side.
            float referenceRadius = Mathf.Min(rect.width, rect.height) * .365f;
            painter.lineJoin = LineJoin.Round;

            // The fill goes first so the grid rings and spokes are painted over it.
            if (_hasCurrentFeatures)
            {
                DrawGradientFill(context, center, referenceRadius);
            }

            // Four rings at 25, 50, 75 and 100% of the reference radius; the fourth marks the
            // value 100 and is drawn thicker and stronger.
            for (int level = 1; level <= 4; level++)
            {
                bool referenceLine = level == 4;
                painter.lineWidth = referenceLine ? 1.8f : 1f;
                painter.strokeColor = referenceLine
                    ? new Color(.42f, .30f, .94f, .46f)
                    : new Color(.25f, .43f, .82f, .14f);
                DrawPolygon(painter, center, referenceRadius * level / 4f);
            }

            painter.lineWidth = 1f;
            painter.strokeColor = new Color(.25f, .43f, .82f, .14f);
            for (int axis = 0; axis < Axes.Length; axis++)
            {
                painter.BeginPath();
                painter.MoveTo(center);
                painter.LineTo(RadarPoint(center, referenceRadius, axis));
                painter.Stroke();
            }

            if (!_hasCurrentFeatures)
            {
                return;
            }

            DrawGradientOutline(painter, center, referenceRadius);

            for (int axis = 0; axis < Axes.Length; axis++)
            {
                // Axes at zero get no node, while their outline and fill still run to the center.
                if (_values[axis] <= 0f)
                {
                    continue;
                }

                float valueRadius = referenceRadius * DisplayRatio(_values[axis]);
                Vector2 point = RadarPoint(center, valueRadius, axis);
                DrawNode(painter, point, _values[axis]);
            }
        }

        /// <summary>
        /// Maps a feature value to a fraction of the reference radius, linear up to 100 and
        /// compressed above. Example: 50 gives 0.5, 150 gives 1 + 0.5 × 0.18 = 1.09, and anything
        /// clamped to 200 gives 1.18.
        /// </summary>
        internal static float DisplayRatio(float value)
        {
            value = Mathf.Clamp(value, 0f, 200f);
            if (value <= 100f)
            {
                return value / 100f;
            }

            float overflowReferenceRange = 100f;
            float overflow = (value - 100f) / overflowReferenceRange;
            return 1f + (overflow * OverflowDisplayScale);
        }

        /// <summary>
        /// The low color holds up to 80, then blends to the reference color by 100 (90 is halfway).
        /// Above that it blends to the extreme color by 200 (150 is halfway).
        /// </summary>
        internal static Color FeatureColor(float value)
        {
            value = Mathf.Clamp(value, 0f, 200f);
            if (value <= 80f)
            {
                return LowFeatureColor;
            }

            if (value <= 100f)
            {
                float normalTransition = Mathf.InverseLerp(80f, 100f, value);
                return Color.Lerp(
                    LowFeatureColor,
                    ReferenceFeatureColor,
                    normalTransition);
            }

            float extremeTransition = Mathf.InverseLerp(100f, 200f, value);
            return Color.Lerp(
                ReferenceFeatureColor,
                ExtremeFeatureColor,
                extremeTransition);
        }

        /// <summary>
        /// Writes the fill as a raw mesh rather than a painter path so each vertex carries its own
        /// tint. The tints are interpolated across each triangle, giving a gradient from a faint
        /// center to each axis's value color.
        /// </summary>
        private void DrawGradientFill(
            MeshGenerationContext context,
            Vector2 center,
            float referenceRadius)
        {
            _fillVertices[0] = GradientVertex(
                center,
                new Color(LowFeatureColor.r, LowFeatureColor.g, LowFeatureColor.b, .08f));

            for (int axis = 0; axis < Axes.Length; axis++)
            {
                Color background = FeatureColor(_values[axis]);
                // Overflowing axes get a slightly more opaque corner.
                background.a = _values[axis] > 100f ? .25f : .20f;
                Vector2 point = RadarPoint(
                    center,
                    referenceRadius * DisplayRatio(_values[axis]),
                    axis);
                _fillVertices[axis + 1] = GradientVertex(point, background);
            }

            // Allocates seven vertices and eighteen indices on every repaint; the indices are the
            // fan built once in the constructor.
            MeshWriteData writeData = context.Allocate(_fillVertices.Length, _fillIndices.Length);
            writeData.SetAllVertices(_fillVertices);
            writeData.SetAllIndices(_fillIndices);
        }

        /// <summary>
        /// Strokes each edge between neighbouring axis points in eight pieces, coloring each by the
        /// value interpolated at its midpoint. Example: on an edge from 80 to 120, the first
        /// piece's midpoint is 1/16 along, so it is colored for 82.5.
        /// </summary>
        private void DrawGradientOutline(
            Painter2D painter,
            Vector2 center,
            float referenceRadius)
        {
            painter.lineWidth = 2.8f;
            for (int axis = 0; axis < Axes.Length; axis++)
            {
                int nextAxis = (axis + 1) % Axes.Length;
                Vector2 from = RadarPoint(
                    center,
                    referenceRadius * DisplayRatio(_values[axis]),
                    axis);
                Vector2 to = RadarPoint(
                    center,
                    referenceRadius * DisplayRatio(_values[nextAxis]),
                    nextAxis);

                for (int segment = 0; segment < EdgeGradientSegments; segment++)
                {
                    float fromProgress = segment / (float)EdgeGradientSegments;
                    float toProgress = (segment + 1f) / EdgeGradientSegments;
                    float midpoint = (fromProgress + toProgress) * .5f;
                    float midpointValue = Mathf.Lerp(
                        _values[axis],
                        _values[nextAxis],
                        midpoint);
                    painter.strokeColor = FeatureColor(midpointValue);
                    painter.BeginPath();
                    painter.MoveTo(Vector2.Lerp(from, to, fromProgress));
                    painter.LineTo(Vector2.Lerp(from, to, toProgress));
                    painter.Stroke();
                }
            }
        }

        private static Vertex GradientVertex(Vector2 point, Color color)
        {
            return new Vertex
            {
                position = new Vector3(point.x, point.y, Vertex.nearZ),
                tint = color,
                uv = Vector2.zero,
            };
        }

        /// <summary>
        /// Closed polygon through every axis point at radius times that axis's display ratio.
        /// Without values the plain radius is used, which is how the grid rings are drawn.
        /// </summary>
        private static void DrawPolygon(
            Painter2D painter,
            Vector2 center,
            float radius,
            float[] values = null)
        {
            painter.BeginPath();
            for (int axis = 0; axis < Axes.Length; axis++)
            {
                float ratio = values == null ? 1f : DisplayRatio(values[axis]);
                Vector2 point = RadarPoint(center, radius * ratio, axis);
                if (axis == 0)
                {
                    painter.MoveTo(point);
                }
                else
                {
                    painter.LineTo(point);
                }
            }

            painter.ClosePath();
            if (values != null)
            {
                painter.Fill();
            }

            painter.Stroke();
        }

        private static Vector2 RadarPoint(Vector2 center, float radius, int axis)
        {
            // Axis 0 sits at −90°, which is straight up because UI Toolkit's y axis points down.
            // The fixed 60° step matches the six entries in Axes.
            float degrees = -90f + axis * 60f;
            float radians = degrees * Mathf.Deg2Rad;
            return center + new Vector2(
                Mathf.Cos(radians),
                Mathf.Sin(radians)) * radius;
        }

        /// <summary>
        /// Diamond marker whose half-size grows at the same 80 and 100 thresholds as the colors:
        /// 3.8, 4.4 or 5 px, with a light fill and a 2 px border in the value's color.
        /// </summary>
        private static void DrawNode(Painter2D painter, Vector2 point, float value)
        {
            float radius = value >= 100f ? 5f : value >= 80f ? 4.4f : 3.8f;
            painter.BeginPath();
            painter.MoveTo(point + new Vector2(0f, -radius));
            painter.LineTo(point + new Vector2(radius, 0f));
            painter.LineTo(point + new Vector2(0f, radius));
            painter.LineTo(point + new Vector2(-radius, 0f));
            painter.ClosePath();
            Color strokeColor = FeatureColor(value);
            painter.fillColor = new Color(.94f, .95f, 1f, .96f);
            painter.Fill();
            painter.strokeColor = strokeColor;
            painter.lineWidth = 2f;
            painter.Stroke();
        }
    }
}
