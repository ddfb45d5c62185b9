/*
 * Builds and drives one UI Toolkit surface for the loading, quick options, pause, game over,
 * results, course results and error screens of a play session. The constructor loads the tree,
 * styles, theme and fonts from Resources, creates its own panel settings and a child GameObject
 * with a UIDocument, looks up every named element, and wires pointer input to
 * SessionScreensCallbacks, so the controller decides what a hover or click does. The controller
 * then calls the Update method for the current screen; each one routes through SetActiveScreen and
 * fills content only while the surface is visible, and menu highlights are cached per menu. Quick
 * options close through a modal motion whose completion callback finally hides the root. Results
 * timing bars are rebuilt only when a signature changes, and course stages use a virtualized
 * ListView whose rows load thumbnails asynchronously. Dispose destroys the objects the constructor
 * created.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Course;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Core.Progression;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// UI Toolkit Daylight Prism implementation for loading, quick options, pause, game over, results,
    /// course results, and error screens.
    /// </summary>
    public sealed class SessionScreensPresenter : IDisposable
    {
        /// <summary>
        /// Resources paths for the UXML tree, the token, component and session style sheets, and
        /// the runtime theme; the constructor throws if any of them, or either font, fails to load.
        /// </summary>
        private const string ResourcePath = "ProjectQuint/UI/SessionDaylightPrism";
        private const string TokenStyleResourcePath = "ProjectQuint/UI/DaylightPrismTokens";
        private const string ComponentStyleResourcePath = "ProjectQuint/UI/DaylightPrismComponents";
        private const string SessionStyleResourcePath = "ProjectQuint/UI/SessionDaylightPrismStyles";
        private const string ThemeResourcePath = "ProjectQuint/UI/UnityDefaultRuntimeTheme";
        /// <summary>
        /// USS class that UpdateSelection toggles on the highlighted row or button of the quick
        /// options, pause, game over and course result menus.
        /// </summary>
        private const string SelectedClass = "pq-selected";
        /// <summary>
        /// Child of the owner that carries the UIDocument; Dispose destroys it along with the panel
        /// settings created for it.
        /// </summary>
        private readonly GameObject _screenObject;
        private readonly PanelSettings _panelSettings;
        private readonly UIDocument _document;
        private readonly VisualElement _root;
        private readonly SessionScreensCallbacks _callbacks;
        private readonly Font _displayFont;
        private readonly Font _multilingualFont;
        /// <summary>
        /// Together with _resultsAnalysisSignature this is the cache key UpdateResultsAnalysis
        /// checks before rebuilding the timing bars; both change only when that rebuild runs.
        /// </summary>
        private ProjectQuint.Core.Judgement.RhythmJudgementEngine _resultsAnalysisSource;
        private int _resultsAnalysisSignature = int.MinValue;

        /// <summary>
        /// One slot per screen, filled in the constructor in the order loading, quick options,
        /// pause, game over, results, course results, error. Code finds a screen at index
        /// (int)SessionScreenKind minus one, so the enum values must follow that order starting at
        /// one.
        /// </summary>
        private readonly VisualElement[] _screens = new VisualElement[7];
        private readonly Label _loadingTitle;
        private readonly Label _loadingDetail;
        private readonly Label _loadingPercent;
        private readonly Label _loadingCount;
        private readonly VisualElement _loadingProgress;
        private readonly VisualElement _loadingIndeterminate;
        private readonly Image _loadingThumbnail;
        private readonly Label _loadingSongTitle;
        private readonly Label _loadingSongArtist;
        private readonly Label _loadingSongMeta;
        private readonly DaylightModalMotion _quickModalMotion;

        /// <summary>
        /// Quick option rows and their value labels share the row index used by
        /// QuickOptionsSessionScreenModel.ValueAt and by QuickResultForRow.
        /// </summary>
        private readonly VisualElement[] _quickRows = new VisualElement[ProjectQuintPresentation.QuickOptionRowCount];
        private readonly Label[] _quickValues = new Label[ProjectQuintPresentation.QuickOptionRowCount];
        /// <summary>
        /// The -1 starting values of the menu selection caches match no index, so the first
        /// UpdateSelection call on each menu always writes the selected class.
        /// </summary>
        private int _quickSelected = -1;
        private readonly VisualElement[] _pauseButtons = new VisualElement[3];
        private readonly Image _pauseThumbnail;
        private readonly Label _pauseSongTitle;
        private readonly Label _pauseSongArtist;
        private readonly Label _pauseSongTime;
        private readonly VisualElement _pauseSongProgress;
        private readonly Label _pauseNoteSpeed;
        private readonly Label _pauseAudioLatency;
        private int _pauseSelected = -1;
        private readonly VisualElement[] _gameOverButtons = new VisualElement[2];
        private readonly Label _gameOverGauge;
        private int _gameOverSelected = -1;
        private readonly Label _resultsState;
        private readonly Label _resultsPlayedAt;
        private readonly Label _resultsKeyMode;
        private readonly PlayerCapsuleView _resultsProfileCapsule;
        private readonly Label _resultsRank;
        private readonly Label _resultsTitle;
        private readonly Label _resultsArtist;
        private readonly Label _resultsDifficulty;
        private readonly Label _resultsFacts;
        private readonly Label _resultsScore;
        private readonly Label _resultsScoreBaseline;
        private readonly Label _resultsAccuracy;
        private readonly Label _resultsCombo;
        private readonly Label _resultsPure;
        private readonly Label _resultsPlayRating;
        private readonly DaylightMetricDeltaView _resultsScoreMetric;
        private readonly DaylightMetricDeltaView _resultsAccuracyMetric;
        private readonly DaylightMetricDeltaView _resultsComboMetric;
        private readonly DaylightMetricDeltaView _resultsPureMetric;
        /// <summary>
        /// Indices 0 to 3 of the judgement arrays hold the kool, cool, good and miss entries in
        /// that order, as bound in the constructor and read in UpdateResults.
        /// </summary>
        private readonly DaylightMetricDeltaView[] _resultsJudgementMetrics = new DaylightMetricDeltaView[4];
        private readonly Label[] _resultsJudgements = new Label[4];
        private readonly VisualElement[] _resultsJudgementSegments = new VisualElement[4];
        private readonly Label _resultsFast;
        private readonly Label _resultsLate;
        private readonly Label _resultsAverageTiming;
        private readonly Label _resultsTiming;
        /// <summary>
        /// The 25 histogram bars are created in code rather than found in the tree;
        /// UpdateResultsAnalysis maps histogram entry i to bar i and places the middle bar, index
        /// 12, at zero timing offset.
        /// </summary>
        private readonly VisualElement[] _resultsTimingBars = new VisualElement[25];
        private readonly Label _resultsGauge;
        private readonly VisualElement _resultsGaugeFill;
        private readonly Label _resultsRatingDelta;
        private readonly Label _resultsRatingPlay;
        private readonly Label _resultsRatingPrevious;
        private readonly Label _resultsRatingCurrent;
        private readonly VisualElement _resultsTimingNeutralBand;
        private readonly VisualElement _resultsTimingAverageMarker;
        private readonly Label _resultsSaveError;
        private readonly Image _resultsBackground;
        private readonly Image _resultsThumbnail;
        private readonly VisualElement _resultsThumbnailPlaceholder;
        private readonly Label _courseProvider;
        private readonly PlayerCapsuleView _courseProfileCapsule;
        private readonly VisualElement _courseLamp;
        private readonly Label _courseState;
        private readonly Label _courseName;
        private readonly Label _courseStages;
        private readonly Label _courseEmblem;
        private readonly ListView _courseStageList;
        /// <summary>
        /// Backing list for the stage ListView; it holds only the indices 0 to n-1, and the bind
        /// callback looks up the stage and its result from _boundCourse and _boundCourseProgress.
        /// </summary>
        private readonly List<int> _courseStageIndices = new();
        private readonly LibraryRowThumbnailCache _courseThumbnailCache;
        private readonly Label _courseScore;
        private readonly Label _courseAccuracy;
        private readonly Label _courseExScore;
        private readonly Label _courseExRate;
        private readonly Label _courseBreakPoint;
        private readonly Label _courseCombo;
        private readonly Label _courseGauge;
        private readonly Label _courseTrophy;
        private readonly Label _courseCertification;
        private readonly Label _courseJudgements;
        private readonly VisualElement[] _courseButtons = new VisualElement[2];
        /// <summary>
        /// Course and progress references that the stage list was last built for. They are compared
        /// by reference, so the list is rebuilt only when either object changes, not when its
        /// contents change.
        /// </summary>
        private AeryCourseDefinition _boundCourse;
        private CourseProgress _boundCourseProgress;
        private int _courseSelected = -1;
        private readonly Label _errorTitle;
        private readonly Label _errorDetail;
        /// <summary>
        /// _visible and _activeScreen are independent: update calls can change the route while
        /// hidden, and SetVisible later shows whichever screen was last routed.
        /// </summary>
        private bool _visible;
        private SessionScreenKind _activeScreen;

        /// <summary>Creates and binds the canonical Daylight Prism session, loading, results, course, and error surface.</summary>
        public SessionScreensPresenter(GameObject owner, SessionScreensCallbacks callbacks)
        {
            // Arguments are checked before any asset is loaded or any object is created.
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            _callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));
            VisualTreeAsset tree = Resources.Load<VisualTreeAsset>(ResourcePath);
            StyleSheet tokens = Resources.Load<StyleSheet>(TokenStyleResourcePath);
            StyleSheet components = Resources.Load<StyleSheet>(ComponentStyleResourcePath);
            StyleSheet style = Resources.Load<StyleSheet>(SessionStyleResourcePath);
            ThemeStyleSheet theme = Resources.Load<ThemeStyleSheet>(ThemeResourcePath);
            _displayFont = Resources.Load<Font>("ProjectQuint/Fonts/Rajdhani-Bold");
            _multilingualFont = Resources.Load<Font>("ProjectQuint/Fonts/Pretendard-SemiBold");
            // All seven assets are required. The check runs before the panel settings and
            // GameObject are created, so a missing asset throws without leaving new objects
            // behind.
            if (tree == null || tokens == null || components == null || style == null || theme == null || _displayFont == null || _multilingualFont == null)
                throw new InvalidOperationException("The Daylight Prism session UXML, USS, runtime theme, or fonts are missing.");

            // Each presenter creates its own panel settings. They scale against a 1920x1080
            // reference, blend width and height matching equally at 0.5, and sort at 1200, so this
            // panel draws above panels with a lower sorting order.
            _panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            _panelSettings.name = "ProjectQuint Daylight Prism Session Panel";
            _panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            _panelSettings.referenceResolution = new Vector2Int(1920, 1080);
            _panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panelSettings.match = 0.5f;
            _panelSettings.sortingOrder = 1200f;
            _panelSettings.themeStyleSheet = theme;

            // Parented to the owner without keeping world position; destroying the owner also
            // removes this child, in addition to the explicit destroy in Dispose.
            _screenObject = new GameObject("ProjectQuint Daylight Prism Session Screens");
            _screenObject.transform.SetParent(owner.transform, false);
            // The thumbnail cache is given the same host object and is disposed in Dispose before
            // that object is destroyed.
            _courseThumbnailCache = new LibraryRowThumbnailCache(_screenObject);
            _document = _screenObject.AddComponent<UIDocument>();
            // The document is disabled while its panel settings are assigned and enabled
            // afterwards, so it attaches to this panel before rootVisualElement is read below.
            _document.enabled = false;
            _document.panelSettings = _panelSettings;
            _document.sortingOrder = 1200f;
            _document.enabled = true;

            // Style sheets are attached to the document root before the tree is cloned into it, so
            // the cloned elements resolve their styles against the token, component and session
            // rules.
            VisualElement rootVisual = _document.rootVisualElement;
            rootVisual.styleSheets.Add(tokens);
            rootVisual.styleSheets.Add(components);
            rootVisual.styleSheets.Add(style);
            tree.CloneTree(rootVisual);
            // Every later lookup goes through Require, so a renamed or missing element in the UXML
            // stops construction with an InvalidOperationException that names it.
            _root = Require<VisualElement>(rootVisual, "session-root");
            DaylightPrismFontPolicy.Apply(_root, _multilingualFont, _displayFont);
            // The whole surface and each screen start hidden. _activeScreen starts at its default
            // value, which matches no screen slot, so nothing shows until SetActiveScreen and
            // SetVisible are both called.
            _root.style.display = DisplayStyle.None;
            _screens[0] = Require<VisualElement>(_root, "loading-screen");
            _screens[1] = Require<VisualElement>(_root, "quick-options-screen");
            _screens[2] = Require<VisualElement>(_root, "pause-screen");
            _screens[3] = Require<VisualElement>(_root, "game-over-screen");
            _screens[4] = Require<VisualElement>(_root, "results-screen");
            _screens[5] = Require<VisualElement>(_root, "course-results-screen");
            _screens[6] = Require<VisualElement>(_root, "error-screen");
            for (int i = 0; i < _screens.Length; i++) _screens[i].style.display = DisplayStyle.None;
            // The modal motion animates the quick options panel and scrim.
            // CompleteQuickOptionsHide is its completion callback, which is how the surface is
            // finally hidden after quick options close.
            _quickModalMotion = new DaylightModalMotion(_root, Require<VisualElement>(_root, "quick-modal"), Require<VisualElement>(_root, "quick-scrim"), CompleteQuickOptionsHide);

            // The header and shortcut views are not kept; the presenter never updates these
            // headers or shortcut labels after construction.
            new DaylightHeaderView(Require<VisualElement>(_root, "loading-header"), "LOADING", "PREPARING PLAY SESSION", DaylightHeaderVariant.Screen, DaylightHeaderTone.Dark, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_root, "quick-header"), "QUICK MENU", "SPACE / ESC CLOSE", DaylightHeaderVariant.Compact, DaylightHeaderTone.Light, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_root, "pause-header"), "PAUSED", "PLAY SESSION SUSPENDED", DaylightHeaderVariant.Compact, DaylightHeaderTone.Light, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_root, "game-over-header"), "GAME OVER", "GAUGE DEPLETED", DaylightHeaderVariant.Compact, DaylightHeaderTone.Light, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_root, "results-header-title"), "STAGE RESULT", string.Empty, DaylightHeaderVariant.Screen, DaylightHeaderTone.Dark, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_root, "course-results-header-title"), "COURSE RESULT", string.Empty, DaylightHeaderVariant.Screen, DaylightHeaderTone.Dark, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_root, "error-header"), "SYSTEM ERROR", "PROJECT QUINT COULD NOT CONTINUE", DaylightHeaderVariant.Compact, DaylightHeaderTone.Light, _multilingualFont, _displayFont);
            new DaylightShortcutButtonView(Require<VisualElement>(_root, "loading-cancel"), "ESC", "BACK", _multilingualFont, _displayFont, "loading-cancel-label");
            new DaylightShortcutButtonView(Require<VisualElement>(_root, "quick-close"), "ESC", "CLOSE", _multilingualFont, _displayFont, "quick-close-label");

            _loadingTitle = Require<Label>(_root, "loading-title");
            _loadingDetail = Require<Label>(_root, "loading-detail");
            _loadingPercent = Require<Label>(_root, "loading-percent");
            _loadingCount = Require<Label>(_root, "loading-count");
            _loadingProgress = Require<VisualElement>(_root, "loading-progress");
            _loadingIndeterminate = Require<VisualElement>(_root, "loading-indeterminate");
            _loadingThumbnail = Require<Image>(_root, "loading-thumbnail");
            _loadingSongTitle = Require<Label>(_root, "loading-song-title");
            _loadingSongArtist = Require<Label>(_root, "loading-song-artist");
            _loadingSongMeta = Require<Label>(_root, "loading-song-meta");
            // Loading cancel calls its callback directly on click; the loading screen has no
            // selection state.
            Require<VisualElement>(_root, "loading-cancel").AddManipulator(new Clickable(_callbacks.LoadingCancelRequested));
            for (int i = 0; i < _quickRows.Length; i++)
            {
                // The loop variable is copied because a C# for loop shares one variable across
                // iterations; without the copy, every handler would see the final count.
                int capturedRow = i;
                _quickRows[i] = Require<VisualElement>(_root, $"quick-row-{i}");
                _quickValues[i] = Require<Label>(_root, $"quick-value-{i}");
                // Hover only asks the controller to select the row. The highlight is drawn later,
                // when the controller calls UpdateQuickOptions with the new selected row.
                _quickRows[i].RegisterCallback<PointerEnterEvent>(_ => _callbacks.QuickOptionsSelectionRequested(capturedRow));
                // Each arrow first selects its row and then sends a result built by
                // QuickResultForRow with direction -1 or +1, so the change applies to the clicked
                // row even if another row was highlighted.
                Require<VisualElement>(_root, $"quick-left-{i}").AddManipulator(new Clickable(() =>
                {
                    _callbacks.QuickOptionsSelectionRequested(capturedRow);
                    _callbacks.QuickOptionsActionRequested(QuickResultForRow(capturedRow, -1));
                }));
                Require<VisualElement>(_root, $"quick-right-{i}").AddManipulator(new Clickable(() =>
                {
                    _callbacks.QuickOptionsSelectionRequested(capturedRow);
                    _callbacks.QuickOptionsActionRequested(QuickResultForRow(capturedRow, 1));
                }));
            }

            // Close sends a result with only Close set, regardless of which row is selected.
            Require<VisualElement>(_root, "quick-close").AddManipulator(new Clickable(() =>
                _callbacks.QuickOptionsActionRequested(new QuickOptionsUiResult { Close = true })));
            // Buttons are found by prefix plus index, and index i is cast to PauseMenuAction. The
            // UXML elements pause-action-0 to pause-action-2 must therefore line up with the enum
            // values, and the same holds for the game over and course result buttons.
            BindActionButtons(_pauseButtons, "pause-action-", _callbacks.PauseSelectionRequested, index => _callbacks.PauseActionRequested((PauseMenuAction)index));
            _pauseThumbnail = Require<Image>(_root, "pause-thumbnail");
            _pauseSongTitle = Require<Label>(_root, "pause-song-title");
            _pauseSongArtist = Require<Label>(_root, "pause-song-artist");
            _pauseSongTime = Require<Label>(_root, "pause-song-time");
            _pauseSongProgress = Require<VisualElement>(_root, "pause-song-progress");
            _pauseNoteSpeed = Require<Label>(_root, "pause-note-speed");
            _pauseAudioLatency = Require<Label>(_root, "pause-audio-latency");
            BindActionButtons(_gameOverButtons, "game-over-action-", _callbacks.GameOverSelectionRequested, index => _callbacks.GameOverActionRequested((GameOverMenuAction)index));
            _gameOverGauge = Require<Label>(_root, "game-over-gauge");

            _resultsState = Require<Label>(_root, "results-state");
            _resultsPlayedAt = Require<Label>(_root, "results-played-at");
            _resultsKeyMode = Require<Label>(_root, "results-key-mode");
            // Profile capsules are created inside host elements, not looked up. SetProfileImage
            // pushes the same texture to both the results capsule and the course capsule.
            _resultsProfileCapsule = PlayerCapsuleView.Create(Require<VisualElement>(_root, "results-player-capsule-host"), _multilingualFont, _displayFont);
            _resultsRank = Require<Label>(_root, "results-rank");
            _resultsTitle = Require<Label>(_root, "results-title");
            _resultsArtist = Require<Label>(_root, "results-artist");
            _resultsDifficulty = Require<Label>(_root, "results-difficulty");
            _resultsFacts = Require<Label>(_root, "results-facts");
            _resultsScore = Require<Label>(_root, "results-score");
            _resultsScoreBaseline = Require<Label>(_root, "results-score-baseline");
            _resultsAccuracy = Require<Label>(_root, "results-accuracy");
            _resultsCombo = Require<Label>(_root, "results-combo");
            _resultsPure = Require<Label>(_root, "results-pure");
            _resultsPlayRating = Require<Label>(_root, "results-play-rating");
            // Each metric delta view wraps a value label and a delta label found by name;
            // UpdateResults fills them through SetContent rather than SetText.
            _resultsScoreMetric = new DaylightMetricDeltaView(Require<VisualElement>(_root, "results-score-metric"), "results-score", "results-score-delta", _multilingualFont, _displayFont);
            _resultsAccuracyMetric = new DaylightMetricDeltaView(Require<VisualElement>(_root, "results-accuracy-metric"), "results-accuracy", "results-accuracy-delta", _multilingualFont, _displayFont);
            _resultsComboMetric = new DaylightMetricDeltaView(Require<VisualElement>(_root, "results-combo-metric"), "results-combo", "results-combo-delta", _multilingualFont, _displayFont);
            _resultsPureMetric = new DaylightMetricDeltaView(Require<VisualElement>(_root, "results-pure-metric"), "results-pure", "results-pure-delta", _multilingualFont, _displayFont);
            _resultsJudgements[0] = Require<Label>(_root, "results-kool");
            _resultsJudgements[1] = Require<Label>(_root, "results-cool");
            _resultsJudgements[2] = Require<Label>(_root, "results-good");
            _resultsJudgements[3] = Require<Label>(_root, "results-miss");
            _resultsJudgementMetrics[0] = new DaylightMetricDeltaView(Require<VisualElement>(_root, "results-kool-metric"), "results-kool", "results-kool-delta", _multilingualFont, _displayFont);
            _resultsJudgementMetrics[1] = new DaylightMetricDeltaView(Require<VisualElement>(_root, "results-cool-metric"), "results-cool", "results-cool-delta", _multilingualFont, _displayFont);
            _resultsJudgementMetrics[2] = new DaylightMetricDeltaView(Require<VisualElement>(_root, "results-good-metric"), "results-good", "results-good-delta", _multilingualFont, _displayFont);
            _resultsJudgementMetrics[3] = new DaylightMetricDeltaView(Require<VisualElement>(_root, "results-miss-metric"), "results-miss", "results-miss-delta", _multilingualFont, _displayFont);
            _resultsJudgementSegments[0] = Require<VisualElement>(_root, "results-kool-segment");
            _resultsJudgementSegments[1] = Require<VisualElement>(_root, "results-cool-segment");
            _resultsJudgementSegments[2] = Require<VisualElement>(_root, "results-good-segment");
            _resultsJudgementSegments[3] = Require<VisualElement>(_root, "results-miss-segment");
            _resultsFast = Require<Label>(_root, "results-fast");
            _resultsLate = Require<Label>(_root, "results-late");
            _resultsAverageTiming = Require<Label>(_root, "results-average-timing");
            _resultsTiming = Require<Label>(_root, "results-timing");
            _resultsGauge = Require<Label>(_root, "results-gauge");
            _resultsGaugeFill = Require<VisualElement>(_root, "results-gauge-fill");
            _resultsRatingDelta = Require<Label>(_root, "results-rating-delta");
            _resultsRatingPlay = Require<Label>(_root, "results-rating-play");
            _resultsRatingPrevious = Require<Label>(_root, "results-rating-previous");
            _resultsRatingCurrent = Require<Label>(_root, "results-rating-current");
            _resultsTimingNeutralBand = Require<VisualElement>(_root, "results-timing-neutral-band");
            _resultsTimingAverageMarker = Require<VisualElement>(_root, "results-timing-average-marker");
            // Bars ignore pointer picking, so they never become the target of clicks or hovers on
            // the results screen.
            VisualElement timingBars = Require<VisualElement>(_root, "results-timing-bars");
            for (int i = 0; i < _resultsTimingBars.Length; i++)
            {
                VisualElement bar = new() { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("results-v6-timing-bar");
                timingBars.Add(bar);
                _resultsTimingBars[i] = bar;
            }
            _resultsSaveError = Require<Label>(_root, "results-save-error");
            _resultsBackground = Require<Image>(_root, "results-background");
            _resultsThumbnail = Require<Image>(_root, "results-thumbnail");
            _resultsThumbnailPlaceholder = Require<VisualElement>(_root, "results-thumbnail-placeholder");

            _courseProvider = Require<Label>(_root, "course-results-provider");
            _courseProfileCapsule = PlayerCapsuleView.Create(Require<VisualElement>(_root, "course-results-player-capsule-host"), _multilingualFont, _displayFont);
            _courseLamp = Require<VisualElement>(_root, "course-results-lamp");
            _courseState = Require<Label>(_root, "course-results-state");
            _courseName = Require<Label>(_root, "course-results-name");
            _courseStages = Require<Label>(_root, "course-results-stages");
            _courseEmblem = Require<Label>(_root, "course-results-emblem");
            _courseStageList = Require<ListView>(_root, "course-results-stage-list");
            // The stage list is display only: it takes no focus or selection. It uses fixed-height
            // virtualization, so only visible rows are created and rebound through makeItem and
            // bindItem.
            _courseStageList.focusable = false;
            _courseStageList.selectionType = SelectionType.None;
            _courseStageList.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
            _courseStageList.fixedItemHeight = CourseResultStageRowHeight;
            // itemsSource is the shared index list; UpdateCourseResultStages refills it in place
            // and calls Rebuild instead of assigning a new list.
            _courseStageList.itemsSource = _courseStageIndices;
            _courseStageList.makeItem = MakeCourseResultStageRow;
            _courseStageList.bindItem = BindCourseResultStageRow;
            _courseScore = Require<Label>(_root, "course-results-score");
            _courseAccuracy = Require<Label>(_root, "course-results-accuracy");
            _courseExScore = Require<Label>(_root, "course-results-ex-score");
            _courseExRate = Require<Label>(_root, "course-results-ex-rate");
            _courseBreakPoint = Require<Label>(_root, "course-results-bp");
            _courseCombo = Require<Label>(_root, "course-results-combo");
            _courseGauge = Require<Label>(_root, "course-results-gauge");
            _courseTrophy = Require<Label>(_root, "course-results-trophy");
            _courseCertification = Require<Label>(_root, "course-results-certification");
            _courseJudgements = Require<Label>(_root, "course-results-judgements");
            BindActionButtons(_courseButtons, "course-results-action-", _callbacks.CourseResultsSelectionRequested, index => _callbacks.CourseResultsActionRequested((CourseResultMenuAction)index));

            _errorTitle = Require<Label>(_root, "error-title");
            _errorDetail = Require<Label>(_root, "error-detail");
            // Like loading cancel, the error buttons call their callbacks directly and take no
            // part in selection.
            Require<VisualElement>(_root, "error-retry").AddManipulator(new Clickable(_callbacks.ErrorRetryRequested));
            Require<VisualElement>(_root, "error-home").AddManipulator(new Clickable(_callbacks.ErrorHomeRequested));
        }

        /// <summary>True when the document is visible.</summary>
        public bool IsVisible => _visible;

        /// <summary>Current non-title shell route.</summary>
        public SessionScreenKind ActiveScreen => _activeScreen;

        /// <summary>Shows or hides the complete scene-owned session surface.</summary>
        public void SetVisible(bool visible)
        {
            // Repeated calls with the same value return early, so repeated callers do not restart
            // the modal motion.
            if (_visible == visible) return;
            _visible = visible;
            if (visible)
            {
                _root.style.display = DisplayStyle.Flex;
                // When the surface is shown with quick options routed, the quick screen is
                // displayed again, because CompleteQuickOptionsHide may have set it to none after
                // an earlier hide. The modal motion is then started again.
                if (_activeScreen == SessionScreenKind.QuickOptions)
                {
                    _screens[(int)SessionScreenKind.QuickOptions - 1].style.display = DisplayStyle.Flex;
                    _quickModalMotion.SetVisible(true);
                }
            }
            else
            {
                // Hiding quick options leaves the root displayed so the modal can animate out; the
                // root is set to none only when the motion reports completion through
                // CompleteQuickOptionsHide. Any other screen hides at once.
                if (_activeScreen == SessionScreenKind.QuickOptions)
                    _quickModalMotion.SetVisible(false);
                else
                {
                    _root.style.display = DisplayStyle.None;
                }
            }
        }

        /// <summary>Shows one presentation screen.</summary>
        public void SetActiveScreen(SessionScreenKind screen)
        {
            // Same-screen calls return without touching display styles. For a visible quick
            // options route, they only request the modal show again.
            if (_activeScreen == screen)
            {
                if (_visible && screen == SessionScreenKind.QuickOptions) _quickModalMotion.SetVisible(true);
                return;
            }
            // Leaving quick options starts the modal hide. Its completion callback returns early
            // while _visible is true, so the newly routed screen is not blanked.
            if (_activeScreen == SessionScreenKind.QuickOptions) _quickModalMotion.SetVisible(false);
            _activeScreen = screen;
            // Only the slot at the enum value minus one is shown, and a value with no slot, such
            // as the default zero, hides every screen. Example: a kind whose value is 3 shows slot
            // 2, the pause screen.
            for (int i = 0; i < _screens.Length; i++) _screens[i].style.display = i == (int)screen - 1 ? DisplayStyle.Flex : DisplayStyle.None;
            if (_visible && screen == SessionScreenKind.QuickOptions) _quickModalMotion.SetVisible(true);
        }

        /// <summary>
        /// Callback from the modal motion once its hide finishes. It does nothing if the presenter
        /// was shown again meanwhile, so a late completion cannot blank a screen that is now in use.
        /// </summary>
        private void CompleteQuickOptionsHide()
        {
            if (_visible) return;
            // The quick screen is set to none only if quick options is still the route; the root
            // is hidden in every case that gets past the visibility check.
            if (_activeScreen == SessionScreenKind.QuickOptions)
                _screens[(int)SessionScreenKind.QuickOptions - 1].style.display = DisplayStyle.None;
            _root.style.display = DisplayStyle.None;
        }

        /// <summary>Presents loading progress and selected chart metadata until gameplay receives control.</summary>
        public void UpdateLoading(string title, string detail, int current, int total, double elapsedSeconds, SongLibraryEntry song, Texture thumbnail)
        {
            // Each Update method routes first and then returns while hidden. The route therefore
            // stays in step with the controller even when nothing is drawn, and content is filled
            // in on the next visible call.
            SetActiveScreen(SessionScreenKind.Loading);
            if (!_visible) return;
            // The model does the text and progress math; this method copies its values into the
            // elements.
            LoadingSessionScreenModel model = LoadingSessionScreenModel.Create(title, detail, current, total, elapsedSeconds);
            SetText(_loadingTitle, model.Title);
            SetText(_loadingDetail, model.Detail);
            SetText(_loadingPercent, model.PercentLabel);
            SetText(_loadingCount, model.CountLabel);
            // A null song shows the placeholder title, with empty artist and metadata lines.
            SetText(_loadingSongTitle, song?.DisplayTitle ?? "PREPARING CONTENT");
            SetText(_loadingSongArtist, song?.DisplayArtist ?? string.Empty);
            string bpm = song?.Metadata == null ? string.Empty : BpmDisplayFormatter.Format(song.Metadata.InitialBpm, song.Metadata.MinimumBpm, song.Metadata.MaximumBpm);
            // The metadata has two lines. The first holds the difficulty source and level, with
            // any 'LEVEL ' prefix removed from the compact label, so 'LEVEL 12' becomes 'LV.12'.
            // The second holds the BPM text and the length from FormatClock.
            SetText(_loadingSongMeta, song?.Metadata == null ? string.Empty : $"{song.DifficultySourceLabel.ToUpperInvariant()}  ·  LV.{song.CompactDifficultyLabel.Replace("LEVEL ", string.Empty)}\n{bpm}  ·  {FormatClock(song.DurationSeconds)}");
            if (_loadingThumbnail.image != thumbnail) _loadingThumbnail.image = thumbnail;
            // Determinate loading shows the bar at Progress times 100 percent width. Indeterminate
            // loading hides the bar and shows a sliding pulse instead.
            _loadingProgress.style.width = new Length(model.Progress * 100f, LengthUnit.Percent);
            _loadingProgress.style.display = model.IsDeterminate ? DisplayStyle.Flex : DisplayStyle.None;
            _loadingIndeterminate.style.display = model.IsDeterminate ? DisplayStyle.None : DisplayStyle.Flex;
            if (!model.IsDeterminate)
            {
                // The pulse position repeats every 1/0.52, about 1.92 seconds of elapsed time, and
                // moves left from 0 to 78 percent. Example: 1.0 s gives 0.52, so left is 40.56
                // percent; 2.0 s gives 1.04, which wraps to 0.04, so left is 3.12 percent.
                float pulse = Mathf.Repeat((float)model.ElapsedSeconds * 0.52f, 1f);
                _loadingIndeterminate.style.left = new Length(pulse * 78f, LengthUnit.Percent);
            }
            // The whole loading screen fades in through an opacity taken from the reveal curve in
            // ProjectQuintPresentation.
            _screens[(int)SessionScreenKind.Loading - 1].style.opacity = ProjectQuintPresentation.CalculateLoadingRevealProgress(model.ElapsedSeconds);
        }

        /// <summary>Presents playback options before song start and preserves the selected row.</summary>
        public void UpdateQuickOptions(bool autoPlayEnabled, bool autoScratchEnabled, GameplayGearPosition gearPosition, float noteSpeed, GaugeMode gaugeType, bool gaugeFallbackEnabled, LaneModifier laneModifier, GameplaySkin gameplaySkin, GameplayNoteSkin noteSkin, LongNoteVisualStyle longNoteStyle, BgaDisplayMode bgaDisplayMode, bool laneSeparatorsEnabled, bool timingMeterEnabled, int selectedRow)
        {
            SetActiveScreen(SessionScreenKind.QuickOptions);
            if (!_visible) return;
            // autoScratchEnabled is passed last to the model's Create, after selectedRow, unlike
            // the parameter order of this method.
            QuickOptionsSessionScreenModel model = QuickOptionsSessionScreenModel.Create(autoPlayEnabled, gearPosition, noteSpeed, gaugeType, gaugeFallbackEnabled, laneModifier, gameplaySkin, noteSkin, longNoteStyle, bgaDisplayMode, laneSeparatorsEnabled, timingMeterEnabled, selectedRow, autoScratchEnabled);
            // Value labels are refreshed on every call; the row highlight goes through the
            // selection cache and changes only when the model's selected row changes.
            for (int i = 0; i < _quickValues.Length; i++) SetText(_quickValues[i], model.ValueAt(i));
            UpdateSelection(_quickRows, ref _quickSelected, model.SelectedRow);
        }

        /// <summary>
        /// Shows the pause menu with the song's current position, note speed and audio latency
        /// beside the three action buttons.
        /// </summary>
        public void UpdatePause(int selectedIndex, SongLibraryEntry song, Texture thumbnail, double songTime, double durationSeconds, float noteSpeed, int audioLatencyMilliseconds)
        {
            SetActiveScreen(SessionScreenKind.Pause);
            if (!_visible) return;
            SetText(_pauseSongTitle, song?.DisplayTitle ?? "CURRENT CHART");
            SetText(_pauseSongArtist, song?.DisplayArtist ?? string.Empty);
            // Negative durations count as zero. With a positive duration the time is capped at it;
            // with a zero duration the time is only floored at zero and the progress bar stays
            // empty. Example: 95.4 s into a 90 s song shows 1:30 / 1:30 at 100 percent.
            double duration = Math.Max(0d, durationSeconds);
            double clampedTime = Math.Max(0d, Math.Min(duration > 0d ? duration : songTime, songTime));
            SetText(_pauseSongTime, $"{FormatClock(clampedTime)} / {FormatClock(duration)}");
            _pauseSongProgress.style.width = new Length(duration > 0d ? Mathf.Clamp01((float)(clampedTime / duration)) * 100f : 0f, LengthUnit.Percent);
            // Note speed shows one decimal. Latency carries its sign except at zero: 12 shows '+12
            // ms', -5 shows '-5 ms' and 0 shows '0 ms'.
            SetText(_pauseNoteSpeed, noteSpeed.ToString("0.0"));
            SetText(_pauseAudioLatency, $"{audioLatencyMilliseconds:+0;-0;0} ms");
            if (_pauseThumbnail.image != thumbnail) _pauseThumbnail.image = thumbnail;
            // NormalizeSelection wraps out-of-range indices, so -1 highlights the last of the
            // three buttons and 3 highlights the first.
            UpdateSelection(_pauseButtons, ref _pauseSelected, NormalizeSelection(selectedIndex, _pauseButtons.Length));
        }

        /// <summary>
        /// Shows the game over menu with the depleted gauge mode named in its caption.
        /// </summary>
        public void UpdateGameOver(int selectedIndex, GaugeMode gaugeType)
        {
            SetActiveScreen(SessionScreenKind.GameOver);
            if (!_visible) return;
            SetText(_gameOverGauge, $"{GaugeModeText.Format(gaugeType)} GAUGE DEPLETED");
            // With two buttons, -1 wraps to 1 and 2 wraps to 0.
            UpdateSelection(_gameOverButtons, ref _gameOverSelected, NormalizeSelection(selectedIndex, _gameOverButtons.Length));
        }

        /// <summary>
        /// Fills every results label from ResultsSessionScreenModel. selectedAction goes to the
        /// model, but no results menu highlight is drawn here.
        /// </summary>
        public void UpdateResults(PlayableChart chart, RhythmJudgementEngine judgement, PlayGauge gauge, bool cleared, bool autoPlay, Texture thumbnailTexture, SongPlayRecord previousRecord, ProfileProgressUpdate profileUpdate, RatingUpdate ratingUpdate, string recordSaveError, long playedUtcTicks, ProfileProgressSnapshot profile, int selectedAction, double elapsedSeconds, bool autoScratch = false)
        {
            SetActiveScreen(SessionScreenKind.Results);
            if (!_visible) return;
            // The model needs only the profile's display name; the full profile goes to the
            // capsule.
            ResultsSessionScreenModel model = ResultsSessionScreenModel.Create(chart, judgement, gauge, cleared, autoPlay, thumbnailTexture, previousRecord, profileUpdate, ratingUpdate, recordSaveError, playedUtcTicks, profile.DisplayName, selectedAction, elapsedSeconds, autoScratch);
            SetText(_resultsPlayedAt, model.PlayedAt);
            SetText(_resultsKeyMode, model.KeyMode);
            _resultsProfileCapsule.Update(profile);
            SetText(_resultsState, model.State);
            SetText(_resultsRank, model.Rank);
            // Exactly one rank size class is enabled, chosen by text length: 'A' gets single, 'AA'
            // double, and 'AAA' or longer triple. An empty rank also gets single.
            _resultsRank.EnableInClassList("results-v6-rank--single", model.Rank.Length <= 1);
            _resultsRank.EnableInClassList("results-v6-rank--double", model.Rank.Length == 2);
            _resultsRank.EnableInClassList("results-v6-rank--triple", model.Rank.Length >= 3);
            SetText(_resultsTitle, model.Title);
            SetText(_resultsArtist, model.Artist);
            SetText(_resultsDifficulty, model.Difficulty);
            SetText(_resultsFacts, model.ChartFacts);
            _resultsScoreMetric.SetContent(model.ScoreMetric);
            SetText(_resultsScoreBaseline, model.ScoreBaseline);
            _resultsAccuracyMetric.SetContent(model.AccuracyMetric);
            _resultsComboMetric.SetContent(model.ComboMetric);
            _resultsPureMetric.SetContent(model.PureMetric);
            // The play rating appears twice, in the metric area and in the rating breakdown below.
            SetText(_resultsPlayRating, model.PlayRating);
            _resultsJudgementMetrics[0].SetContent(model.KoolMetric);
            _resultsJudgementMetrics[1].SetContent(model.CoolMetric);
            _resultsJudgementMetrics[2].SetContent(model.GoodMetric);
            _resultsJudgementMetrics[3].SetContent(model.MissMetric);
            SetText(_resultsFast, model.Fast);
            SetText(_resultsLate, model.Late);
            SetText(_resultsAverageTiming, model.AverageTiming);
            SetText(_resultsTiming, model.Timing);
            SetText(_resultsGauge, model.Gauge);
            _resultsGaugeFill.style.width = new Length(model.GaugePercent, LengthUnit.Percent);
            SetText(_resultsRatingPlay, model.PlayRating);
            SetText(_resultsRatingPrevious, model.PreviousRating);
            SetText(_resultsRatingCurrent, model.CurrentRating);
            SetText(_resultsRatingDelta, model.RatingDelta);
            // Delta styling is based on the text. A leading '-' marks a regression and the exact
            // text '0.000' marks neutral; any other text, such as a positive value, gets neither
            // class.
            _resultsRatingDelta.EnableInClassList("is-regression", model.RatingDelta.StartsWith("-", StringComparison.Ordinal));
            _resultsRatingDelta.EnableInClassList("is-neutral", string.Equals(model.RatingDelta, "0.000", StringComparison.Ordinal));
            SetText(_resultsSaveError, model.SaveError);
            // The save error line takes up no space unless it has visible text.
            _resultsSaveError.style.display = string.IsNullOrWhiteSpace(model.SaveError)
                ? DisplayStyle.None
                : DisplayStyle.Flex;
            // One texture serves as both thumbnail and background. When it is null, both images
            // are hidden and the placeholder shows.
            if (_resultsThumbnail.image != model.Thumbnail) _resultsThumbnail.image = model.Thumbnail;
            if (_resultsBackground.image != model.Thumbnail) _resultsBackground.image = model.Thumbnail;
            _resultsThumbnail.style.display = model.Thumbnail == null ? DisplayStyle.None : DisplayStyle.Flex;
            _resultsBackground.style.display = model.Thumbnail == null ? DisplayStyle.None : DisplayStyle.Flex;
            _resultsThumbnailPlaceholder.style.display = model.Thumbnail == null ? DisplayStyle.Flex : DisplayStyle.None;
            // Analysis runs after the labels so the distribution bars and histogram reflect the
            // same model; the reveal opacity is applied last.
            UpdateResultsAnalysis(model, judgement);
            _screens[(int)SessionScreenKind.Results - 1].style.opacity = model.Reveal;
        }

        /// <summary>
        /// Sets the profile picture on both capsules.
        /// </summary>
        public void SetProfileImage(Texture2D texture)
        {
            // Both capsules receive the image even when only one screen is in use, so whichever
            // screen shows next already has it.
            _resultsProfileCapsule.SetImage(texture);
            _courseProfileCapsule.SetImage(texture);
        }

        /// <summary>
        /// Updates proportional result visualizations only. Inputs and selection are owned by the presenter and
        /// controller; this method cannot execute navigation or persistence side effects.
        /// </summary>
        private void UpdateResultsAnalysis(ResultsSessionScreenModel model, RhythmJudgementEngine judgement)
        {
            // Judgement segment widths are recomputed on every call, each as its share of the four
            // counts. Example: 900, 80, 15 and 5 give widths of 90, 8, 1.5 and 0.5 percent.
            int judgementTotal = model.KoolCount + model.CoolCount + model.GoodCount + model.MissCount;
            SetDistributionWidth(_resultsJudgementSegments[0], model.KoolCount, judgementTotal);
            SetDistributionWidth(_resultsJudgementSegments[1], model.CoolCount, judgementTotal);
            SetDistributionWidth(_resultsJudgementSegments[2], model.GoodCount, judgementTotal);
            SetDistributionWidth(_resultsJudgementSegments[3], model.MissCount, judgementTotal);

            // The signature mixes the engine's identity hash, each histogram entry and the hash of
            // the average timing text using multiply-by-31 steps that wrap on overflow. A null
            // engine starts from zero, and a null histogram counts as empty.
            int signature = judgement == null ? 0 : RuntimeHelpers.GetHashCode(judgement);
            IReadOnlyList<int> histogram = model.TimingHistogram ?? Array.Empty<int>();
            for (int i = 0; i < histogram.Count; i++)
                signature = unchecked(signature * 31 + histogram[i]);
            signature = unchecked(signature * 31 + model.AverageTiming.GetHashCode());
            // The bars, neutral band and average marker are rebuilt only when the engine reference
            // or the signature changes, so repeated calls for the same result skip the loop over
            // the bars.
            if (ReferenceEquals(_resultsAnalysisSource, judgement) && _resultsAnalysisSignature == signature)
                return;
            _resultsAnalysisSource = judgement;
            _resultsAnalysisSignature = signature;

            // Peak starts at 1, so an empty or all-zero histogram never divides by zero; every bar
            // then gets zero height.
            int peak = 1;
            for (int i = 0; i < histogram.Count; i++) peak = Math.Max(peak, histogram[i]);
            // The window is floored at 1 ms, so the band and marker math below never divides by
            // zero or a negative value.
            double window = Math.Max(1d, model.TimingWindowMilliseconds);
            for (int i = 0; i < _resultsTimingBars.Length; i++)
            {
                VisualElement bar = _resultsTimingBars[i];
                // Bars past the end of the histogram stay at zero. Histogram entries past bar 24
                // are not drawn, though they still count toward the peak.
                int value = i < histogram.Count ? histogram[i] : 0;
                // Non-empty bars are scaled against the peak with a 2 percent floor, so a single
                // hit stays visible. Example: with a peak of 400, a value of 3 gives 0.75, which
                // is raised to 2 percent, and a value of 200 gives 50 percent.
                bar.style.height = new Length(value <= 0 ? 0f : Math.Max(2f, value * 100f / peak), LengthUnit.Percent);
                // All three tone classes are removed before one is added, so a bar never carries
                // two tones across rebuilds.
                bar.RemoveFromClassList("results-timing-bar--fast");
                bar.RemoveFromClassList("results-timing-bar--neutral");
                bar.RemoveFromClassList("results-timing-bar--late");
                // The 25 bars span -window to +window in steps of window/12, and the neutral test
                // uses window/24, so only the middle bar at zero is neutral. Example with a 120 ms
                // window: bar 11 sits at -10 ms, outside 5 ms, so it is fast; bar 12 is at 0 and
                // is neutral.
                double barFraction = _resultsTimingBars.Length <= 1 ? 0d : (double)i / (_resultsTimingBars.Length - 1);
                double edge = -window + barFraction * window * 2d;
                double binWidth = _resultsTimingBars.Length <= 1 ? window : window / (_resultsTimingBars.Length - 1);
                bar.AddToClassList(Math.Abs(edge) < binWidth ? "results-timing-bar--neutral" : edge < 0d ? "results-timing-bar--fast" : "results-timing-bar--late");
            }

            // The band covers plus and minus the perfect window on the same -window to +window
            // scale and is centered. Example: perfect 20 ms and window 100 ms give a width of 20
            // percent starting at 40 percent.
            float neutralWidth = Mathf.Clamp01((float)(model.PerfectTimingWindowMilliseconds / window));
            _resultsTimingNeutralBand.style.left = new Length((0.5f - neutralWidth * 0.5f) * 100f, LengthUnit.Percent);
            _resultsTimingNeutralBand.style.width = new Length(neutralWidth * 100f, LengthUnit.Percent);
            // The average marker maps -window to 0 percent and +window to 100 percent, clamped at
            // both ends. It reads the engine directly, and a null engine puts it at the center.
            // Example: -10 ms with a 100 ms window is 45 percent.
            float averageLeft = Mathf.Clamp01((float)((judgement?.AverageTimingOffsetMilliseconds ?? 0d) / window * 0.5 + 0.5));
            _resultsTimingAverageMarker.style.left = new Length(averageLeft * 100f, LengthUnit.Percent);
        }

        private static void SetDistributionWidth(VisualElement segment, int count, int total)
        {
            // Negative counts are treated as zero, and a zero or negative total gives zero width,
            // so empty results draw no segments.
            segment.style.width = new Length(total <= 0 ? 0f : Mathf.Max(0f, count) * 100f / total, LengthUnit.Percent);
        }


        /// <summary>Presents attempt-owned course continuation, including its virtualized shared-chart stage rows.</summary>
        public void UpdateCourseResults(AeryCourseDefinition course, CourseProgress progress, double gaugeValue, bool passed, AeryCourseTrophy trophy, bool certificationBadgeEarned, ProfileProgressSnapshot profile, int selectedIndex)
        {
            SetActiveScreen(SessionScreenKind.CourseResults);
            if (!_visible) return;
            CourseResultsSessionScreenModel model = CourseResultsSessionScreenModel.Create(course, progress, gaugeValue, passed, trophy, certificationBadgeEarned, selectedIndex);
            _courseProfileCapsule.Update(profile);
            // The header lamp comes from the passed flag only; stage rows derive their own lamps
            // from each stage result.
            CourseClearLampView.SetState(_courseLamp, passed ? CourseClearLampState.Cleared : CourseClearLampState.Failed);
            SetText(_courseProvider, model.Provider + " COURSE RESULT");
            SetText(_courseState, model.State);
            SetText(_courseName, model.Course);
            SetText(_courseStages, model.Stages);
            // The emblem is the first digit in the course name, or 'Q' when the name has none.
            SetText(_courseEmblem, CourseEmblem(model.Course));
            SetText(_courseScore, model.Score);
            SetText(_courseAccuracy, model.Accuracy);
            SetText(_courseExScore, model.ExScore);
            SetText(_courseExRate, model.ExRate);
            SetText(_courseBreakPoint, model.BreakPoint);
            SetText(_courseCombo, model.MaxCombo);
            SetText(_courseGauge, model.Gauge);
            SetText(_courseTrophy, model.Trophy);
            SetText(_courseCertification, model.Certification);
            SetText(_courseJudgements, model.Judgements);
            // An unearned certification stays visible at reduced opacity rather than being hidden.
            _courseCertification.style.opacity = certificationBadgeEarned ? 1f : 0.52f;
            // Stage rows are refreshed before the selection update, and only when the course or
            // progress reference changes.
            UpdateCourseResultStages(course, progress);
            UpdateSelection(_courseButtons, ref _courseSelected, model.SelectedAction);
        }

        private void UpdateCourseResultStages(AeryCourseDefinition course, CourseProgress progress)
        {
            // Only references are compared, so changes inside the same progress object do not
            // rebuild the rows.
            if (ReferenceEquals(_boundCourse, course) && ReferenceEquals(_boundCourseProgress, progress))
                return;
            _boundCourse = course;
            _boundCourseProgress = progress;
            int recordedResults = progress?.StageResults?.Count ?? 0;
            // The row count is the larger of the course's stage count and the recorded results, so
            // results beyond the defined stages still get rows. A null course with no progress
            // gives an empty list. Example: 4 stages and 2 results give rows 0 to 3, with the last
            // two not played.
            int stageCount = Math.Max(course?.StageCount ?? 0, recordedResults);
            _courseStageIndices.Clear();
            for (int i = 0; i < stageCount; i++) _courseStageIndices.Add(i);
            // Rebuild is needed because the itemsSource list was changed in place rather than
            // replaced.
            _courseStageList.Rebuild();
        }

        private VisualElement MakeCourseResultStageRow()
        {
            // Each slot holds one row built from a lamp, a stage label, a thumbnail, a text column
            // and a result column. Every part ignores picking so the list stays display only.
            VisualElement slot = new() { pickingMode = PickingMode.Ignore };
            slot.focusable = false;
            slot.AddToClassList("course-results-v2__stage-slot");
            VisualElement row = new() { pickingMode = PickingMode.Ignore };
            row.focusable = false;
            row.AddToClassList("course-results-v2__stage-row");
            VisualElement lamp = CourseClearLampView.Create("course-lamp");
            // These label names are what BindCourseResultStageRow queries by, so they must stay in
            // step with the Q calls there.
            Label stage = NewCourseResultLabel("stage", "course-results-v2__stage-index", true);
            VisualElement thumbnail = new() { pickingMode = PickingMode.Ignore };
            thumbnail.AddToClassList("course-results-v2__stage-thumbnail");
            Image image = new()
            {
                name = "thumbnail-image",
                pickingMode = PickingMode.Ignore,
                scaleMode = ScaleMode.ScaleAndCrop
            };
            image.AddToClassList("course-results-v2__stage-thumbnail-image");
            Label mark = NewCourseResultLabel("thumbnail-mark", "course-results-v2__stage-thumbnail-mark", true);
            thumbnail.Add(image);
            thumbnail.Add(mark);
            VisualElement copy = new() { pickingMode = PickingMode.Ignore };
            copy.AddToClassList("course-results-v2__stage-copy");
            copy.Add(NewCourseResultLabel("title", "course-results-v2__stage-title", false));
            copy.Add(NewCourseResultLabel("detail", "course-results-v2__stage-detail", false));
            VisualElement result = new() { pickingMode = PickingMode.Ignore };
            result.AddToClassList("course-results-v2__stage-result");
            result.Add(NewCourseResultLabel("score", "course-results-v2__stage-score", true));
            result.Add(NewCourseResultLabel("accuracy", "course-results-v2__stage-accuracy", true));
            row.Add(lamp);
            row.Add(stage);
            row.Add(thumbnail);
            row.Add(copy);
            row.Add(result);
            slot.Add(row);
            // The binding in userData carries the image and mark, so bind and the async thumbnail
            // callback reach them without queries. It also records which path the row is waiting
            // for.
            slot.userData = new CourseResultStageRowBinding(image, mark);
            return slot;
        }

        private void BindCourseResultStageRow(VisualElement slot, int index)
        {
            VisualElement row = slot.Q<VisualElement>(className: "course-results-v2__stage-row");
            // Elements not made by MakeCourseResultStageRow are left untouched.
            if (!(slot.userData is CourseResultStageRowBinding binding) || row == null)
                return;
            // Reset first clears the image from the row's previous index and forgets its expected
            // path, so a recycled row does not keep another stage's thumbnail.
            binding.Reset(index);
            AeryCourseDefinition course = _boundCourse;
            CourseProgress progress = _boundCourseProgress;
            // Missing course data, or an index past the defined stages, yields a row with
            // placeholder title and detail text.
            SongLibraryEntry stage = course?.Stages != null && index < course.Stages.Length
                ? course.Stages[index]
                : null;
            bool hasResult = progress?.StageResults != null && index < progress.StageResults.Count;
            CourseStageResult result = hasResult ? progress.StageResults[index] : default;
            int stageCount = Math.Max(course?.StageCount ?? 0, _courseStageIndices.Count);
            // The last index is labelled FINAL and the others are numbered from one. Example: with
            // 4 rows, index 3 shows FINAL and index 0 shows STAGE 1.
            SetText(row.Q<Label>("stage"), index == stageCount - 1 ? "FINAL" : $"STAGE {index + 1}");
            SetText(row.Q<Label>("title"), stage?.DisplayTitle ?? "STAGE DATA UNAVAILABLE");
            SetText(row.Q<Label>("detail"), stage == null
                ? "LOCAL CHART DATA UNAVAILABLE"
                : stage.CompactDifficultyLabel + "  /  " + stage.DisplayArtist);
            // Scores are zero-padded to seven digits, so 987654 shows as 0987654. Accuracy has two
            // decimals and is followed by CLEAR or FAILED.
            SetText(row.Q<Label>("score"), hasResult
                ? result.Score.ToString("0000000")
                : "—");
            SetText(row.Q<Label>("accuracy"), hasResult
                ? result.AccuracyPercent.ToString("0.00") + "%  /  " + (result.Cleared ? "CLEAR" : "FAILED")
                : "NOT PLAYED");
            // The lamp shows not played when no result exists; otherwise it shows cleared or
            // failed from the stage result.
            CourseClearLampView.SetState(row.Q<VisualElement>("course-lamp"), !hasResult
                ? CourseClearLampState.NotPlayed
                : result.Cleared
                    ? CourseClearLampState.Cleared
                    : CourseClearLampState.Failed);
            // The placeholder mark is set before any thumbnail work, so it stays shown when the
            // stage or its path is missing or the load never arrives.
            binding.SetPlaceholder(ThumbnailMark(stage?.DisplayTitle));
            if (stage == null)
                return;
            string path = _courseThumbnailCache.Resolve(stage);
            if (string.IsNullOrEmpty(path))
                return;
            // Expect records the path before the request, so ApplyThumbnail can drop a late reply
            // meant for an earlier binding of this recycled row.
            binding.Expect(path);
            _courseThumbnailCache.Request(path, binding.ApplyThumbnail);
        }

        /// <summary>
        /// Pixel height that fixed-height virtualization uses to place each stage row.
        /// </summary>
        private const float CourseResultStageRowHeight = 126f;

        public void UpdateError(string title, string detail)
        {
            SetActiveScreen(SessionScreenKind.Error);
            if (!_visible) return;
            // A blank title falls back to a generic heading. The title and detail are trimmed, and
            // a null detail shows empty.
            SetText(_errorTitle, string.IsNullOrWhiteSpace(title) ? "AN ERROR OCCURRED" : title.Trim());
            SetText(_errorDetail, detail?.Trim() ?? string.Empty);
        }

        public void Dispose()
        {
            // The motion and the cache are disposed before their host object is destroyed.
            _quickModalMotion?.Dispose();
            _courseThumbnailCache?.Dispose();
            if (_screenObject != null)
            {
                // Unity allows the deferred Destroy only in play mode, so DestroyImmediate is used
                // outside it.
                if (Application.isPlaying) UnityEngine.Object.Destroy(_screenObject); else UnityEngine.Object.DestroyImmediate(_screenObject);
            }
            if (_panelSettings != null)
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(_panelSettings); else UnityEngine.Object.DestroyImmediate(_panelSettings);
            }
        }

        internal static int NormalizeSelection(int selection, int count)
        {
            // Wraps any index into 0..count-1, negatives included, because C# % keeps the sign of
            // the dividend. Example: -1 with count 3 gives -1 and then 2, and 7 gives 1. A count
            // of zero or less returns 0.
            if (count <= 0) return 0;
            int normalized = selection % count;
            return normalized < 0 ? normalized + count : normalized;
        }

        internal static QuickOptionsUiResult QuickResultForRow(int row, int direction)
        {
            // Any nonnegative direction, zero included, counts as +1.
            direction = direction < 0 ? -1 : 1;
            QuickOptionsUiResult result = new();
            // The row is wrapped first. Rows 0, 4, 10 and 12 toggle flags, so left and right do
            // the same thing there. Rows 1 to 3 and 5 to 9 step a setting by the direction, with
            // speed moving in steps of 0.1. Every other wrapped row toggles the timing meter.
            switch (NormalizeSelection(row, ProjectQuintPresentation.QuickOptionRowCount))
            {
                case 0: result.ToggleAutoPlay = true; break;
                case 12: result.ToggleAutoScratch = true; break;
                case 1: result.GearPositionDelta = direction; break;
                case 2: result.SpeedDelta = direction * 0.1f; break;
                case 3: result.GaugeTypeDelta = direction; break;
                case 4: result.ToggleGaugeFallback = true; break;
                case 5: result.LaneModifierDelta = direction; break;
                case 6: result.SkinDelta = direction; break;
                case 7: result.NoteSkinDelta = direction; break;
                case 8: result.LongNoteStyleDelta = direction; break;
                case 9: result.BgaDisplayModeDelta = direction; break;
                case 10: result.ToggleLaneSeparators = true; break;
                default: result.ToggleTimingMeter = true; break;
            }
            return result;
        }

        private void BindActionButtons(VisualElement[] buttons, string namePrefix, Action<int> selectionRequested, Action<int> actionRequested)
        {
            // Hover selects and click selects then acts, both by the button's index; callers cast
            // that index to their action enum.
            for (int i = 0; i < buttons.Length; i++)
            {
                int capturedIndex = i;
                buttons[i] = Require<VisualElement>(_root, $"{namePrefix}{i}");
                buttons[i].RegisterCallback<PointerEnterEvent>(_ => selectionRequested(capturedIndex));
                buttons[i].AddManipulator(new Clickable(() =>
                {
                    selectionRequested(capturedIndex);
                    actionRequested(capturedIndex);
                }));
            }
        }

        private static void UpdateSelection(VisualElement[] elements, ref int cachedSelection, int selection)
        {
            // The cache skips the class loop when the selection has not changed. A selection
            // outside the array clears every highlight.
            if (cachedSelection == selection) return;
            cachedSelection = selection;
            for (int i = 0; i < elements.Length; i++) elements[i].EnableInClassList(SelectedClass, i == selection);
        }

        private static T Require<T>(VisualElement root, string name) where T : VisualElement
        {
            // Q searches the descendants of root by name and type. A null result throws, so a
            // missing element fails during construction rather than at the first update.
            T element = root.Q<T>(name);
            if (element == null) throw new InvalidOperationException($"Daylight Prism session element '{name}' is missing.");
            return element;
        }

        private void SetText(Label label, string text)
        {
            // All text is routed through the font policy with both fonts.
            DaylightPrismFontPolicy.SetText(label, text, _multilingualFont, _displayFont);
        }

        private Label NewCourseResultLabel(string name, string className, bool displayFont)
        {
            Label label = new() { name = name, pickingMode = PickingMode.Ignore };
            label.AddToClassList(className);
            // Display-font labels get the pq-font-display class as well as the font; other labels
            // get only the multilingual font.
            if (displayFont)
            {
                label.AddToClassList("pq-font-display");
                DaylightPrismFontPolicy.ApplyFont(label, _displayFont);
            }
            else DaylightPrismFontPolicy.ApplyFont(label, _multilingualFont);
            return label;
        }

        private static string CourseEmblem(string displayName)
        {
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                // Only the first digit is returned, so 'Course 12' gives '1'.
                for (int i = 0; i < displayName.Length; i++)
                {
                    if (char.IsDigit(displayName[i]))
                        return displayName[i].ToString();
                }
            }

            return "Q";
        }

        /// <summary>
        /// Per-row state owned by a pooled list slot: the index it currently shows and the
        /// thumbnail path it waits for.
        /// </summary>
        private sealed class CourseResultStageRowBinding
        {
            private readonly Image _image;
            private readonly Label _mark;
            private string _expectedPath = string.Empty;
            /// <summary>
            /// The index stays -1 until the first Reset, and ApplyThumbnail ignores replies before
            /// then.
            /// </summary>
            private int _boundIndex = -1;

            public CourseResultStageRowBinding(Image image, Label mark)
            {
                _image = image;
                _mark = mark;
            }

            public void Reset(int index)
            {
                _boundIndex = index;
                _expectedPath = string.Empty;
                _image.image = null;
                _image.style.display = DisplayStyle.None;
                _mark.style.display = DisplayStyle.Flex;
            }

            public void SetPlaceholder(string mark)
            {
                // A blank mark falls back to 'Q'.
                _mark.text = string.IsNullOrWhiteSpace(mark) ? "Q" : mark;
            }

            public void Expect(string path)
            {
                _expectedPath = path ?? string.Empty;
            }

            public void ApplyThumbnail(string path, Texture2D texture)
            {
                // A reply is applied only when its path matches the one expected from the latest
                // bind and the texture is present; otherwise the placeholder mark stays.
                if (_boundIndex < 0 || !string.Equals(_expectedPath, path, StringComparison.Ordinal) || texture == null)
                    return;
                _image.image = texture;
                _image.style.display = DisplayStyle.Flex;
                _mark.style.display = DisplayStyle.None;
            }
        }

        private static string ThumbnailMark(string title)
        {
            string text = (title ?? string.Empty).Trim();
            // Only the first UTF-16 character of the trimmed title is used. Example: '  echo'
            // gives 'E', and a null or blank title gives 'Q'.
            return text.Length == 0 ? "Q" : text.Substring(0, 1).ToUpperInvariant();
        }

        private static string FormatClock(double seconds)
        {
            // Negative input shows 0:00. Fractions are floored, and minutes are not capped at 60.
            // Example: 125.7 gives 2:05 and 3725 gives 62:05.
            seconds = Math.Max(0d, seconds);
            var whole = (int)Math.Floor(seconds);
            return $"{whole / 60}:{whole % 60:00}";
        }
    }
}
