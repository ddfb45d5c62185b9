/*
 * Builds a UI Toolkit gameplay HUD under a given GameObject and refreshes it each frame from a
 * judgement engine, a play gauge and optional course progress. The constructor loads the UXML
 * template, stylesheet, theme and font from Resources. It creates its own PanelSettings and child
 * UIDocument, optionally nests the tree in a cropping, scaling viewport, resolves every named
 * element, and leaves the HUD hidden. While visible, Update resets per-chart caches when the
 * engine instance changes, recomputes layout only when size or gear position changes, then redraws
 * each HUD area. Cached values with int.MinValue or -1 sentinels keep unchanged values from
 * rewriting styles, and a skin change forces recolouring. NotifyGaugeShift and UpdateCompletion
 * are driven separately, and Dispose destroys the objects the presenter created.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Course;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Settings;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// Holds element references resolved once in the constructor plus caches that belong to the
    /// current chart. Callers must call SetVisible(true) before Update or UpdateCompletion has any
    /// effect, and must call Dispose to release the created GameObject and PanelSettings.
    /// </summary>
    public sealed class GameplayHudPresenter : IDisposable
    {
        private const string ResourcePath = "ProjectQuint/UI/GameplayHud";
        private const string StyleResourcePath = "ProjectQuint/UI/GameplayHudStyles";
        private const string ThemeResourcePath = "ProjectQuint/UI/UnityDefaultRuntimeTheme";
        /// <summary>
        /// Size of the pooled marker array; UpdateTimingMeter draws at most this many live samples
        /// per frame and silently drops the rest.
        /// </summary>
        private const int TimingMarkerCapacity = 24;
        /// <summary>
        /// FastColor passes true and LateColor false to the same helper, so the meter markers, the
        /// FAST/LATE labels and the judgement direction text all share one palette.
        /// </summary>
        private static readonly Color FastColor = ProjectQuintPresentation.TimingDirectionColor(true);
        private static readonly Color LateColor = ProjectQuintPresentation.TimingDirectionColor(false);
        /// <summary>
        /// Tints the perfect-timing zone on the meter; it has the same RGB as the cleared Normal
        /// gauge fill in ResolveGaugeFillColor.
        /// </summary>
        private static readonly Color PerfectTimingColor = new Color(0.56f, 1f, 0.48f, 1f);
        /// <summary>
        /// Shared warning tint for the Miss grade, the combo-break flash, gauges at or below 30,
        /// and BGA status strings that contain error keywords.
        /// </summary>
        private static readonly Color FailureColor = new Color(1f, 0.24f, 0.34f, 1f);

        private readonly GameObject _hudObject;
        private readonly PanelSettings _panelSettings;
        private readonly UIDocument _document;
        /// <summary>
        /// True when a surface was passed in. Layout then uses the surface's source size instead of
        /// Screen size, and the tree is cloned inside a cropping viewport.
        /// </summary>
        private readonly bool _hasFixedSurface;
        /// <summary>
        /// When false, the combo, rate and bottom-stat groups are hidden once in the constructor;
        /// Update still writes their text and colours.
        /// </summary>
        private readonly bool _performanceReadoutsVisible;
        /// <summary>
        /// Holds the default value when no surface was given; it is only read when _hasFixedSurface
        /// is true.
        /// </summary>
        private readonly GameplayPresentationSurface _surface;
        private readonly VisualElement _root;
        private readonly Label _bgaStatus;
        private readonly VisualElement _comboGroup;
        private readonly Label _comboCaption;
        private readonly Label _comboValue;
        private readonly VisualElement _rateGroup;
        private readonly Label _rateCaption;
        private readonly Label _accuracyValue;
        private readonly VisualElement _timingMeter;
        private readonly Label _timingFast;
        private readonly Label _timingLate;
        private readonly VisualElement _timingPerfectZone;
        private readonly VisualElement _timingLine;
        private readonly VisualElement _timingTicks;
        /// <summary>
        /// Eleven ticks sit at tenths of the meter width, so index 5 is the centre line and indices
        /// 0 and 10 are the ends.
        /// </summary>
        private readonly VisualElement[] _ticks = new VisualElement[11];
        private readonly VisualElement _timingMarkers;
        private readonly VisualElement[] _markers = new VisualElement[TimingMarkerCapacity];
        private readonly VisualElement _judgementGroup;
        /// <summary>
        /// Four offset copies of the judgement text in left, right, top, bottom order, matching the
        /// offsets set in ConfigureJudgementGlowOffsets.
        /// </summary>
        private readonly Label[] _judgementGlows = new Label[4];
        private readonly Label _judgementCore;
        private readonly Label _timingDirection;
        private readonly VisualElement _bottomStats;
        private readonly Label _scoreValue;
        private readonly Label _maxComboValue;
        private readonly VisualElement _judgementCounts;
        /// <summary>
        /// Both count arrays use the Kool, Cool, Good, Miss index order that UpdateJudgementCounts
        /// and _cachedJudgementCounts also follow.
        /// </summary>
        private readonly Label[] _judgementCountCaptions = new Label[4];
        private readonly Label[] _judgementCountValues = new Label[4];
        private readonly VisualElement _gaugeGroup;
        private readonly Label _gaugeType;
        private readonly Label _gaugeValue;
        private readonly VisualElement _gaugeFrame;
        private readonly VisualElement _gaugeFill;
        private readonly VisualElement _gaugeFillCap;
        private readonly VisualElement _gaugeClearBorder;
        private readonly Label _gaugeBorderLabel;
        private readonly VisualElement _gaugeShiftGroup;
        private readonly Label _gaugeShiftCaption;
        private readonly Label _gaugeShiftRoute;
        private readonly VisualElement _completionGroup;
        private readonly Label _completionPrimary;
        private readonly VisualElement _completionRule;
        private readonly Label _completionSecondary;

        /// <summary>
        /// Compared by reference in Update; a different engine instance is treated as a new chart
        /// and triggers ResetForChart.
        /// </summary>
        private RhythmJudgementEngine _judgementIdentity;
        private GameplayHudLayout _layout;
        /// <summary>
        /// The out-of-range enum value and the -1 sizes cannot match a real call, so the first
        /// RefreshLayout always runs in full.
        /// </summary>
        private GameplayGearPosition _layoutGearPosition = unchecked((GameplayGearPosition)(-1));
        private int _layoutWidth = -1;
        private int _layoutHeight = -1;
        /// <summary>
        /// int.MinValue marks "not yet displayed", so the first real value is written. For combo,
        /// the pulse logic also treats it as a first sighting.
        /// </summary>
        private int _cachedCombo = int.MinValue;
        private int _cachedScore = int.MinValue;
        private int _cachedMaxCombo = int.MinValue;
        private readonly int[] _cachedJudgementCounts = { int.MinValue, int.MinValue, int.MinValue, int.MinValue };
        private int _cachedAccuracyHundredths = int.MinValue;
        private int _cachedGaugeTenths = int.MinValue;
        /// <summary>
        /// The -1 enum sentinels for gauge mode and skin force the first gauge redraw and the first
        /// recolour.
        /// </summary>
        private GaugeMode _cachedGaugeType = unchecked((GaugeMode)(-1));
        /// <summary>
        /// Null forces the first non-blank status to be written; UpdateBgaStatus stores an empty
        /// string while the label is hidden.
        /// </summary>
        private string _cachedBgaStatus;
        private GameplaySkin _cachedSkin = unchecked((GameplaySkin)(-1));
        private bool _visible;
        /// <summary>
        /// Negative infinity gives these effects an infinite elapsed time, so they start inactive;
        /// UpdateGaugeShift hides its banner for any elapsed time of 1.8 s or more.
        /// </summary>
        private double _comboPulseSongTime = double.NegativeInfinity;
        private double _comboBreakSongTime = double.NegativeInfinity;
        private double _gaugeShiftSongTime = double.NegativeInfinity;
        /// <summary>
        /// Last seen value of the engine's result sequence, used to detect that a new judgement
        /// arrived even when combo and counts don't change.
        /// </summary>
        private int _cachedResultSequence = int.MinValue;
        /// <summary>
        /// Lets HideCompletion skip its style writes when the completion group is already hidden.
        /// </summary>
        private bool _completionVisible;

        /// <summary>
        /// Uses no fixed surface, panel sorting order 1000 and visible readouts, so layout follows
        /// Screen size at constant pixel size.
        /// </summary>
        public GameplayHudPresenter(GameObject owner) : this(owner, null, 1000f) { }

        internal GameplayHudPresenter(GameObject owner, GameplayPresentationSurface? surface, float sortingOrder,
            bool performanceReadoutsVisible = true)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));

            // All three assets are checked before any object is created, so a missing resource
            // throws without leaving a PanelSettings or GameObject behind.
            var template = Resources.Load<VisualTreeAsset>(ResourcePath);
            var styleSheet = Resources.Load<StyleSheet>(StyleResourcePath);
            var theme = Resources.Load<ThemeStyleSheet>(ThemeResourcePath);
            if (template == null || styleSheet == null || theme == null)
                throw new InvalidOperationException(
                    "The ProjectQuint gameplay HUD UXML/USS resources are missing.");

            // Each presenter gets its own PanelSettings instance; Dispose destroys it together
            // with the HUD GameObject.
            _panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            _panelSettings.name = "ProjectQuint Gameplay HUD Panel";
            _hasFixedSurface = surface.HasValue;
            _performanceReadoutsVisible = performanceReadoutsVisible;
            _surface = surface ?? default(GameplayPresentationSurface);
            // Reference-resolution scaling is used only when a fixed surface asks for it.
            // Otherwise the panel uses constant pixel size with scale 1.
            _panelSettings.scaleMode = _hasFixedSurface && _surface.UseReferenceScreenScaling
                ? PanelScaleMode.ScaleWithScreenSize
                : PanelScaleMode.ConstantPixelSize;
            _panelSettings.scale = 1f;
            // Without a surface, the reference resolution comes from GameplayPresentationSurface's
            // reference constants, rounded to whole pixels. It only matters in ScaleWithScreenSize
            // mode.
            _panelSettings.referenceResolution = new Vector2Int(
                _hasFixedSurface ? Mathf.RoundToInt(_surface.SourceWidth) : Mathf.RoundToInt(GameplayPresentationSurface.ReferenceWidth),
                _hasFixedSurface ? Mathf.RoundToInt(_surface.SourceHeight) : Mathf.RoundToInt(GameplayPresentationSurface.ReferenceHeight));
            // A match of 0.5 weighs screen width and height equally when scaling with screen size.
            _panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panelSettings.match = 0.5f;
            _panelSettings.sortingOrder = sortingOrder;
            _panelSettings.themeStyleSheet = theme;

            _hudObject = new GameObject("ProjectQuint Gameplay HUD");
            // Passing false keeps the local transform, so the HUD object sits at the owner's
            // origin.
            _hudObject.transform.SetParent(owner.transform, false);
            _document = _hudObject.AddComponent<UIDocument>();
            // Panel settings and theme must be present before UI Toolkit builds the tree.
            _document.enabled = false;
            _document.panelSettings = _panelSettings;
            // The PanelSettings sortingOrder orders this panel among others; this value orders the
            // document within its own panel.
            _document.sortingOrder = 100f;
            _document.enabled = true;

            var visualTreeRoot = _document.rootVisualElement;
            // Ignore picking keeps the HUD root from receiving pointer events, so input reaches
            // what lies beneath it.
            visualTreeRoot.pickingMode = PickingMode.Ignore;
            visualTreeRoot.styleSheets.Add(styleSheet);
            VisualElement cloneParent = visualTreeRoot;
            // The viewport is placed at TargetRect and clips overflow. The source holds the full
            // source-size tree, scaled by Scale from its top-left and shifted by -crop*Scale so
            // the crop origin lands at the viewport's corner. Example: crop x 100, Scale 0.5 gives
            // left -50, so source x 100 maps to 100*0.5-50 = 0.
            if (_hasFixedSurface)
            {
                VisualElement viewport = new VisualElement { name = "gameplay-hud-surface-viewport", pickingMode = PickingMode.Ignore };
                viewport.style.position = Position.Absolute;
                viewport.style.left = _surface.TargetRect.x;
                viewport.style.top = _surface.TargetRect.y;
                viewport.style.width = _surface.TargetRect.width;
                viewport.style.height = _surface.TargetRect.height;
                viewport.style.overflow = Overflow.Hidden;
                visualTreeRoot.Add(viewport);

                VisualElement source = new VisualElement { name = "gameplay-hud-surface-source", pickingMode = PickingMode.Ignore };
                source.style.position = Position.Absolute;
                source.style.left = -_surface.SourceCrop.x * _surface.Scale;
                source.style.top = -_surface.SourceCrop.y * _surface.Scale;
                source.style.width = _surface.SourceWidth;
                source.style.height = _surface.SourceHeight;
                source.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(0f, 0f));
                source.style.scale = new StyleScale(new Scale(new Vector3(_surface.Scale, _surface.Scale, 1f)));
                viewport.Add(source);
                cloneParent = source;
            }
            // The template is cloned into the scaled source element when a surface exists,
            // otherwise straight into the document root.
            template.CloneTree(cloneParent);
            _root = Require<VisualElement>(cloneParent, "hud-root");
            // Like the UXML assets, the font is required, and construction throws if it cannot be
            // loaded.
            var gameplayFont = Resources.Load<Font>("ProjectQuint/Fonts/Rajdhani-Bold");
            if (gameplayFont == null)
                throw new InvalidOperationException("The ProjectQuint Rajdhani gameplay font is missing.");
            DaylightPrismFontPolicy.ApplyFont(_root, gameplayFont);
            // The HUD starts hidden to match _visible being false; SetVisible(true) reveals it.
            _root.style.display = DisplayStyle.None;

            // Each lookup throws with the element name when the template lacks it, so a mismatched
            // UXML fails here rather than during play.
            _bgaStatus = Require<Label>(_root, "bga-status");
            _comboGroup = Require<VisualElement>(_root, "combo-group");
            _comboCaption = Require<Label>(_root, "combo-caption");
            _comboValue = Require<Label>(_root, "combo-value");
            _rateGroup = Require<VisualElement>(_root, "rate-group");
            _rateCaption = Require<Label>(_root, "rate-caption");
            _accuracyValue = Require<Label>(_root, "accuracy-value");
            _timingMeter = Require<VisualElement>(_root, "timing-meter");
            _timingFast = Require<Label>(_root, "timing-fast");
            _timingLate = Require<Label>(_root, "timing-late");
            _timingPerfectZone = Require<VisualElement>(_root, "timing-perfect-zone");
            _timingLine = Require<VisualElement>(_root, "timing-line");
            _timingTicks = Require<VisualElement>(_root, "timing-ticks");
            _timingMarkers = Require<VisualElement>(_root, "timing-markers");
            _judgementGroup = Require<VisualElement>(_root, "judgement-group");
            _judgementGlows[0] = Require<Label>(_root, "judgement-glow-left");
            _judgementGlows[1] = Require<Label>(_root, "judgement-glow-right");
            _judgementGlows[2] = Require<Label>(_root, "judgement-glow-top");
            _judgementGlows[3] = Require<Label>(_root, "judgement-glow-bottom");
            _judgementCore = Require<Label>(_root, "judgement-core");
            _timingDirection = Require<Label>(_root, "timing-direction");
            _bottomStats = Require<VisualElement>(_root, "bottom-stats");
            _scoreValue = Require<Label>(_root, "score-value");
            _maxComboValue = Require<Label>(_root, "max-combo-value");
            _judgementCounts = Require<VisualElement>(_root, "judgement-counts");
            _judgementCountCaptions[0] = Require<Label>(_root, "kool-count-caption");
            _judgementCountCaptions[1] = Require<Label>(_root, "cool-count-caption");
            _judgementCountCaptions[2] = Require<Label>(_root, "good-count-caption");
            _judgementCountCaptions[3] = Require<Label>(_root, "miss-count-caption");
            _judgementCountValues[0] = Require<Label>(_root, "kool-count");
            _judgementCountValues[1] = Require<Label>(_root, "cool-count");
            _judgementCountValues[2] = Require<Label>(_root, "good-count");
            _judgementCountValues[3] = Require<Label>(_root, "miss-count");
            _gaugeGroup = Require<VisualElement>(_root, "gauge-group");
            _gaugeType = Require<Label>(_root, "gauge-type");
            _gaugeValue = Require<Label>(_root, "gauge-value");
            _gaugeFrame = Require<VisualElement>(_root, "gauge-frame");
            _gaugeFill = Require<VisualElement>(_root, "gauge-fill");
            _gaugeFillCap = Require<VisualElement>(_root, "gauge-fill-cap");
            _gaugeClearBorder = Require<VisualElement>(_root, "gauge-clear-border");
            _gaugeBorderLabel = Require<Label>(_root, "gauge-border-label");
            _gaugeShiftGroup = Require<VisualElement>(_root, "gauge-shift-group");
            _gaugeShiftCaption = Require<Label>(_root, "gauge-shift-caption");
            _gaugeShiftRoute = Require<Label>(_root, "gauge-shift-route");
            _completionGroup = Require<VisualElement>(_root, "completion-group");
            _completionPrimary = Require<Label>(_root, "completion-primary");
            _completionRule = Require<VisualElement>(_root, "completion-rule");
            _completionSecondary = Require<Label>(_root, "completion-secondary");

            // This is the only place these three groups' display is set, so the readout choice is
            // fixed for the presenter's lifetime.
            _comboGroup.style.display = _performanceReadoutsVisible ? DisplayStyle.Flex : DisplayStyle.None;
            _rateGroup.style.display = _performanceReadoutsVisible ? DisplayStyle.Flex : DisplayStyle.None;
            _bottomStats.style.display = _performanceReadoutsVisible ? DisplayStyle.Flex : DisplayStyle.None;

            // The font is also applied to each label individually, on top of the root-level call
            // above.
            ApplyDisplayFont(gameplayFont,
                _bgaStatus, _comboCaption, _comboValue, _rateCaption, _accuracyValue,
                _timingFast, _timingLate, _judgementCore, _timingDirection,
                _scoreValue, _maxComboValue, _gaugeType, _gaugeValue, _gaugeBorderLabel,
                _gaugeShiftCaption, _gaugeShiftRoute, _completionPrimary, _completionSecondary);
            ApplyDisplayFont(gameplayFont, _judgementGlows);
            ApplyDisplayFont(gameplayFont, _judgementCountCaptions);
            ApplyDisplayFont(gameplayFont, _judgementCountValues);

            // Ticks and markers are created here, but their positions are only set once
            // RefreshLayout knows the meter width.
            CreateTimingElements();
            // The zone's colours are fixed; its rect is set later by RefreshPerfectTimingZone once
            // a layout and an engine exist.
            _timingPerfectZone.style.backgroundColor = WithAlpha(PerfectTimingColor, 0.055f);
            _timingPerfectZone.style.borderLeftColor = WithAlpha(PerfectTimingColor, 0.18f);
            _timingPerfectZone.style.borderRightColor = WithAlpha(PerfectTimingColor, 0.18f);
            ConfigureJudgementGlowOffsets();
        }

        public bool IsVisible => _visible;
        internal bool PerformanceReadoutsVisible => _performanceReadoutsVisible;

        /// <summary>
        /// Only the root display changes. Caches are kept, and because Update returns early while
        /// hidden, nothing refreshes until the HUD is shown again.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (_visible == visible) return;
            _visible = visible;
            _root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Order matters here. ResetForChart must set the engine before RefreshLayout recomputes
        /// the perfect zone from it. RefreshLayout resets _cachedSkin, so skinChanged is computed
        /// after it and is true on the first frame and after any layout change.
        /// </summary>
        public void Update(RhythmJudgementEngine judgement, PlayGauge gauge, double songTime,
            GameplayGearPosition gearPosition, GameplaySkin skin, string bgaStatus,
            bool timingMeterEnabled = true, CourseProgress courseProgress = null)
        {
            // A hidden HUD or a null engine skips the whole frame, including the gauge and BGA
            // status.
            if (!_visible || judgement == null) return;
            if (!ReferenceEquals(_judgementIdentity, judgement)) ResetForChart(judgement);

            RefreshLayout(gearPosition);
            Color accent = ProjectQuintPresentation.SkinAccentColor(skin);
            // Rose uses a pinker muted tone; every other skin shares the blue-grey one.
            Color muted = skin == GameplaySkin.Rose ? new Color(0.68f, 0.49f, 0.55f, 1f) : new Color(0.48f, 0.57f, 0.68f, 1f);
            bool skinChanged = !Equals(_cachedSkin, skin);
            _cachedSkin = skin;

            UpdateStatusText(judgement, courseProgress, accent, muted, songTime, skinChanged);
            // The meter's display is written every frame. When it is disabled, its markers keep
            // their last state but are hidden along with their parent.
            _timingMeter.style.display = timingMeterEnabled ? DisplayStyle.Flex : DisplayStyle.None;
            if (timingMeterEnabled) UpdateTimingMeter(judgement, songTime, accent, muted, skinChanged);
            UpdateJudgement(judgement, songTime, skin, muted);
            UpdateGauge(gauge, accent, skinChanged);
            // Runs every frame even without a notification; with the negative-infinity timestamp
            // it just keeps the banner hidden.
            UpdateGaugeShift(songTime);
            UpdateBgaStatus(bgaStatus, muted, skinChanged);
        }

        /// <summary>
        /// Records when the shift happened and sets the route text. The next Update recomputes
        /// display and opacity from elapsed time, so at equal song time the banner restarts its
        /// fade-in at 0. A change of engine in that Update clears the timestamp and hides the
        /// banner.
        /// </summary>
        public void NotifyGaugeShift(GaugeMode from, GaugeMode to, double songTime)
        {
            _gaugeShiftSongTime = songTime;
            SetText(_gaugeShiftRoute, GaugeModeText.Format(from) + "  →  " + GaugeModeText.Format(to));
            _gaugeShiftGroup.style.display = DisplayStyle.Flex;
            _gaugeShiftGroup.style.opacity = 1f;
        }

        /// <summary>
        /// The caller supplies elapsedSeconds. The group fades in over 0.18 s, stays full until
        /// 0.72 s, and reaches 0 at 0.9 s. Example: 0.09 s gives enter 0.5, exit 1, presence 0.5,
        /// eased 1-0.5³ = 0.875 and scale 0.99. After 0.9 s the group stays displayed at opacity 0
        /// until HideCompletion runs.
        /// </summary>
        public void UpdateCompletion(string primary, string secondary, double elapsedSeconds, GameplaySkin skin)
        {
            // A hidden HUD or a blank primary line hides the completion group instead of drawing
            // it.
            if (!_visible || string.IsNullOrWhiteSpace(primary))
            {
                HideCompletion();
                return;
            }
            _completionVisible = true;
            _completionGroup.style.display = DisplayStyle.Flex;
            SetText(_completionPrimary, primary.Trim());
            // A null secondary becomes empty text, and any whitespace-only secondary hides that
            // label entirely.
            SetText(_completionSecondary, secondary?.Trim() ?? string.Empty);
            _completionSecondary.style.display = string.IsNullOrWhiteSpace(secondary)
                ? DisplayStyle.None : DisplayStyle.Flex;
            float enter = Mathf.Clamp01((float)(elapsedSeconds / 0.18d));
            float exit = Mathf.Clamp01((float)((0.9d - elapsedSeconds) / 0.18d));
            float presence = Mathf.Min(enter, exit);
            // Cubic ease-out makes the fade and the 0.92-to-1 scale rise quickly and settle
            // gently.
            float eased = 1f - Mathf.Pow(1f - presence, 3f);
            _completionGroup.style.opacity = eased;
            _completionGroup.style.scale = new StyleScale(new Scale(new Vector3(
                Mathf.Lerp(0.92f, 1f, eased), Mathf.Lerp(0.92f, 1f, eased), 1f)));
            var color = ProjectQuintPresentation.SkinAccentColor(skin);
            _completionRule.style.backgroundColor = color;
            _completionSecondary.style.color = color;
        }

        /// <summary>
        /// Returns early when already hidden, so repeated calls cost nothing.
        /// </summary>
        public void HideCompletion()
        {
            if (!_completionVisible) return;
            _completionVisible = false;
            _completionGroup.style.display = DisplayStyle.None;
            _completionGroup.style.opacity = 0f;
        }

        /// <summary>
        /// Destroying the HUD GameObject also removes its UIDocument component; the separately
        /// created PanelSettings has to be destroyed on its own.
        /// </summary>
        public void Dispose()
        {
            if (_hudObject != null) DestroyOwnedObject(_hudObject);
            if (_panelSettings != null) DestroyOwnedObject(_panelSettings);
        }

        /// <summary>
        /// Object.Destroy is deferred and only allowed in play mode, so edit-mode teardown uses
        /// DestroyImmediate instead.
        /// </summary>
        private static void DestroyOwnedObject(UnityEngine.Object value)
        {
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }

        /// <summary>
        /// Unknown grades map to an empty string, which leaves the judgement text blank.
        /// </summary>
        internal static string GradeLabel(JudgementGrade grade)
        {
            switch (grade)
            {
                case JudgementGrade.Kool: return "KOOL";
                case JudgementGrade.Cool: return "COOL";
                case JudgementGrade.Good: return "GOOD";
                case JudgementGrade.Miss: return "MISS";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Kool and Cool depend on the skin (Rose or any other), Good is the same gold for every
        /// skin, Miss uses FailureColor, and any other grade is white.
        /// </summary>
        internal static Color GradeColor(JudgementGrade grade, GameplaySkin skin)
        {
            switch (grade)
            {
                case JudgementGrade.Kool:
                    return skin == GameplaySkin.Rose ? new Color(1f, 0.62f, 0.76f, 1f) : new Color(0.52f, 0.84f, 1f, 1f);
                case JudgementGrade.Cool:
                    return skin == GameplaySkin.Rose ? new Color(1f, 0.30f, 0.52f, 1f) : new Color(0.18f, 0.62f, 1f, 1f);
                case JudgementGrade.Good:
                    return new Color(1f, 0.82f, 0.24f, 1f);
                case JudgementGrade.Miss:
                    return FailureColor;
                default:
                    return Color.white;
            }
        }

        /// <summary>
        /// Finds the first descendant with both the given name and type, and throws with the name
        /// when none matches.
        /// </summary>
        private static T Require<T>(VisualElement root, string name) where T : VisualElement
        {
            var element = root.Q<T>(name);
            if (element == null) throw new InvalidOperationException("Gameplay HUD element '" + name + "' is missing.");
            return element;
        }

        /// <summary>
        /// Called once from the constructor. Markers form a fixed pool, 3×24 px at top 24 and
        /// hidden; later code only changes their left, colour and display.
        /// </summary>
        private void CreateTimingElements()
        {
            for (int i = 0; i < _ticks.Length; i++)
            {
                var tick = new VisualElement { name = string.Format("timing-tick-{0}", i), pickingMode = PickingMode.Ignore };
                tick.style.position = Position.Absolute;
                _timingTicks.Add(tick);
                _ticks[i] = tick;
            }

            for (int i = 0; i < _markers.Length; i++)
            {
                var marker = new VisualElement { name = string.Format("timing-marker-{0}", i), pickingMode = PickingMode.Ignore };
                marker.style.position = Position.Absolute;
                marker.style.width = 3f;
                marker.style.height = 24f;
                marker.style.top = 24f;
                marker.style.display = DisplayStyle.None;
                _timingMarkers.Add(marker);
                _markers[i] = marker;
            }
        }

        /// <summary>
        /// Shifts the left and right copies by ±3 px and the top and bottom copies by ±2 px around
        /// the core label.
        /// </summary>
        private void ConfigureJudgementGlowOffsets()
        {
            _judgementGlows[0].style.left = -3f;
            _judgementGlows[1].style.left = 3f;
            _judgementGlows[2].style.top = -2f;
            _judgementGlows[3].style.top = 2f;
        }

        /// <summary>
        /// Clears every value cache so the new chart's numbers are all written. It also clears
        /// effect timestamps, hides the judgement, gauge-shift and marker elements, and sizes the
        /// perfect zone from the new engine. Skin and layout caches are kept, so existing colours
        /// and positions stay.
        /// </summary>
        private void ResetForChart(RhythmJudgementEngine judgement)
        {
            _judgementIdentity = judgement;
            _cachedCombo = int.MinValue;
            _cachedScore = int.MinValue;
            _cachedMaxCombo = int.MinValue;
            for (int i = 0; i < _cachedJudgementCounts.Length; i++) _cachedJudgementCounts[i] = int.MinValue;
            _cachedAccuracyHundredths = int.MinValue;
            _cachedGaugeTenths = int.MinValue;
            _cachedGaugeType = unchecked((GaugeMode)(-1));
            _cachedBgaStatus = null;
            _comboPulseSongTime = double.NegativeInfinity;
            _comboBreakSongTime = double.NegativeInfinity;
            _gaugeShiftSongTime = double.NegativeInfinity;
            _cachedResultSequence = int.MinValue;
            _judgementGroup.style.display = DisplayStyle.None;
            _gaugeShiftGroup.style.display = DisplayStyle.None;
            foreach (var marker in _markers) marker.style.display = DisplayStyle.None;
            RefreshPerfectTimingZone(judgement);
        }

        /// <summary>
        /// Surface mode always uses the fixed source size. Otherwise the live Screen size is used,
        /// so resizing the window relayouts on the next frame.
        /// </summary>
        private void RefreshLayout(GameplayGearPosition gearPosition)
        {
            int width = _hasFixedSurface ? Mathf.RoundToInt(_surface.SourceWidth) : Screen.width;
            int height = _hasFixedSurface ? Mathf.RoundToInt(_surface.SourceHeight) : Screen.height;
            if (_layoutWidth == width && _layoutHeight == height && _layoutGearPosition == gearPosition) return;
            _layoutWidth = width;
            _layoutHeight = height;
            _layoutGearPosition = gearPosition;
            _layout = GameplayHudLayout.Calculate(width, height, gearPosition);
            // Positions and track height depend on the layout, so the skin and gauge caches are
            // invalidated to force recolouring and a gauge redraw this frame.
            _cachedSkin = unchecked((GameplaySkin)(-1));
            _cachedGaugeTenths = int.MinValue;

            SetRect(_comboGroup, _layout.Combo);
            SetRect(_rateGroup, _layout.Rate);
            SetRect(_timingMeter, _layout.TimingMeter);
            SetRect(_judgementGroup, _layout.Judgement);
            SetRect(_bottomStats, _layout.BottomStats);
            SetRect(_judgementCounts, _layout.JudgementCounts);
            SetRect(_gaugeGroup, _layout.GaugeGroup);
            // Status width is 42% of the width, capped at 680: width 1280 gives 537.6, width 1920
            // gives 806.4 capped to 680.
            _bgaStatus.style.width = Mathf.Min(680f, width * 0.42f);
            _gaugeFrame.style.height = _layout.GaugeTrackHeight + 6f;
            // Gauge text offsets and label alignment flip depending on which side of the lane the
            // layout puts the gauge.
            _gaugeType.style.left = _layout.GaugeOnRight ? -30f : -44f;
            _gaugeValue.style.left = _layout.GaugeOnRight ? -30f : -44f;
            _gaugeBorderLabel.style.left = _layout.GaugeOnRight ? 27f : -58f;
            _gaugeBorderLabel.style.unityTextAlign = _layout.GaugeOnRight ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;

            var tickColor = new Color(0.78f, 0.9f, 1f, 1f);
            // Each tick is centred on x = width*i/10 and on y = 36. Index 5 is 22 tall and 2 wide;
            // indices 0 and 10 are 14 tall; the rest are 8. Example: width 600, tick 3 gives x
            // 180, left 179.5, top 32. When the meter is enabled, UpdateTimingMeter later replaces
            // this colour with a skin tint.
            for (int i = 0; i < _ticks.Length; i++)
            {
                bool center = i == 5;
                float tickHeight = center ? 22f : (i % 5 == 0 ? 14f : 8f);
                float tickWidth = center ? 2f : 1f;
                float x = _layout.TimingMeter.width * i / 10f;
                var tick = _ticks[i];
                tick.style.left = x - tickWidth * 0.5f;
                tick.style.top = 36f - tickHeight * 0.5f;
                tick.style.width = tickWidth;
                tick.style.height = tickHeight;
                tick.style.backgroundColor = WithAlpha(tickColor, center ? 0.82f : 0.28f);
            }

            // Uses the current engine, which is null before the first chart;
            // RefreshPerfectTimingZone then does nothing.
            RefreshPerfectTimingZone(_judgementIdentity);
        }

        /// <summary>
        /// Skipped until both an engine and a non-zero meter width exist. On the first frame
        /// ResetForChart hits this guard, and the RefreshLayout that follows draws the zone.
        /// </summary>
        private void RefreshPerfectTimingZone(RhythmJudgementEngine judgement)
        {
            if (judgement == null || _layout.TimingMeter.width <= 0f) return;
            SetRect(_timingPerfectZone, CalculatePerfectTimingZoneRect(
                new Rect(0f, 0f, _layout.TimingMeter.width, _layout.TimingMeter.height),
                judgement.PerfectTimingWindowSeconds, judgement.TimingWindowSeconds));
        }

        /// <summary>
        /// Uses the same 5 px inset per side as the marker mapping, so the zone edges line up with
        /// marker positions. Example: width 600 gives halfWidth 295; perfect 0.02 over window 0.1
        /// gives fraction 0.2, zoneHalf 59, x 241 and width 118. A window of 0 or less gives zero
        /// width, and a negative perfect window counts as 0.
        /// </summary>
        internal static Rect CalculatePerfectTimingZoneRect(
            Rect timingMeter, double perfectTimingWindowSeconds, double timingWindowSeconds)
        {
            float halfWidth = Mathf.Max(0f, timingMeter.width * 0.5f - 5f);
            float fraction = timingWindowSeconds <= 0d
                ? 0f
                : Mathf.Clamp01((float)(Math.Max(0d, perfectTimingWindowSeconds) / timingWindowSeconds));
            float zoneHalf = halfWidth * fraction;
            return new Rect(timingMeter.center.x - zoneHalf, timingMeter.y + 23f, zoneHalf * 2f, 26f);
        }

        private void UpdateStatusText(RhythmJudgementEngine judgement, CourseProgress courseProgress,
            Color accent, Color muted, double songTime, bool skinChanged)
        {
            // A changed sequence means a new judgement. Only a Miss starts the combo-break flash,
            // timed at the current song time.
            if (_cachedResultSequence != judgement.ResultSequence)
            {
                _cachedResultSequence = judgement.ResultSequence;
                if (judgement.LastResult is JudgementResult result && result.Grade == JudgementGrade.Miss)
                    _comboBreakSongTime = songTime;
            }
            if (_cachedCombo != judgement.Combo)
            {
                // Pulses only when the combo rises or is first seen above zero. Example: 12 to 13
                // pulses, but 13 to 0 after a miss does not.
                if (judgement.Combo > 0 && (_cachedCombo == int.MinValue || judgement.Combo > _cachedCombo))
                    _comboPulseSongTime = songTime;
                _cachedCombo = judgement.Combo;
                SetText(_comboValue, _cachedCombo.ToString());
            }
            // With course progress, combined course accuracy and score replace the single chart's
            // values. Accuracy is cached in hundredths rounded away from zero: 97.125 becomes
            // 9712.5, then 9713, shown as "97.13%".
            int accuracyHundredths = (int)Math.Round(
                (courseProgress == null
                    ? judgement.AccuracyPercent
                    : courseProgress.CombinedAccuracyPercent(judgement)) * 100d,
                MidpointRounding.AwayFromZero);
            if (_cachedAccuracyHundredths != accuracyHundredths)
            {
                _cachedAccuracyHundredths = accuracyHundredths;
                SetText(_accuracyValue, string.Format("{0:0.00}%", accuracyHundredths / 100d));
            }
            int displayedScore = courseProgress == null
                ? judgement.Score
                : courseProgress.CombinedScore(judgement);
            if (_cachedScore != displayedScore)
            {
                _cachedScore = displayedScore;
                // Pads the score to seven digits, so 12345 shows as "SCORE  0012345".
                SetText(_scoreValue, string.Format("SCORE  {0:0000000}", _cachedScore));
            }
            if (_cachedMaxCombo != judgement.MaxCombo)
            {
                _cachedMaxCombo = judgement.MaxCombo;
                // N0 groups thousands using the current culture's separator.
                SetText(_maxComboValue, string.Format("MAX COMBO  {0:N0}", _cachedMaxCombo));
            }
            UpdateJudgementCounts(judgement, skinChanged);
            // The combo colour starts 68% of the way from accent to white, and pulse adds up to
            // the remaining 32%. It then moves toward FailureColor by 82% of the break strength. A
            // break widens the number slightly and squashes its height by up to 28%, while a pulse
            // enlarges it by up to 22%.
            float pulse = ProjectQuintPresentation.CalculateComboPulseStrength(
                songTime - _comboPulseSongTime);
            float breakStrength = ProjectQuintPresentation.CalculateComboBreakStrength(
                songTime - _comboBreakSongTime);
            var comboColor = Color.Lerp(Color.Lerp(accent, Color.white, 0.68f + pulse * 0.32f),
                FailureColor, breakStrength * 0.82f);
            _comboValue.style.color = WithAlpha(comboColor, Mathf.Lerp(0.78f, 1f, pulse));
            _comboValue.style.unityTextOutlineColor = WithAlpha(
                Color.Lerp(accent, FailureColor, breakStrength), 0.42f + pulse * 0.34f);
            _comboValue.style.scale = new StyleScale(new Scale(new Vector3(
                1f + pulse * 0.22f + breakStrength * 0.06f,
                1f + pulse * 0.22f - breakStrength * 0.28f, 1f)));
            _accuracyValue.style.color = new Color(1f, 1f, 1f, 0.74f);
            // These colours depend only on the skin, so they are written only on a skin or layout
            // change.
            if (skinChanged)
            {
                _comboCaption.style.color = WithAlpha(muted, 0.72f);
                _rateCaption.style.color = WithAlpha(muted, 0.66f);
                _scoreValue.style.color = WithAlpha(muted, 0.86f);
                _maxComboValue.style.color = accent;
            }
        }

        private void UpdateJudgementCounts(RhythmJudgementEngine judgement, bool skinChanged)
        {
            UpdateJudgementCount(0, JudgementGrade.Kool, judgement.KoolCount, skinChanged);
            UpdateJudgementCount(1, JudgementGrade.Cool, judgement.CoolCount, skinChanged);
            UpdateJudgementCount(2, JudgementGrade.Good, judgement.GoodCount, skinChanged);
            // The miss column shows VisibleMissCount, not a separate raw miss total.
            UpdateJudgementCount(3, JudgementGrade.Miss, judgement.VisibleMissCount, skinChanged);
        }

        /// <summary>
        /// Each column is cached separately. Recolouring uses _cachedSkin, which Update already set
        /// to the current skin before this runs.
        /// </summary>
        private void UpdateJudgementCount(int index, JudgementGrade grade, int count, bool skinChanged)
        {
            if (_cachedJudgementCounts[index] != count)
            {
                _cachedJudgementCounts[index] = count;
                SetText(_judgementCountValues[index], count.ToString("N0"));
            }
            if (skinChanged)
            {
                _judgementCountCaptions[index].style.color = GradeColor(grade, _cachedSkin);
                _judgementCountValues[index].style.color = GradeColor(grade, _cachedSkin);
            }
        }

        /// <summary>
        /// The first pass keeps the strongest flash per direction among recent samples: a negative
        /// offset counts as fast, a positive one as late, and zero as neither. Each label never
        /// dims below alpha 0.24.
        /// </summary>
        private void UpdateTimingMeter(RhythmJudgementEngine judgement, double songTime,
            Color accent, Color muted, bool skinChanged)
        {
            float fastAlpha = 0f;
            float lateAlpha = 0f;
            foreach (var sample in judgement.RecentTimingSamples)
            {
                float alpha = ProjectQuintPresentation.CalculateTimingLabelFlashAlpha(
                    songTime - sample.SongTime);
                if (sample.OffsetSeconds < 0d) fastAlpha = Mathf.Max(fastAlpha, alpha);
                else if (sample.OffsetSeconds > 0d) lateAlpha = Mathf.Max(lateAlpha, alpha);
            }
            _timingFast.style.color = WithAlpha(FastColor, Mathf.Lerp(0.24f, 1f, fastAlpha));
            _timingLate.style.color = WithAlpha(LateColor, Mathf.Lerp(0.24f, 1f, lateAlpha));

            // On a skin change, tick colours switch to a skin-tinted centre colour, overriding the
            // fixed colour RefreshLayout wrote.
            if (skinChanged)
            {
                _timingLine.style.backgroundColor = WithAlpha(muted, 0.28f);
                var center = Color.Lerp(accent, Color.white, 0.68f);
                for (int i = 0; i < _ticks.Length; i++)
                    _ticks[i].style.backgroundColor = WithAlpha(center, i == 5 ? 0.82f : 0.28f);
            }

            // The second pass maps samples in list order onto pooled markers. Faded samples don't
            // use a slot, and mapping stops after 24. The offset is divided by the window and
            // clamped to ±1. Example: width 600, window 0.1, offset -0.05 gives -0.5 and left
            // 300-147.5-1.5 = 151. A zero offset is coloured late.
            IReadOnlyList<TimingSample> samples = judgement.RecentTimingSamples;
            int markerIndex = 0;
            float halfWidth = _layout.TimingMeter.width * 0.5f - 5f;
            float centerX = _layout.TimingMeter.width * 0.5f;
            for (int sampleIndex = 0; sampleIndex < samples.Count && markerIndex < _markers.Length; sampleIndex++)
            {
                var sample = samples[sampleIndex];
                float strength = ProjectQuintPresentation.CalculateTimingMarkerAlpha(songTime - sample.SongTime);
                if (strength <= 0f) continue;
                float clamped = Mathf.Clamp((float)(sample.OffsetSeconds / judgement.TimingWindowSeconds), -1f, 1f);
                var marker = _markers[markerIndex++];
                marker.style.display = DisplayStyle.Flex;
                marker.style.left = centerX + clamped * halfWidth - 1.5f;
                marker.style.backgroundColor = WithAlpha(clamped < 0f ? FastColor : LateColor, strength);
            }
            // Hides every pooled marker not used this frame, so markers from older frames don't
            // linger.
            for (; markerIndex < _markers.Length; markerIndex++) _markers[markerIndex].style.display = DisplayStyle.None;
        }

        private void UpdateJudgement(RhythmJudgementEngine judgement, double songTime,
            GameplaySkin skin, Color muted)
        {
            // Before any result, "READY" shows in a muted colour until song time reaches 0.5;
            // after that the group stays hidden until the first judgement.
            var result = judgement.LastResult;
            if (result == null)
            {
                if (songTime < 0.5)
                {
                    _judgementGroup.style.display = DisplayStyle.Flex;
                    _judgementGroup.style.left = _layout.Judgement.x;
                    SetJudgementText("READY");
                    _judgementCore.style.color = WithAlpha(muted, 0.48f);
                    _judgementCore.style.opacity = 1f;
                    _judgementCore.style.scale = new StyleScale(new Scale(Vector3.one));
                    foreach (var glow in _judgementGlows) glow.style.opacity = 0f;
                    _timingDirection.style.display = DisplayStyle.None;
                    return;
                }

                _judgementGroup.style.display = DisplayStyle.None;
                return;
            }

            // Effect alpha and scale come from the time since the engine's last result, and the
            // group is hidden once the alpha fades to zero.
            double elapsed = songTime - judgement.LastResultTime;
            float alphaValue = ProjectQuintPresentation.CalculateJudgementEffectAlpha(elapsed);
            if (alphaValue <= 0f)
            {
                _judgementGroup.style.display = DisplayStyle.None;
                return;
            }

            var grade = result.Value.Grade;
            var baseColor = GradeColor(grade, skin);
            // Kool is whitened 18% and other grades 8%, so the core text is brighter than the glow
            // copies, which use the base colour.
            float whiteAmount = grade == JudgementGrade.Kool ? 0.18f : 0.08f;
            var solid = Color.Lerp(baseColor, Color.white, whiteAmount);
            float scale = ProjectQuintPresentation.CalculateJudgementEffectScale(elapsed, grade);
            _judgementGroup.style.display = DisplayStyle.Flex;
            _judgementGroup.style.left = _layout.Judgement.x;
            SetJudgementText(GradeLabel(grade));
            _judgementCore.style.color = solid;
            _judgementCore.style.opacity = alphaValue;
            _judgementCore.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));
            foreach (var glow in _judgementGlows)
            {
                glow.style.color = baseColor;
                glow.style.opacity = 0f;
                glow.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));
            }

            // FAST/LATE is shown only for non-miss hits whose offset is not perfect-neutral.
            // IsEarly picks the text and colour, and the alpha is 92% of the judgement alpha.
            if (grade != JudgementGrade.Miss &&
                !RhythmJudgementEngine.IsPerfectTimingNeutral(result.Value.OffsetSeconds))
            {
                _timingDirection.style.display = DisplayStyle.Flex;
                SetText(_timingDirection, result.Value.IsEarly ? "FAST" : "LATE");
                _timingDirection.style.color = WithAlpha(result.Value.IsEarly ? FastColor : LateColor, alphaValue * 0.92f);
            }
            else
            {
                _timingDirection.style.display = DisplayStyle.None;
            }
        }

        private void UpdateGauge(PlayGauge gauge, Color accent, bool skinChanged)
        {
            // A null gauge hides the group every frame; a later non-null gauge shows it again.
            if (gauge == null)
            {
                _gaugeGroup.style.display = DisplayStyle.None;
                return;
            }
            _gaugeGroup.style.display = DisplayStyle.Flex;

            // Redraws only when the value in tenths, the mode or the skin changes. Example: 72.34
            // gives 723 and "72.3%"; moving to 72.36 gives 724 and triggers a redraw.
            int tenths = Mathf.RoundToInt((float)gauge.Value * 10f);
            if (_cachedGaugeTenths == tenths && _cachedGaugeType == gauge.Mode && !skinChanged) return;
            _cachedGaugeTenths = tenths;
            _cachedGaugeType = gauge.Mode;
            SetText(_gaugeType, GaugeModeText.Format(gauge.Mode));
            SetText(_gaugeValue, string.Format("{0:0.0}%", tenths / 10f));
            // The fill height grows with the value, and the cap's top is measured from the track
            // top. Example: track 400 at 25% gives fill height 100 and cap top 300. The cap hides
            // at exactly zero.
            float normalized = Mathf.Clamp01((float)(gauge.Value / 100d));
            Color fill = ResolveGaugeFillColor(gauge, accent);
            _gaugeFill.style.height = _layout.GaugeTrackHeight * normalized;
            _gaugeFill.style.backgroundColor = fill;
            _gaugeFillCap.style.display = normalized > 0f ? DisplayStyle.Flex : DisplayStyle.None;
            _gaugeFillCap.style.top = _layout.GaugeTrackHeight * (1f - normalized);
            _gaugeValue.style.color = fill;
            // The frame uses the full accent when the gauge is on the right and an accent 30%
            // darker when it is on the left, both at 72% alpha.
            _gaugeFrame.style.backgroundColor = WithAlpha(
                _layout.GaugeOnRight ? accent : Color.Lerp(accent, Color.black, 0.30f), 0.72f);
            // Only Normal mode shows the clear line. Example: track 400 with ClearBorder 80 gives
            // borderTop 80, the line at 79 and the label at 118.
            bool showClearBorder = gauge.Mode == GaugeMode.Normal;
            _gaugeClearBorder.style.display = showClearBorder ? DisplayStyle.Flex : DisplayStyle.None;
            _gaugeBorderLabel.style.display = showClearBorder ? DisplayStyle.Flex : DisplayStyle.None;
            if (showClearBorder)
            {
                float borderTop = _layout.GaugeTrackHeight * (float)(1d - gauge.ClearBorder / 100d);
                _gaugeClearBorder.style.top = borderTop - 1f;
                _gaugeBorderLabel.style.top = 48f + borderTop - 10f;
            }
        }

        /// <summary>
        /// Assist, Easy and Hard switch colour at a value of 30 or below. Every other mode,
        /// including Normal, shows green once cleared and the accent otherwise. A null gauge falls
        /// back to the accent.
        /// </summary>
        internal static Color ResolveGaugeFillColor(PlayGauge gauge, Color accent)
        {
            if (gauge == null) return accent;
            switch (gauge.Mode)
            {
                case GaugeMode.Assist:
                    return gauge.Value <= 30d
                        ? new Color(0.72f, 0.61f, 1f, 1f)
                        : new Color(0.48f, 0.35f, 0.92f, 1f);
                case GaugeMode.Easy:
                    return gauge.Value <= 30d ? FailureColor : new Color(0.92f, 0.97f, 1f, 1f);
                case GaugeMode.Hard:
                    return gauge.Value <= 30d ? FailureColor : accent;
                default:
                    return gauge.IsCleared ? new Color(0.56f, 1f, 0.48f, 1f) : accent;
            }
        }

        /// <summary>
        /// The banner lasts 1.8 s: it fades in over 0.16 s and fades out over the last 0.28 s.
        /// Example: elapsed 1.66 gives exit 0.5, so opacity 0.5 and scale 0.98. A negative elapsed
        /// time, with song time before the notification, hides it.
        /// </summary>
        private void UpdateGaugeShift(double songTime)
        {
            double elapsed = songTime - _gaugeShiftSongTime;
            if (elapsed < 0d || elapsed >= 1.8d)
            {
                _gaugeShiftGroup.style.display = DisplayStyle.None;
                return;
            }
            float enter = Mathf.Clamp01((float)(elapsed / 0.16d));
            float exit = Mathf.Clamp01((float)((1.8d - elapsed) / 0.28d));
            float presence = Mathf.Min(enter, exit);
            _gaugeShiftGroup.style.display = DisplayStyle.Flex;
            _gaugeShiftGroup.style.opacity = presence;
            _gaugeShiftGroup.style.scale = new StyleScale(new Scale(new Vector3(
                Mathf.Lerp(0.96f, 1f, presence), Mathf.Lerp(0.96f, 1f, presence), 1f)));
        }

        /// <summary>
        /// A blank status hides the label. Otherwise the text is rewritten only when the status
        /// differs ordinally or the skin changed, and the keyword check ignores case.
        /// </summary>
        private void UpdateBgaStatus(string status, Color muted, bool skinChanged)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                _bgaStatus.style.display = DisplayStyle.None;
                _cachedBgaStatus = string.Empty;
                return;
            }
            _bgaStatus.style.display = DisplayStyle.Flex;
            if (string.Equals(_cachedBgaStatus, status, StringComparison.Ordinal) && !skinChanged) return;
            _cachedBgaStatus = status;
            SetText(_bgaStatus, "BGA  //  " + status);
            bool warning = status.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           status.IndexOf("UNSUPPORTED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           status.IndexOf("MISSING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           status.IndexOf("TIMEOUT", StringComparison.OrdinalIgnoreCase) >= 0;
            _bgaStatus.style.color = warning ? FailureColor : muted;
        }

        /// <summary>
        /// Core and glow copies always carry the same text, so they overlap exactly apart from
        /// their offsets.
        /// </summary>
        private void SetJudgementText(string text)
        {
            SetText(_judgementCore, text);
            foreach (var glow in _judgementGlows) SetText(glow, text);
        }

        /// <summary>
        /// Skips the assignment when the text is ordinally unchanged, so per-frame calls don't
        /// touch an unchanged label.
        /// </summary>
        private static void SetText(Label label, string text)
        {
            if (!string.Equals(label.text, text, StringComparison.Ordinal)) label.text = text;
        }

        /// <summary>
        /// Null entries are skipped rather than passed to the font policy.
        /// </summary>
        private static void ApplyDisplayFont(Font font, params Label[] labels)
        {
            foreach (var label in labels) if (label != null) DaylightPrismFontPolicy.ApplyFont(label, font);
        }

        /// <summary>
        /// Writes all four style values. The element only lands exactly at the rect if the
        /// stylesheet positions it absolutely.
        /// </summary>
        private static void SetRect(VisualElement element, Rect rect)
        {
            element.style.left = rect.x;
            element.style.top = rect.y;
            element.style.width = rect.width;
            element.style.height = rect.height;
        }

        /// <summary>
        /// Color is a struct, so only the local copy is changed; the alpha is clamped to the 0..1
        /// range.
        /// </summary>
        private static Color WithAlpha(Color color, float alpha)
        {
            color.a = Mathf.Clamp01(alpha);
            return color;
        }
    }
}
