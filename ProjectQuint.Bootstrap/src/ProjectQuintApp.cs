/*
 * Hosts the app as one Unity component that creates itself before the first scene loads and keeps
 * most app state in one place. Many of its underscore-named members are not stored fields but
 * properties that forward to the loaded settings, the flow controller, the course and result
 * sessions or the gameplay session, so state lives in those objects. Awake builds those
 * controllers and the screen presenters, and runs storage, pack and difficulty-table migrations.
 * It then loads settings, brings up input and audio, and applies display settings. Last, it starts
 * a timed startup branding sequence and reads command-line profiling options. The coroutine at the
 * end steps the mode through two timed branding modes and then to Home, but only while nothing
 * else has changed the mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ProjectQuint.Audio;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Course;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Core.Progression;
using ProjectQuint.Core.Release;
using ProjectQuint.Core.Timing;
using ProjectQuint.Features.Gameplay;
using ProjectQuint.Features.Flow;
using ProjectQuint.Features.Course;
using ProjectQuint.Features.Library;
using ProjectQuint.Features.Loading;
using ProjectQuint.Features.Results;
using ProjectQuint.Features.Settings;
using ProjectQuint.Library;
using ProjectQuint.Persistence;
using ProjectQuint.Settings;
using ProjectQuint.UI;
using ProjectQuint.Video;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace ProjectQuint.Bootstrap
{
    public sealed partial class ProjectQuintApp : MonoBehaviour
    {
        /// <summary>
        /// Delay in seconds for saving library view state. It sits beside the
        /// _libraryViewStateDirty flag and the _libraryViewStateSaveDeadline timestamp, which hold
        /// the pending-save state.
        /// </summary>
        private const double LibraryViewStateSaveDelaySeconds = 0.75;
        /// <summary>
        /// A static flag, so it outlives the host object. Create checks it so that only one host
        /// object is built, however often the load hook runs.
        /// </summary>
        private static bool s_Created;

        private bool _continuousOptionsDirty;
        private MacNativeKeyboardPoller _nativeInputPoller;
        private StartupBrandingPresenter _startupBrandingPresenter;
        private HomeScreenPresenter _homeScreenPresenter;
        private UpdateNoticePresenter _updateNoticePresenter;
        private PackMusicScreenPresenter _packMusicScreenPresenter;
        private OptionsProfileCoursePresenter _optionsProfileCoursePresenter;
        private SessionScreensPresenter _sessionScreensPresenter;
        private FpsCounterPresenter _fpsCounterPresenter;
        private GameplayPlayfieldPresenter _gameplayPlayfieldPresenter;
        private GameplayHudPresenter _gameplayHudPresenter;

        /// <summary>
        /// Picks the first texture that exists, in this order: the library thumbnail, then the
        /// stage texture, then the default jacket. Unity's overloaded null check treats destroyed
        /// textures as missing, so a destroyed thumbnail falls through to the stage texture.
        /// </summary>
        private Texture CurrentArtworkTexture => _libraryThumbnail != null
            ? _libraryThumbnail
            : _stageTexture != null ? _stageTexture : DefaultJacketProvider.Texture;
        private InputAction[] _laneActions;
        /// <summary>
        /// Read through from settings on each access, so a rebinding stored in _settings is seen
        /// here with no copy to keep in sync.
        /// </summary>
        private Key[] _laneKeys => _settings.LaneKeys;
        private bool _durationResolveQueued;
        private PreparedSong _preparedSong;
        private ISongAudioBackend _audio;
        private ISongAudioBackendFactory _audioBackendFactory;
        private IAudioClock _audioClock;
        private Key _centerAuxKey => _settings.CenterAuxKey;
        /// <summary>
        /// Reads and writes go straight to the settings object. Nothing here saves the change to
        /// disk.
        /// </summary>
        private bool _reactiveKeySoundsEnabled { get => _settings.ReactiveKeySoundsEnabled; set => _settings.ReactiveKeySoundsEnabled = value; }
        private AudioSyncCalibrationSession _audioSyncCalibration;
        private InputAction _audioSyncTapAction;
        /// <summary>
        /// This property and the similar ones that follow forward to _settings. They throw a
        /// NullReferenceException if they are touched before Awake assigns _settings from the
        /// repository.
        /// </summary>
        private float _noteSpeed
        {
            get => _settings.NoteSpeed;
            set => _settings.NoteSpeed = value;
        }
        private GameplayGearPosition _gearPosition
        {
            get => _settings.GearPosition;
            set => _settings.GearPosition = value;
        }
        private LaneModifier _laneModifier
        {
            get => _settings.LaneModifier;
            set => _settings.LaneModifier = value;
        }
        private GaugeMode _gaugeType
        {
            get => _settings.GaugeType;
            set => _settings.GaugeType = value;
        }
        private bool _gaugeFallbackEnabled
        {
            get => _settings.GaugeFallbackEnabled;
            set => _settings.GaugeFallbackEnabled = value;
        }
        private GameplaySkin _gameplaySkin
        {
            get => _settings.GameplaySkin;
            set => _settings.GameplaySkin = value;
        }
        private GameplayNoteSkin _noteSkin
        {
            get => _settings.NoteSkin;
            set => _settings.NoteSkin = value;
        }
        private LongNoteVisualStyle _longNoteStyle
        {
            get => _settings.LongNoteStyle;
            set => _settings.LongNoteStyle = value;
        }
        private FrameLimitMode _frameLimitMode
        {
            get => _settings.FrameLimitMode;
            set => _settings.FrameLimitMode = value;
        }
        private DisplayResolutionMode _displayResolutionMode
        {
            get => _settings.DisplayResolutionMode;
            set => _settings.DisplayResolutionMode = value;
        }
        private WindowMode _windowMode
        {
            get => _settings.WindowMode;
            set => _settings.WindowMode = value;
        }
        private int _judgementOffsetMilliseconds
        {
            get => _settings.JudgementOffsetMilliseconds;
            set => _settings.JudgementOffsetMilliseconds = value;
        }
        private int _audioOutputLatencyMilliseconds
        {
            get => _settings.AudioOutputLatencyMilliseconds;
            set => _settings.AudioOutputLatencyMilliseconds = value;
        }
        private int _masterVolumePercent
        {
            get => _settings.MasterVolumePercent;
            set => _settings.MasterVolumePercent = value;
        }
        private AudioDspBufferProfile _audioDspBufferProfile
        {
            get => _settings.AudioDspBufferProfile;
            set => _settings.AudioDspBufferProfile = value;
        }
        private AudioDspBufferController _audioDspBufferController;
        private bool _audioBackendResetting;
        private bool _premixCacheClearing;
        private PinnedPackPremixCacheService _pinnedPackCacheService;
        private CancellationTokenSource _pinnedPackCacheCancellation;
        private PinnedPackCachePlan _pendingPinnedPackCachePlan;
        private bool _pinnedPackCacheConfirmationPending;
        private bool _pinnedPackCacheWorking;
        /// <summary>
        /// True while either the backend reset flag or the DSP buffer controller reports a reset.
        /// The "== true" comparison makes a null controller count as not resetting instead of
        /// throwing.
        /// </summary>
        private bool IsAudioSystemResetting =>
            _audioBackendResetting || _audioDspBufferController?.IsResetting == true;
        private bool _packCacheManagerOpen;
        private int _packCacheSelection;
        private BmsBgaSystem _bga;
        private double _songLoadStarted;
        private int _songLoadGeneration;
        private int _fpsSampleFrames;
        private float _fpsSampleElapsed;
        private float _displayedFps;
        private double _nextDisplayRefreshCheckRealtime;
        private bool _autoPlayEnabled;
        private bool _autoScratchEnabled;
        private bool _gameplayDiagnosticsEnabled;
        private GameplaySessionController _gameplaySession;
        private bool _showFpsCounter
        {
            get => _settings.ShowFpsCounter;
            set => _settings.ShowFpsCounter = value;
        }
        private InputPollingRate _inputPollingRate
        {
            get => _settings.InputPollingRate;
            set => _settings.InputPollingRate = value;
        }
        private BgaPlaybackMode _bgaPlaybackMode
        {
            get => _settings.BgaPlayback;
            set => _settings.BgaPlayback = value;
        }
        /// <summary>
        /// Only Full counts as dynamic BGA. The next property enables the stage background for
        /// every mode except Black, so any other mode shows a background without dynamic BGA.
        /// </summary>
        private bool DynamicBgaEnabled => _bgaPlaybackMode == BgaPlaybackMode.Full;
        private bool StageBackgroundEnabled => _bgaPlaybackMode != BgaPlaybackMode.Black;
        private BgaDisplayMode _bgaDisplayMode
        {
            get => _settings.BgaDisplayMode;
            set => _settings.BgaDisplayMode = value;
        }
        private bool _vSyncEnabled
        {
            get => _settings.VSyncEnabled;
            set => _settings.VSyncEnabled = value;
        }
        private bool _laneSeparatorsEnabled
        {
            get => _settings.LaneSeparatorsEnabled;
            set => _settings.LaneSeparatorsEnabled = value;
        }
        private bool _timingMeterEnabled
        {
            get => _settings.TimingMeterEnabled;
            set => _settings.TimingMeterEnabled = value;
        }
        private int _backgroundDimPercent
        {
            get => _settings.BackgroundDimPercent;
            set => _settings.BackgroundDimPercent = value;
        }
        private SongLibraryScanner _scanner;
        private CancellationTokenSource _scanCancellation;
        private CancellationTokenSource _packImportCancellation;
        private BmsPackRegistry _packRegistry;
        private BmsDifficultyTableRegistry _difficultyTableRegistry;
        private BmsPackDefinition _activePack;
        private bool _packKeyModeModalOpen;
        private int _packKeyModeModalSelection;
        private bool _packRemovalConfirmationPending;
        private bool _packRemovalInProgress;
        private BmsDifficultyTableDefinition _activeDifficultyTable;
        private int _tableSetupSelection;
        private bool _tableUrlFocusRequested;
        private bool _tableUrlReleaseRequested;
        private bool _tableUrlFocused;
        private FavoriteChartRepository _favoriteRepository;
        private LibraryController _libraryController;
        private SongLoadCoordinator _songLoadCoordinator;
        private AppFlowController _flow;
        /// <summary>
        /// Writes go through TransitionTo rather than a plain assignment, so every "_mode = ..." in
        /// this class is a flow transition. Reads return the flow controller's current mode.
        /// </summary>
        private AppMode _mode
        {
            get => _flow.Mode;
            set => _flow.TransitionTo(value);
        }
        /// <summary>
        /// Status text is kept on the flow controller, so whatever the screens read from it is the
        /// same string set here.
        /// </summary>
        private string _status
        {
            get => _flow.Status;
            set => _flow.Status = value;
        }
        private string _errorTitle => _flow.ErrorTitle;
        private string _errorDetail => _flow.ErrorDetail;
        private string _loadingTitle => _flow.LoadingTitle;
        private string _loadingDetail => _flow.LoadingDetail;
        private int _loadingCurrent => _flow.LoadingCurrent;
        private int _loadingTotal => _flow.LoadingTotal;
        private double _loadingEnteredRealtime => _flow.LoadingEnteredRealtime;
        private int _homeSelection
        {
            get => _flow.HomeSelection;
            set => _flow.HomeSelection = value;
        }
        private int _packSelection
        {
            get => _flow.PackSelection;
            set => _flow.PackSelection = value;
        }
        private OptionsCategory _optionsCategory
        {
            get => _flow.OptionsCategory;
            set => _flow.OptionsCategory = value;
        }
        private int _optionsSelectedRow
        {
            get => _flow.OptionsSelectedRow;
            set => _flow.OptionsSelectedRow = value;
        }
        private int _optionsInputKeyCount
        {
            get => _flow.OptionsInputKeyCount;
            set => _flow.OptionsInputKeyCount = value;
        }
        private int _quickOptionsSelectedRow
        {
            get => _flow.QuickOptionsSelectedRow;
            set => _flow.QuickOptionsSelectedRow = value;
        }
        private int _pauseSelection
        {
            get => _flow.PauseSelection;
            set => _flow.PauseSelection = value;
        }
        private int _gameOverSelection
        {
            get => _flow.GameOverSelection;
            set => _flow.GameOverSelection = value;
        }
        private int _rebindLane
        {
            get => _flow.RebindLane;
            set => _flow.RebindLane = value;
        }
        /// <summary>
        /// These are read-only views of _courseSession. Only ResultSelection and Status below can
        /// be written back.
        /// </summary>
        private AeryCourseDefinition _activeCourse => _courseSession.ActiveCourse;
        private CourseProgress _courseProgress => _courseSession.Progress;
        private AeryCourseTrophy _courseTrophy => _courseSession.Trophy;
        private double _courseGaugeValue => _courseSession.GaugeValue;
        private int _courseSelectedIndex => _courseSession.SelectedIndex;
        private int _courseStageIndex => _courseSession.StageIndex;
        private int _courseResultSelection
        {
            get => _courseSession.ResultSelection;
            set => _courseSession.ResultSelection = value;
        }
        private bool _coursePassed => _courseSession.Passed;
        private bool _courseBadgeEarned => _courseSession.CertificationBadgeEarned;
        private string _courseStatus
        {
            get => _courseSession.Status;
            set => _courseSession.Status = value;
        }
        /// <summary>
        /// Result screen state lives on _resultSession. Only the selection can be written from
        /// here.
        /// </summary>
        private bool _songCleared => _resultSession.SongCleared;
        private SongPlayRecord _resultPreviousRecord => _resultSession.PreviousRecord;
        private double _resultEnteredRealtime => _resultSession.EnteredRealtime;
        private int _resultsSelection
        {
            get => _resultSession.Selection;
            set => _resultSession.Selection = value;
        }
        private CourseSessionController _courseSession;
        private ResultSessionController _resultSession;
        /// <summary>
        /// The null-conditional reads give null, or 0.0 for song time, while _gameplaySession is
        /// unassigned, which holds until Awake creates it.
        /// </summary>
        private PlayableChart _chart => _gameplaySession?.Chart;
        private RhythmJudgementEngine _judgement => _gameplaySession?.Judgement;
        private PlayGauge _gauge => _gameplaySession?.Gauge;
        private bool[] _laneHeld => _gameplaySession?.LaneHeld;
        private double[] _laneFlashTimes => _gameplaySession?.LaneFlashTimes;
        private double _frameSongTime => _gameplaySession?.FrameSongTime ?? 0.0;
        private PlayerProgressionRepository _progressionRepository;
        private PlayResultCommitCoordinator _playCommitCoordinator;
        private ProfileArchiveService _profileArchiveService;
        private ProfileImageStore _profileImageStore;
        private Texture2D _profileImageTexture;
        private ProjectQuintUpdateManifest _availableUpdate;
        private bool _automaticUpdateCheckStarted;
        private bool _updateCheckRunning;
        private bool _updateOfferPending;
        private bool _updateModalOpen;
        private bool _updateDismissedThisRun;
        private int _updateModalSelection;
        private bool _profileImportConfirmationPending;
        private ProfileProgressSnapshot _profileSnapshot;
        private RatingSummary _homeRatingSummary;
        private RatingSummary _profileRatingSummary;
        private int _profileRatingContextIndex;
        private int _profileRatingThumbnailSongsRevision;
        private bool _profileModalOpen;
        private int _profileModalTab;
        private int _profileBadgeSelection;
        private int _profileCollectionColumn;

        private bool _libraryReady;
        private bool _libraryScanRunning;
        private bool _openLibraryWhenScanCompletes;
        private bool _libraryViewStateDirty;
        private double _libraryViewStateSaveDeadline;
        private GameSettings _settings;
        private GameSettingsRepository _settingsRepository;
        private SongLibraryEntry _loadingEntry;
        private SongLibraryEntry _playingEntry;
        private AeryCourseIndex _courseIndex;
        private AeryTableIndex _aeryCatalog;
        private IChartCatalog _activeCatalog;
        private int _aeryMatchedCharts;
        private int _catalogMatchedCharts;
        /// <summary>
        /// Resolves the saved output device against the devices the FMOD Core factory lists. It
        /// returns the system default when no device id is saved, when settings are null, or when
        /// the factory is of another type.
        /// </summary>
        private AudioOutputDeviceInfo CurrentAudioOutputDevice
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_settings?.AudioOutputDeviceId)
                    || _audioBackendFactory is not FmodCoreSongAudioBackendFactory fmod)
                {
                    return AudioOutputDeviceInfo.SystemDefault;
                }

                // Compares ids case-insensitively and returns the first match. For example, a
                // saved "abc" matches a listed "ABC". When nothing matches, the code falls back to
                // the system default below.
                foreach (AudioOutputDeviceInfo device in fmod.OutputDevices)
                {
                    if (string.Equals(
                        device.PersistentId,
                        _settings.AudioOutputDeviceId,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return device;
                    }
                }

                return AudioOutputDeviceInfo.SystemDefault;
            }
        }
        private int _libraryScanGeneration;
        private Texture2D _libraryThumbnail;
        private Texture2D _stageTexture;
        private int _thumbnailLoadVersion;
        private double _startupAttributionEnteredRealtime;
        private double _torraVanBrandingEnteredRealtime;

        /// <summary>
        /// Unity calls this before the first scene loads, so the host exists without being placed
        /// in any scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Create()
        {
            // Guards against a second call making a second host with its own controllers and
            // presenters.
            if (s_Created)
            {
                return;
            }

            s_Created = true;
            GameObject host = new GameObject("ProjectQuint App");
            // Keeps the host alive across scene changes, so the state held in this component is
            // not lost on a load.
            DontDestroyOnLoad(host);
            // Adding the component to an active object makes Unity run Awake right away, inside
            // this call.
            host.AddComponent<ProjectQuintApp>();
        }

        private void Awake()
        {
            // Keeps the app updating and its clocks running while the window is unfocused. It also
            // makes sure Unity's global audio pause is off.
            Application.runInBackground = true;
            AudioListener.pause = false;
            Debug.Log(
                $"[ProjectQuint] Starting {ProjectQuintReleaseVersion.DisplayVersionWithBuild}.");
            _pinnedPackCacheService = new PinnedPackPremixCacheService();
            // The flow, course and result controllers are created before the presenters. The
            // selection lambdas passed below write through alias properties that forward to these
            // objects.
            _flow = new AppFlowController();
            _courseSession = new CourseSessionController();
            _resultSession = new ResultSessionController();
            _startupBrandingPresenter = new StartupBrandingPresenter(gameObject);
            _homeScreenPresenter = new HomeScreenPresenter(gameObject, HandleHomePresenterAction);
            _updateNoticePresenter = new UpdateNoticePresenter(
                gameObject,
                HandleUpdateNoticeAction);
            _packMusicScreenPresenter = new PackMusicScreenPresenter(
                gameObject,
                HandlePackSelectUi,
                HandleDifficultyTableUi,
                HandleLibraryUi);
            _optionsProfileCoursePresenter = new OptionsProfileCoursePresenter(
                gameObject,
                HandleOptionsUi,
                HandleProfileModalUi,
                HandleCourseSelectUi);
            // Each selection callback stores the presenter's index after normalizing it against
            // the row count for its screen. The final callback sends the app back to Home.
            _sessionScreensPresenter = new SessionScreensPresenter(
                gameObject,
                new SessionScreensCallbacks(
                    HandleRetainedLoadingCancel,
                    selection => _quickOptionsSelectedRow = SessionScreensPresenter.NormalizeSelection(
                        selection,
                        ProjectQuintPresentation.QuickOptionRowCount),
                    HandleQuickOptionsUi,
                    selection => _pauseSelection = SessionScreensPresenter.NormalizeSelection(
                        selection,
                        3),
                    ActivatePauseAction,
                    selection => _gameOverSelection = SessionScreensPresenter.NormalizeSelection(
                        selection,
                        2),
                    ActivateGameOverAction,
                    selection => _resultsSelection = SessionScreensPresenter.NormalizeSelection(selection, 2),
                    ActivateResultsAction,
                    selection => _courseResultSelection = SessionScreensPresenter.NormalizeSelection(selection, 2),
                    ActivateCourseResultAction,
                    HandleRetainedErrorRetry,
                    () => _mode = AppMode.Home));
            _fpsCounterPresenter = new FpsCounterPresenter(gameObject);
            _gameplayPlayfieldPresenter = new GameplayPlayfieldPresenter(gameObject);
            _gameplayHudPresenter = new GameplayHudPresenter(gameObject);
            // The identity migration runs before any settings, profile or library data is read, so
            // those reads see the moved data root.
            ProductIdentityStorageMigrationResult identityMigration;
            try
            {
                identityMigration =
                    ProductIdentityStorageMigrator.MigrateLegacyDefaultCompany();
            }
            catch (Exception exception)
            {
                // On failure the error is shown and Awake returns. Settings, audio, registries and
                // the branding coroutine are then left unset.
                _flow.ShowError(
                    "DATA MIGRATION FAILED",
                    "ProjectQuint could not move the existing DefaultCompany data " +
                    "into Team Elvevex storage.\n\n" +
                    exception.Message);
                Debug.LogException(exception);
                return;
            }

            // A conflict is treated like a failure. The error lists both paths and Awake stops, so
            // neither data root is used for the rest of startup.
            if (identityMigration.Status ==
                ProductIdentityStorageMigrationStatus.DestinationConflict)
            {
                _flow.ShowError(
                    "DATA MIGRATION NEEDS ATTENTION",
                    "Both the legacy and Team Elvevex data locations contain files. " +
                    "Nothing was overwritten.\n\n" +
                    $"LEGACY: {identityMigration.SourcePath}\n" +
                    $"CURRENT: {identityMigration.DestinationPath}");
                Debug.LogError(
                    "[ProjectQuint Persistence] Product identity migration " +
                    $"stopped because both roots contain data. " +
                    $"Legacy='{identityMigration.SourcePath}', " +
                    $"Current='{identityMigration.DestinationPath}'.");
                return;
            }

            // A completed move is only logged. Any status other than a conflict lets startup
            // continue.
            if (identityMigration.Status ==
                ProductIdentityStorageMigrationStatus.Migrated)
            {
                Debug.Log(
                    "[ProjectQuint Persistence] Moved the complete legacy " +
                    $"product data root from '{identityMigration.SourcePath}' " +
                    $"to '{identityMigration.DestinationPath}'.");
            }

            // Runs after the identity migration, so it works inside the current data root. The log
            // reports only when at least one file was copied.
            ProfileStorageMigrationResult profileMigration =
                ProfileStorageMigrator.MigrateDefaultProfile();
            if (profileMigration.CopiedFileCount > 0)
            {
                Debug.Log(
                    "[ProjectQuint Persistence] Migrated " +
                    $"{profileMigration.CopiedFileCount} " +
                    $"legacy profile files into '{PersistencePaths.DefaultProfileRoot}'. " +
                    "The original global files were preserved.");
            }
            // The shared progression repository is handed to the commit coordinator here with no
            // song record source, so that argument is null for this coordinator.
            _progressionRepository = PlayerProgressionRepository.Shared;
            _profileArchiveService = new ProfileArchiveService();
            _profileImageStore = new ProfileImageStore();
            // The image store must exist before this load. The summary refresh below reads from
            // the progression repository assigned above.
            LoadProfileImage();
            _playCommitCoordinator = new PlayResultCommitCoordinator(
                songRecords: null,
                progression: _progressionRepository);
            RefreshProfileSummary();
            _gameplaySession = new GameplaySessionController();
            // Subscribed once here, for the life of the host, to the single gameplay session
            // object that is reused.
            _gameplaySession.Judged += OnJudged;
            _gameplaySession.AutoPlayNotePressed += OnAutoPlayNotePressed;
            _settingsRepository = new GameSettingsRepository(new SettingsFileStore());
            _favoriteRepository = new FavoriteChartRepository();
            // From this point the settings-backed properties are usable. Every later step that
            // reads lane keys, volume, display or audio options depends on this load.
            _settings = _settingsRepository.Load();
            // Created before the polling rate is applied on the next lines.
            _nativeInputPoller = new MacNativeKeyboardPoller();
            // The polling rate and DSP buffer profile are applied before the audio
            // backend is configured. This order lets the backend start with the chosen buffer
            // settings.
            ApplyInputPollingRate(_inputPollingRate, startup: true);
            _audioDspBufferController = new AudioDspBufferController(
                _audioDspBufferProfile);
            ApplyAudioDspBufferProfile(_audioDspBufferProfile, startup: true);
            // Gets the raw command-line arguments, the same array that is parsed again for
            // profiling options at the end of Awake.
            ConfigureAudioBackend(Environment.GetCommandLineArgs());
            // Runs after the backend is configured, because the active device, seen through
            // CurrentAudioOutputDevice, depends on the backend factory.
            RestoreActiveDeviceAudioCalibration();
            RefreshPremixCacheStatus();
            // The legacy library folder from settings is folded into the pack registry before the
            // active pack is read, so a migrated pack can be the active one.
            _packRegistry = new BmsPackRegistry();
            _packRegistry.MigrateLegacyFolder(_settings.BmsLibraryRoot);
            _activePack = _packRegistry.ActivePack;
            _difficultyTableRegistry = new BmsDifficultyTableRegistry();
            // Legacy per-pack table URLs are promoted into the global table registry first. The
            // next call then turns old pack assignments into references to those global tables.
            int globalTablesCreated = _difficultyTableRegistry.MigrateLegacyPackTables(
                _packRegistry.Packs,
                _packRegistry.ActivePackId);
            int packTableReferences =
                _packRegistry.PromoteLegacyDifficultyTableAssignments(
                    _difficultyTableRegistry);
            int activePackTableReferences = 0;
            // When the active pack has no table id but the registry has an active table, that
            // table is assigned to the pack. It counts as one extra reference in the log.
            if (_activePack != null
                && string.IsNullOrWhiteSpace(_activePack.DifficultyTableId)
                && _difficultyTableRegistry.ActiveTable != null)
            {
                _packRegistry.AssignDifficultyTable(
                    _activePack.Id,
                    _difficultyTableRegistry.ActiveTable.Id);
                activePackTableReferences = 1;
            }
            // The selection is cleared only after the step above has read ActiveTable. Clearing it
            // earlier would skip that assignment.
            _difficultyTableRegistry.ClearSelection();

            // A single provider map drives both the song and course record migrations, so both
            // stores are rewritten against the same table definitions.
            IReadOnlyDictionary<string, BmsDifficultyTableDefinition>
                tableProviders =
                _difficultyTableRegistry.BuildLegacyProviderMap();
            int songRecordsMigrated =
                SongRecordRepository.Shared.MigrateDifficultyTableProviders(
                    tableProviders);
            int courseRecordsMigrated =
                CourseRecordRepository.Shared.MigrateDifficultyTableProviders(
                    tableProviders);
            // Legacy pack URLs are cleared only after the map and both record migrations have used
            // the registry data.
            int packUrlsCleared = _packRegistry.ClearLegacyDifficultyTableUrls();
            // Resolved after all assignments above, so it sees the pack's final table reference.
            _activeDifficultyTable = ResolvePackDifficultyTable(_activePack);
            // Migrated records can change profile totals, so the summary built earlier is rebuilt.
            if (songRecordsMigrated > 0 || courseRecordsMigrated > 0)
            {
                RefreshProfileSummary();
            }
            // Logs only when some step changed data. For example, 2 tables created, 3 pack
            // references and the active-pack reference produce "assigned 4 pack table references".
            if (globalTablesCreated > 0 || packTableReferences > 0
                || activePackTableReferences > 0
                || packUrlsCleared > 0
                || songRecordsMigrated > 0
                || courseRecordsMigrated > 0)
            {
                Debug.Log(
                    $"[ProjectQuint Library] Promoted {globalTablesCreated:N0} " +
                    "legacy pack table URLs into the global registry, assigned " +
                    $"{packTableReferences + activePackTableReferences:N0} pack " +
                    $"table references, migrated {songRecordsMigrated:N0} song " +
                    $"records and {courseRecordsMigrated:N0} course records, then " +
                    $"cleared {packUrlsCleared:N0} pack links.");
            }
            _libraryController = new LibraryController();
            // Saves settings once loading, migration and the startup apply steps above are done.
            PersistSettings();
            ApplyMasterVolume();
            ApplyFrameLimit();
            ApplyResolution();
            // Display confirmation runs as a coroutine, so it can continue across frames after
            // Awake returns.
            StartCoroutine(ConfirmStandaloneDisplaySettings());
            RefreshLaneKeyLabels();
            // The start time is stored before entering the attribution mode, because the coroutine
            // measures elapsed time from this value.
            _startupAttributionEnteredRealtime = Time.realtimeSinceStartupAsDouble;
            _mode = AppMode.StartupAttribution;
            StartCoroutine(CompleteStartupAttribution());
            // Status priority: an audio backend error wins, then an empty pack registry, then the
            // pack count. For example, 12 packs gives "12 BMS PACKS REGISTERED", with N0 adding
            // group separators to larger counts.
            _status = !string.IsNullOrWhiteSpace(_audioBackendInitializationError)
                ? $"AUDIO BACKEND UNAVAILABLE  //  {_audioBackendInitializationError}"
                : _packRegistry.Packs.Count == 0
                ? "NO BMS PACKS  //  OPEN PLAY TO ADD ONE"
                : $"{_packRegistry.Packs.Count:N0} BMS PACKS REGISTERED";

            // Bad profiling arguments are fatal. The parse error is logged and the app quits with
            // a nonzero exit code before any profiling starts.
            if (!StandaloneProfileOptions.TryParse(
                    Environment.GetCommandLineArgs(),
                    out StandaloneProfileOptions profileOptions,
                    out string profileError))
            {
                Debug.LogError($"[ProjectQuint Profile Automation] {profileError}");
                Application.Quit(64);
                return;
            }

            // Profiling turns on gameplay diagnostics before its coroutine starts, so the
            // diagnostics flag is already set for the profiled run.
            if (profileOptions.Enabled)
            {
                _gameplayDiagnosticsEnabled = true;
                StartCoroutine(RunStandaloneProfile(profileOptions));
            }
        }

        /// <summary>
        /// Waits one frame at a time until the attribution timeline reports that its elapsed real
        /// time is complete. It then runs the branding timeline the same way and finally moves to
        /// Home.
        /// </summary>
        private IEnumerator CompleteStartupAttribution()
        {
            while (!StartupAttributionTimeline.IsComplete(
                Time.realtimeSinceStartupAsDouble - _startupAttributionEnteredRealtime))
            {
                yield return null;
            }

            // If something else changed the mode during the wait, the coroutine stops and leaves
            // that mode in place instead of overriding it.
            if (_mode != AppMode.StartupAttribution)
            {
                yield break;
            }

            // The branding start time is taken just before the mode switch, so the second timeline
            // measures from its own start rather than from app start.
            _torraVanBrandingEnteredRealtime = Time.realtimeSinceStartupAsDouble;
            _mode = AppMode.TorraVanBranding;

            while (!TorraVanBrandingTimeline.IsComplete(
                Time.realtimeSinceStartupAsDouble - _torraVanBrandingEnteredRealtime))
            {
                yield return null;
            }

            // The same check as above: Home is entered only if branding is still the current mode
            // when its timeline ends.
            if (_mode == AppMode.TorraVanBranding)
            {
                _mode = AppMode.Home;
            }
        }
    }
}
