/*
 * Runs three UI Toolkit screens from one template: the pack manager, difficulty table setup and
 * music select. The template is cloned into a PanelSettings and a child GameObject that the
 * constructor creates itself. The caller pushes the full state in through UpdatePackSelect,
 * UpdateDifficultyTableSetup and UpdateLibrary. User input is turned into PackSelectUiResult,
 * DifficultyTableUiResult or LibraryUiResult values handed to the constructor's three callbacks.
 * The presenter keeps copies of the last pushed values, so list refreshes, rebinds and panel
 * restyles run only when something changed. SetScreen decides which roots are displayed and where
 * keyboard focus goes, and Dispose destroys everything the constructor created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ProjectQuint.Core.Analysis;
using ProjectQuint.Core.Bms;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Progression;
using ProjectQuint.Features.Library;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// Presents the imported Daylight PACK/MUSIC screens and the already-rendered BGA texture.
    /// </summary>
    public sealed class PackMusicScreenPresenter : IDisposable
    {
        /// <summary>
        /// Resources paths for the UXML template, the three style sheets (added to the root in the
        /// order tokens, components, screen) and the runtime theme. The constructor throws
        /// InvalidOperationException if any of them fails to load.
        /// </summary>
        private const string ResourcePath = "ProjectQuint/UI/PackMusicDaylightPrism";
        private const string TokenStyleResourcePath = "ProjectQuint/UI/DaylightPrismTokens";
        private const string ComponentStyleResourcePath = "ProjectQuint/UI/DaylightPrismComponents";
        private const string ScreenStyleResourcePath = "ProjectQuint/UI/PackMusicDaylightPrismStyles";
        private const string ThemeResourcePath = "ProjectQuint/UI/UnityDefaultRuntimeTheme";
        private const string SelectedClass = "pq-selected";
        private const string ActiveClass = "pq-active";
        /// <summary>
        /// Row heights in pixels for the three ListViews. Each list uses fixed-height
        /// virtualisation and lays its rows out at exactly this height. LibraryItemHeight also
        /// drives the centring math in CenteredLibraryScrollOffset.
        /// </summary>
        private const float PackItemHeight = 86f;
        private const float TableItemHeight = 66f;
        private const float LibraryItemHeight = 76f;
        /// <summary>
        /// One portrait texture per companion card. The constructor indexes this array and the
        /// three-slot companion arrays with the same counter, so all of them must keep the same
        /// length.
        /// </summary>
        private static readonly string[] MusicSelectCompanionResourcePaths = new[]
        {
            "ProjectQuint/UI/Characters/RhythmGirlMusicSelect",
            "ProjectQuint/UI/Characters/CompanionPulse",
            "ProjectQuint/UI/Characters/CompanionMira"
        };
        /// <summary>
        /// Length of the background and thumbnail crossfade, 0.24 s. The scheduled tick runs every
        /// 16 ms, so a full fade spans about 15 ticks.
        /// </summary>
        private const float LibraryBackgroundTransitionSeconds = 0.24f;
        private const long LibraryTransitionTickMilliseconds = 16L;
        /// <summary>
        /// RadarAxes and RadarLabels are parallel arrays. Entry i of each is shown together in
        /// _libraryRadarLabels[i], so all three must keep the same order and a length of six.
        /// </summary>
        private static readonly ChartFeatureAxis[] RadarAxes = new[]
        {
            ChartFeatureAxis.Notes,
            ChartFeatureAxis.Peak,
            ChartFeatureAxis.Chord,
            ChartFeatureAxis.Long,
            ChartFeatureAxis.SofLan,
            ChartFeatureAxis.Tech
        };
        private static readonly string[] RadarLabels = new[] { "NOTES", "PEAK", "CHORD", "LONG", "SOF-LAN", "TECH" };
        /// <summary>
        /// Number of columns in the level filter grid. LevelFilterRowCount and RebuildFilterGrid
        /// both divide the option count by it.
        /// </summary>
        internal const int LevelFilterColumns = 5;
        /// <summary>
        /// The song ListView shows three copies of the logical list (the random slot plus every
        /// song). Selection is placed in the middle copy, so there are always rows above and below
        /// the selected row, whichever way the list wraps.
        /// </summary>
        private const int LibraryVisualCycleCount = 3;
        private const int LibraryMiddleCycle = 1;
        /// <summary>
        /// Per-row state kept in the row slot's userData: the logical index the row shows and the
        /// thumbnail path it is waiting for. The ListView recycles rows, so a thumbnail callback
        /// must check both before painting. Otherwise a slow load could land on a row that now
        /// shows a different song.
        /// </summary>
        private sealed class LibraryRowBinding
        {
            private readonly VisualElement _thumbnail;
            private readonly Label _thumbnailMark;
            /// <summary>
            /// Path last requested for this row. It is compared ordinally with the path a thumbnail
            /// callback reports.
            /// </summary>
            private string _expectedPath = string.Empty;

            public LibraryRowBinding(VisualElement thumbnail, Label thumbnailMark)
            {
                _thumbnail = thumbnail;
                _thumbnailMark = thumbnailMark;
                // The callback delegate is created once per row and reused for every request, so
                // binding a row does not allocate a new delegate each time.
                ApplyThumbnail = OnThumbnailLoaded;
            }

            /// <summary>
            /// Index is -1 while the row is unbound and 0 for the random slot. Songs use 1 or more,
            /// the same 1-based numbering as ResolveLibrarySong.
            /// </summary>
            public int Index { get; private set; } = -1;
            public Action<string, Texture2D> ApplyThumbnail { get; }

            /// <summary>
            /// Runs on every bind and unbind. It drops the expected path and the shown image, so a
            /// recycled row never keeps the previous song's thumbnail. The text mark is shown until
            /// a new image arrives.
            /// </summary>
            public void Reset(int index)
            {
                Index = index;
                _expectedPath = string.Empty;
                _thumbnail.style.backgroundImage = StyleKeyword.None;
                _thumbnailMark.style.display = DisplayStyle.Flex;
            }

            /// <summary>
            /// A blank or whitespace mark falls back to "PQ".
            /// </summary>
            public void SetPlaceholder(string mark)
            {
                _thumbnailMark.text = string.IsNullOrWhiteSpace(mark) ? "PQ" : mark;
            }

            public void Expect(string path)
            {
                _expectedPath = path ?? string.Empty;
            }

            /// <summary>
            /// Paints only when all three hold: the row still shows a song (Index above 0), the
            /// load is for the path this row last expected, and the texture exists. After Reset(-1)
            /// the Index check alone rejects every late callback.
            /// </summary>
            private void OnThumbnailLoaded(string path, Texture2D texture)
            {
                if (Index <= 0 || !string.Equals(path, _expectedPath, StringComparison.Ordinal) || texture == null)
                {
                    return;
                }
                _thumbnail.style.backgroundImage = new StyleBackground(texture);
                _thumbnailMark.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Holds a LibraryUiResult in a field of a reference type. This lets the configure delegate
        /// in RegisterLibraryAction set flags on the same value that is then emitted. Each
        /// write-only property forwards to one flag of Value.
        /// </summary>
        private sealed class LibraryResultBox
        {
            public LibraryResultBox(LibraryUiResult value)
            {
                Value = value;
            }

            public LibraryUiResult Value;
            public bool OpenCourses { set => Value.OpenCourses = value; }
            public bool OpenRanking { set => Value.OpenRanking = value; }
            public bool OpenOptions { set => Value.OpenOptions = value; }
            public bool OpenProfile { set => Value.OpenProfile = value; }
            public bool OpenQuickOptions { set => Value.OpenQuickOptions = value; }
            public bool Back { set => Value.Back = value; }
        }

        /// <summary>
        /// Exposes an IReadOnlyList&lt;T&gt; as the non-generic IList that ListView.itemsSource
        /// expects, without copying it, and every write throws NotSupportedException. SetSource
        /// reports a change only when the reference or the count differs. Items changed in place
        /// under the same reference and count therefore report false, and such a change needs its
        /// own refresh.
        /// </summary>
        private sealed class ReadOnlyListAdapter<T> : IList
        {
            private IReadOnlyList<T> _source = Array.Empty<T>();
            /// <summary>
            /// Count seen at the last SetSource, so a same-reference list that grew or shrank still
            /// counts as changed.
            /// </summary>
            private int _knownCount;

            public int Count => _source.Count;
            public bool IsReadOnly => true;
            public bool IsFixedSize => true;
            public bool IsSynchronized => false;
            public object SyncRoot => this;
            public object this[int index]
            {
                get => _source[index];
                set => throw new NotSupportedException();
            }

            public bool SetSource(IReadOnlyList<T> source)
            {
                if (source == null)
                {
                    source = Array.Empty<T>();
                }
                bool changed = !ReferenceEquals(_source, source) || _knownCount != source.Count;
                _source = source;
                _knownCount = source.Count;
                return changed;
            }

            /// <summary>
            /// Bounds-checked read: an out-of-range index gives default(T), null for reference
            /// types, instead of throwing. BindTableRow returns early on that null.
            /// </summary>
            public T ItemAt(int index)
            {
                return index >= 0 && index < _source.Count ? _source[index] : default;
            }

            public IEnumerator GetEnumerator() { return _source.GetEnumerator(); }
            public bool Contains(object value) { return value is T item && IndexOf(item) >= 0; }
            public int IndexOf(object value) { return value is T item ? IndexOf(item) : -1; }

            /// <summary>
            /// Linear scan with the default equality comparer, one pass per lookup.
            /// </summary>
            private int IndexOf(T target)
            {
                var comparer = System.Collections.Generic.EqualityComparer<T>.Default;
                for (int index = 0; index < _source.Count; index++)
                {
                    if (comparer.Equals(_source[index], target))
                    {
                        return index;
                    }
                }
                return -1;
            }

            public void CopyTo(Array array, int index)
            {
                for (int item = 0; item < _source.Count; item++)
                {
                    array.SetValue(_source[item], index + item);
                }
            }

            public int Add(object value) { throw new NotSupportedException(); }
            public void Clear() { throw new NotSupportedException(); }
            public void Insert(int index, object value) { throw new NotSupportedException(); }
            public void Remove(object value) { throw new NotSupportedException(); }
            public void RemoveAt(int index) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Virtual item source for the music select list. Count is three copies of (songs + 1), and
        /// each virtual index folds back to a logical index where 0 is the random slot. Example
        /// with 4 songs: logical count 5, Count 15, and virtual 7 becomes 7 % 5 = 2, which is
        /// songs[1]. An empty source gives Count 0.
        /// </summary>
        private sealed class LibraryItemsAdapter : IList
        {
            /// <summary>
            /// Stands in the list for the random-select slot, which has no SongLibraryEntry.
            /// IndexOf recognises it by reference.
            /// </summary>
            private static readonly object RandomSentinel = new object();
            private IReadOnlyList<SongLibraryEntry> _source = Array.Empty<SongLibraryEntry>();
            private int _knownCount;

            public int Count => LibraryVirtualItemCount(_source.Count);
            public bool IsReadOnly => true;
            public bool IsFixedSize => true;
            public bool IsSynchronized => false;
            public object SyncRoot => this;

            /// <summary>
            /// Out-of-range indices return null instead of throwing. The random slot returns the
            /// sentinel object.
            /// </summary>
            public object this[int index]
            {
                get
                {
                    int logical = LogicalLibraryIndex(index, _source.Count);
                    if (logical < 0)
                    {
                        return null;
                    }
                    return logical == 0 ? RandomSentinel : ResolveLibrarySong(_source, logical);
                }
                set => throw new NotSupportedException();
            }

            public bool SetSource(IReadOnlyList<SongLibraryEntry> source)
            {
                if (source == null)
                {
                    source = Array.Empty<SongLibraryEntry>();
                }
                bool changed = !ReferenceEquals(_source, source) || _knownCount != source.Count;
                _source = source;
                _knownCount = source.Count;
                return changed;
            }

            /// <summary>
            /// Walks all virtual items, so every song and the sentinel appear three times.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                for (int index = 0; index < Count; index++)
                {
                    yield return this[index];
                }
            }

            public bool Contains(object value)
            {
                return IndexOf(value) >= 0;
            }

            /// <summary>
            /// Matches are always reported in the middle copy. The sentinel maps to logical 0, and
            /// a song found by reference at source position i maps to logical i + 1. With 4 songs
            /// the sentinel gives 5 and songs[0] gives 6. Songs are compared by reference, so an
            /// equal but distinct instance gives -1.
            /// </summary>
            public int IndexOf(object value)
            {
                if (ReferenceEquals(value, RandomSentinel))
                {
                    return MiddleCycleVirtualIndex(0, _source.Count);
                }
                for (int index = 0; index < _source.Count; index++)
                {
                    if (ReferenceEquals(_source[index], value))
                    {
                        return MiddleCycleVirtualIndex(index + 1, _source.Count);
                    }
                }
                return -1;
            }

            public void CopyTo(Array array, int index)
            {
                for (int item = 0; item < Count; item++)
                {
                    array.SetValue(this[item], index + item);
                }
            }

            public int Add(object value) { throw new NotSupportedException(); }
            public void Clear() { throw new NotSupportedException(); }
            public void Insert(int index, object value) { throw new NotSupportedException(); }
            public void Remove(object value) { throw new NotSupportedException(); }
            public void RemoveAt(int index) { throw new NotSupportedException(); }
        }

        private readonly GameObject _screenObject;
        private readonly PanelSettings _panelSettings;
        private readonly UIDocument _document;
        private readonly VisualElement _root;
        private readonly VisualElement _packRoot;
        private readonly VisualElement _tableRoot;
        private readonly VisualElement _libraryRoot;
        private readonly Font _displayFont;
        private readonly Font _multilingualFont;
        private readonly Action<PackSelectUiResult> _packResultRequested;
        private readonly Action<DifficultyTableUiResult> _tableResultRequested;
        private readonly Action<LibraryUiResult> _libraryResultRequested;
        private readonly ListView _packList;
        private readonly Label _packCount;
        private readonly Label _packStatus;
        private readonly Label _packDetailMark;
        private readonly Label _packDetailName;
        private readonly Label _packDetailPath;
        private readonly Label _packDetailAvailability;
        private readonly Label _packDetailCharts;
        private readonly Label _packDetailCourses;
        private readonly Label _packDetailTable;
        private readonly Label _packDetailKeyMode;
        private readonly VisualElement _packKeyModeButton;
        private readonly Label _packDetailSource;
        private readonly Label _packTableCount;
        private readonly PlayerCapsuleView _packProfileCapsule;
        private readonly VisualElement _packEmptyGuide;
        private readonly VisualElement _packEmptyAddButton;
        private readonly VisualElement _packInspector;
        private readonly VisualElement _packTableGuidance;
        private readonly Label _packTableRecommendation;
        private readonly VisualElement _packUseRecommendedTableButton;
        private readonly VisualElement _packChooseTableButton;
        private readonly VisualElement _packAddFolderButton;
        private readonly VisualElement _packImportZipButton;
        private readonly VisualElement _packOpenButton;
        private readonly VisualElement _packRelinkButton;
        private readonly VisualElement _packRenameButton;
        private readonly VisualElement _packRescanButton;
        private readonly VisualElement _packRemoveButton;
        private readonly VisualElement _packTablesButton;
        private readonly VisualElement _packKeyModeModal;
        private readonly Label _packKeyModeName;
        private readonly Label _packKeyModeAutoDetail;
        /// <summary>
        /// Five key mode option buttons named pack-key-mode-option-0 to -4. RegisterPackCallbacks
        /// maps them in order to the choices 0, 4, 5, 6 and 7.
        /// </summary>
        private readonly VisualElement[] _packKeyModeOptions = new VisualElement[5];
        private readonly VisualElement _packKeyModeCancel;
        private readonly VisualElement _packRemoveModal;
        private readonly Label _packRemoveName;
        private readonly Label _packRemoveCopy;
        private readonly Label _packInspectorStorageNote;
        private readonly ListView _tableList;
        private readonly Label _tableCount;
        private readonly Label _tableStatus;
        private readonly TextField _tableUrlField;
        /// <summary>
        /// One button per difficulty table preset. Each must exist as table-preset-i in the
        /// template, or ConfigureTablePresets throws through Require.
        /// </summary>
        private readonly VisualElement[] _tablePresetButtons = new VisualElement[BmsDifficultyTableIndex.Presets.Length];
        private readonly ListView _libraryList;
        private readonly VisualElement _filterGrid;
        private readonly TextField _searchField;
        private readonly VisualElement _levelFilterButton;
        private readonly Label _levelFilterLabel;
        private readonly VisualElement _levelFilterPanel;
        private readonly VisualElement _sortButton;
        private readonly Label _sortLabel;
        private readonly VisualElement _sortPanel;
        /// <summary>
        /// One cell per SongSortMode value, named sort-option-0 upward. Cell i stands for the enum
        /// value cast from i.
        /// </summary>
        private readonly VisualElement[] _sortCells = new VisualElement[Enum.GetValues(typeof(SongSortMode)).Length];
        private readonly VisualElement _favoritesButton;
        private readonly Label _libraryContext;
        private readonly Label _libraryShownCount;
        private readonly Label _libraryStatus;
        private readonly Label _libraryFailed;
        private readonly VisualElement _libraryEmpty;
        private readonly VisualElement _libraryScanning;
        private readonly Label _scanTitle;
        private readonly Label _scanDetail;
        private readonly VisualElement _scanProgress;
        private readonly VisualElement _libraryControlScrim;
        private readonly VisualElement _libraryCompanionArt;
        private readonly VisualElement _libraryCompanionTrigger;
        private readonly VisualElement _libraryCompanionModal;
        private readonly VisualElement _libraryCompanionScrim;
        /// <summary>
        /// Companion cards, portraits and textures share indices 0 to 2. The portraits are filled
        /// from the textures in the constructor.
        /// </summary>
        private readonly VisualElement[] _libraryCompanionCards = new VisualElement[3];
        private readonly VisualElement[] _libraryCompanionPortraits = new VisualElement[3];
        private readonly Texture2D[] _libraryCompanionTextures = new Texture2D[3];
        /// <summary>
        /// These two elements show the current texture. The matching Previous elements are built in
        /// code and hold the outgoing texture during the crossfade.
        /// </summary>
        private readonly VisualElement _libraryBackgroundArt;
        private readonly VisualElement _libraryPreviousBackgroundArt;
        private readonly VisualElement _libraryThumbnail;
        private readonly VisualElement _libraryPreviousThumbnail;
        private readonly Label _libraryThumbnailFallback;
        private readonly Label _detailTitle;
        private readonly Label _detailArtist;
        private readonly VisualElement _detailFacts;
        private readonly Label _detailKeyCount;
        private readonly Label _detailBpm;
        private readonly Label _detailDuration;
        private readonly Label _detailDifficulty;
        private readonly Label _detailRank;
        private readonly Label _detailClear;
        private readonly Label _detailMetricsHeading;
        private readonly VisualElement _detailRecordEmpty;
        private readonly VisualElement _detailRecordPrimary;
        private readonly VisualElement _detailRecordSecondary;
        private readonly Label _detailAnalysisNotes;
        private readonly Label _detailScore;
        private readonly Label _detailAccuracy;
        private readonly Label _detailCombo;
        private readonly Label _detailPure;
        private readonly Label _detailRating;
        private readonly Label _detailAnalysis;
        private readonly Label _librarySettingSpeed;
        private readonly Label _librarySettingGauge;
        private readonly Label _librarySettingSkin;
        private readonly Label _librarySettingBga;
        private readonly Label _detailFavoriteHint;
        private readonly VisualElement _libraryPlayButton;
        private readonly PlayerCapsuleView _libraryProfileCapsule;
        private readonly ChartFeatureRadarElement _libraryRadar;
        /// <summary>
        /// Loads row thumbnails by path and hands each texture to a callback. It is created with
        /// the screen GameObject and disposed in Dispose.
        /// </summary>
        private readonly LibraryRowThumbnailCache _rowThumbnailCache;
        private readonly Label[] _libraryRadarLabels = new Label[6];
        private readonly Label _libraryRadarState;
        /// <summary>
        /// Runs every 16 ms on the library root. It is paused whenever no crossfade is in progress,
        /// so it does no work while idle.
        /// </summary>
        private readonly IVisualElementScheduledItem _libraryTransitionTick;
        private readonly DaylightModalMotion _librarySortMotion;
        private readonly DaylightModalMotion _libraryFilterMotion;
        private readonly DaylightModalMotion _libraryScrimMotion;
        private readonly DaylightModalMotion _libraryCompanionMotion;
        /// <summary>
        /// Adapters set once as itemsSource. The Update methods swap the lists inside them and call
        /// RefreshItems, rather than assigning a new itemsSource.
        /// </summary>
        private readonly ReadOnlyListAdapter<BmsPackDefinition> _packItems = new ReadOnlyListAdapter<BmsPackDefinition>();
        private readonly ReadOnlyListAdapter<BmsDifficultyTableDefinition> _tableItems = new ReadOnlyListAdapter<BmsDifficultyTableDefinition>();
        private readonly LibraryItemsAdapter _libraryItems = new LibraryItemsAdapter();
        private readonly ReadOnlyListAdapter<string> _filterItems = new ReadOnlyListAdapter<string>();
        /// <summary>
        /// Reused one-element buffer for SetListSelection, so updating a selection does not
        /// allocate a list.
        /// </summary>
        private readonly List<int> _singleSelection = new List<int>(1);
        private IReadOnlyList<BmsPackDefinition> _packs = Array.Empty<BmsPackDefinition>();
        /// <summary>
        /// Starts at -1, which the clamped pack index can never equal, so the first
        /// UpdatePackSelect always applies the list selection.
        /// </summary>
        private int _packSelection = -1;
        /// <summary>
        /// Chart count of the selected pack, shown only in that pack's row. A value of -1 shows a
        /// dash.
        /// </summary>
        private int _packSelectedChartCount = -1;
        private string _activeTableId = string.Empty;
        private int _tableSelection = -1;
        private string _tableUrl = string.Empty;
        private IReadOnlyList<SongLibraryEntry> _songs = Array.Empty<SongLibraryEntry>();
        /// <summary>
        /// _tableUrlFocused mirrors focus of the URL field and goes out with every table result.
        /// _updatingTableUrl is raised while code sets the field, so its change callback does not
        /// echo the value back as user input.
        /// </summary>
        private bool _tableUrlFocused;
        private bool _updatingTableUrl;
        private IReadOnlyCollection<string> _selectedLevelFilters = Array.Empty<string>();
        private readonly List<VisualElement> _filterCells = new List<VisualElement>();
        private string _searchQuery = string.Empty;
        /// <summary>
        /// _librarySelection is the logical index: 0 is the random slot and songs are 1-based.
        /// _libraryVirtualSelection is that index's row in the middle copy of the virtual list.
        /// Both are -1 when nothing is selected.
        /// </summary>
        private int _librarySelection = -1;
        private int _libraryVirtualSelection = -1;
        private int _libraryViewRevision = int.MinValue;
        private bool _searchFocused;
        private bool _updatingSearch;
        private bool _favoritesOnly;
        private int _filterCursor = -1;
        private int _sortCursor = -1;
        /// <summary>
        /// Starts as the enum value cast from -1, so the first UpdateLibrary refreshes the sort
        /// panel unless the caller passes that same value.
        /// </summary>
        private SongSortMode _sortMode = unchecked((SongSortMode)(-1));
        /// <summary>
        /// Order-independent hash of the selected level filters from CalculateFilterSignature. It
        /// detects a changed selection without copying the collection.
        /// </summary>
        private int _filterSelectionSignature;
        private bool _filterPanelOpen;
        private bool _sortPanelOpen;
        /// <summary>
        /// Crossfade progress: at 0 only the outgoing layers show, at 1 only the new art does.
        /// </summary>
        private DaylightFloatTween _libraryBackgroundTransition;
        private bool _companionPanelOpen;
        private int _companionCursor = -1;
        private int _selectedCompanion = -1;
        /// <summary>
        /// Last texture passed to UpdateThumbnail. It is compared by reference, so passing the same
        /// texture again does not restart the fade.
        /// </summary>
        private Texture _thumbnailTexture;
        private PackMusicScreen _screen;
        private bool _disposed;

        /// <summary>
        /// Selects the record block shown in the detail pane: none, the empty not-yet-played block,
        /// or the personal best block. ResolveDetailRecordMode picks it.
        /// </summary>
        internal enum DetailRecordMode
        {
            Hidden,
            NotYet,
            PersonalBest
        }

        /// <summary>
        /// Builds the whole UI once. It loads assets from Resources, creates a PanelSettings and a
        /// child GameObject with a UIDocument under owner, clones the template, looks up every
        /// named element with Require and wires all callbacks. A missing asset or element throws
        /// InvalidOperationException here rather than at first use. The screen starts hidden
        /// through SetScreen(PackMusicScreen.None).
        /// </summary>
        public PackMusicScreenPresenter(GameObject owner, Action<PackSelectUiResult> packResultRequested, Action<DifficultyTableUiResult> tableResultRequested, Action<LibraryUiResult> libraryResultRequested)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            _packResultRequested = packResultRequested ?? throw new ArgumentNullException(nameof(packResultRequested));
            _tableResultRequested = tableResultRequested ?? throw new ArgumentNullException(nameof(tableResultRequested));
            _libraryResultRequested = libraryResultRequested ?? throw new ArgumentNullException(nameof(libraryResultRequested));
            var template = Resources.Load<VisualTreeAsset>(ResourcePath);
            var tokens = Resources.Load<StyleSheet>(TokenStyleResourcePath);
            var components = Resources.Load<StyleSheet>(ComponentStyleResourcePath);
            var styles = Resources.Load<StyleSheet>(ScreenStyleResourcePath);
            var theme = Resources.Load<ThemeStyleSheet>(ThemeResourcePath);
            // The companion textures are loaded before the null check, so a missing portrait also
            // fails construction.
            for (int companion = 0; companion < _libraryCompanionTextures.Length; companion++)
            {
                _libraryCompanionTextures[companion] = Resources.Load<Texture2D>(MusicSelectCompanionResourcePaths[companion]);
            }
            _displayFont = Resources.Load<Font>("ProjectQuint/Fonts/Rajdhani-Bold");
            _multilingualFont = Resources.Load<Font>("ProjectQuint/Fonts/Pretendard-SemiBold");
            if (template == null || tokens == null || components == null || styles == null || theme == null
                || _displayFont == null || _multilingualFont == null || Array.Exists(_libraryCompanionTextures, texture => texture == null))
            {
                throw new InvalidOperationException("The Daylight Prism Pack/Music UXML, USS, runtime theme, fonts, or one or more Music Select companion assets are missing.");
            }
            // The panel scales from a 1920×1080 reference. A match of 0.5 weights width and height
            // equally when the screen aspect differs. Sorting order 100 is set on both the panel
            // settings and the document.
            _panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            _panelSettings.name = "ProjectQuint Daylight Prism Pack Music Panel";
            _panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            _panelSettings.referenceResolution = new Vector2Int(1920, 1080);
            _panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _panelSettings.match = 0.5f;
            _panelSettings.sortingOrder = 100f;
            _panelSettings.themeStyleSheet = theme;
            _screenObject = new GameObject("ProjectQuint Daylight Prism Pack Music");
            // worldPositionStays false keeps the child's local transform values. The child is
            // destroyed in Dispose.
            _screenObject.transform.SetParent(owner.transform, false);
            _rowThumbnailCache = new LibraryRowThumbnailCache(_screenObject);
            _document = _screenObject.AddComponent<UIDocument>();
            // The document is switched off while its panelSettings is assigned and then back on.
            // This way its rootVisualElement belongs to this panel before the style sheets and
            // template are added below.
            _document.enabled = false;
            _document.panelSettings = _panelSettings;
            _document.sortingOrder = 100f;
            _document.enabled = true;
            var rootVisualElement = _document.rootVisualElement;
            // Style sheets are added in the order tokens, components, screen. Later sheets build
            // on and override earlier ones.
            rootVisualElement.styleSheets.Add(tokens);
            rootVisualElement.styleSheets.Add(components);
            rootVisualElement.styleSheets.Add(styles);
            template.CloneTree(rootVisualElement);
            _root = Require<VisualElement>(rootVisualElement, "pack-music-root");
            // The two fonts given here are the same pair passed to every later font call in this
            // class. The root is then hidden until SetScreen shows a screen.
            DaylightPrismFontPolicy.Apply(_root, _multilingualFont, _displayFont);
            _root.style.display = DisplayStyle.None;
            _packRoot = Require<VisualElement>(_root, "pack-screen");
            _tableRoot = Require<VisualElement>(_root, "table-screen");
            // The table and library roots are focusable with tabIndex -1. Code can focus them so
            // they receive key events, while Tab navigation skips them.
            _tableRoot.focusable = true;
            _tableRoot.tabIndex = -1;
            _libraryRoot = Require<VisualElement>(_root, "library-screen");
            _libraryRoot.focusable = true;
            _libraryRoot.tabIndex = -1;
            // Header views are built for their effect on the host elements; the instances are not
            // kept.
            new DaylightHeaderView(Require<VisualElement>(_packRoot, "pack-header"), "PACK MANAGER", "LOCAL BMS SOURCES", DaylightHeaderVariant.Screen, DaylightHeaderTone.Dark, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_tableRoot, "table-header"), "DIFFICULTY TABLES", "ASSIGN THE LEVEL, RATING AND COURSE TABLE FOR THIS PACK", DaylightHeaderVariant.Screen, DaylightHeaderTone.Light, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_libraryRoot, "library-header"), "MUSIC SELECT", string.Empty, DaylightHeaderVariant.Screen, DaylightHeaderTone.Dark, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_packRoot, "pack-key-mode-header"), "KEY MODE", "CHOOSE AUTO DETECTION OR A PACK-WIDE OVERRIDE", DaylightHeaderVariant.Compact, DaylightHeaderTone.Light, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_packRoot, "pack-remove-header"), "REMOVE PACK", "REMOVE THE SELECTED PACK FROM PROJECTQUINT", DaylightHeaderVariant.Compact, DaylightHeaderTone.Light, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_libraryRoot, "library-sort-header"), "SORT", "ARROWS SELECT  //  ENTER APPLY  //  7 CLOSE", DaylightHeaderVariant.Compact, DaylightHeaderTone.Light, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_libraryRoot, "library-filter-header"), "FILTER", "ARROWS SELECT  //  ENTER CHECK  //  8 CLOSE", DaylightHeaderVariant.Compact, DaylightHeaderTone.Light, _multilingualFont, _displayFont);
            new DaylightHeaderView(Require<VisualElement>(_libraryRoot, "library-companion-header"), "COMPANION", "CHOOSE WHO JOINS MUSIC SELECT", DaylightHeaderVariant.Compact, DaylightHeaderTone.Light, _multilingualFont, _displayFont);
            _packList = Require<ListView>(_packRoot, "pack-list");
            _packCount = Require<Label>(_packRoot, "pack-count");
            _packStatus = Require<Label>(_packRoot, "pack-status");
            _packDetailMark = Require<Label>(_packRoot, "pack-detail-mark");
            _packDetailName = Require<Label>(_packRoot, "pack-detail-name");
            _packDetailPath = Require<Label>(_packRoot, "pack-detail-path");
            _packDetailAvailability = Require<Label>(_packRoot, "pack-detail-availability");
            _packDetailCharts = Require<Label>(_packRoot, "pack-detail-charts");
            _packDetailCourses = Require<Label>(_packRoot, "pack-detail-courses");
            _packDetailTable = Require<Label>(_packRoot, "pack-detail-table");
            _packDetailKeyMode = Require<Label>(_packRoot, "pack-detail-key-mode");
            _packKeyModeButton = Require<VisualElement>(_packRoot, "pack-key-mode");
            _packDetailSource = Require<Label>(_packRoot, "pack-detail-source");
            _packTableCount = Require<Label>(_packRoot, "pack-table-count");
            _packProfileCapsule = PlayerCapsuleView.Create(Require<VisualElement>(_packRoot, "pack-player-capsule-host"), _multilingualFont, _displayFont);
            _packEmptyGuide = Require<VisualElement>(_packRoot, "pack-empty-guide");
            _packEmptyAddButton = Require<VisualElement>(_packRoot, "pack-empty-add");
            _packInspector = Require<VisualElement>(_packRoot, "pack-inspector");
            _packTableGuidance = Require<VisualElement>(_packRoot, "pack-table-guidance");
            _packTableRecommendation = Require<Label>(_packRoot, "pack-table-recommendation");
            _packUseRecommendedTableButton = Require<VisualElement>(_packRoot, "pack-table-use-recommended");
            _packChooseTableButton = Require<VisualElement>(_packRoot, "pack-table-choose-another");
            _packAddFolderButton = Require<VisualElement>(_packRoot, "pack-add-folder");
            _packImportZipButton = Require<VisualElement>(_packRoot, "pack-import-zip");
            _packOpenButton = Require<VisualElement>(_packRoot, "pack-open");
            _packRelinkButton = Require<VisualElement>(_packRoot, "pack-relink");
            _packRenameButton = Require<VisualElement>(_packRoot, "pack-rename");
            _packRescanButton = Require<VisualElement>(_packRoot, "pack-rescan");
            _packRemoveButton = Require<VisualElement>(_packRoot, "pack-remove");
            _packTablesButton = Require<VisualElement>(_packRoot, "pack-tables");
            _packKeyModeModal = Require<VisualElement>(_packRoot, "pack-key-mode-modal");
            _packKeyModeName = Require<Label>(_packRoot, "pack-key-mode-name");
            _packKeyModeAutoDetail = Require<Label>(_packRoot, "pack-key-mode-auto-detail");
            for (int i = 0; i < _packKeyModeOptions.Length; i++)
            {
                _packKeyModeOptions[i] = Require<VisualElement>(_packRoot, $"pack-key-mode-option-{i}");
            }
            _packKeyModeCancel = Require<VisualElement>(_packRoot, "pack-key-mode-cancel");
            _packRemoveModal = Require<VisualElement>(_packRoot, "pack-remove-modal");
            _packRemoveName = Require<Label>(_packRoot, "pack-remove-name");
            _packRemoveCopy = Require<Label>(_packRoot, "pack-remove-copy");
            _packInspectorStorageNote = Require<Label>(_packRoot, "pack-inspector-storage-note");
            ConfigurePackList();
            RegisterPackCallbacks();
            _tableList = Require<ListView>(_tableRoot, "table-list");
            _tableCount = Require<Label>(_tableRoot, "table-count");
            _tableStatus = Require<Label>(_tableRoot, "table-status");
            _tableUrlField = Require<TextField>(_tableRoot, "table-url");
            // The URL field starts non-focusable, so keyboard navigation cannot land in it. It
            // becomes focusable only on pointer down or when UpdateDifficultyTableSetup is asked
            // to focus it.
            _tableUrlField.focusable = false;
            _tableUrlField.tabIndex = -1;
            ConfigureTableList();
            RegisterTableCallbacks();
            ConfigureTablePresets();
            _libraryList = Require<ListView>(_libraryRoot, "library-list");
            _filterGrid = Require<VisualElement>(_libraryRoot, "filter-grid");
            _searchField = Require<TextField>(_libraryRoot, "library-search");
            // The search field follows the same rule as the URL field: it becomes focusable only
            // on pointer down, the search button or a focus request in UpdateLibrary.
            _searchField.focusable = false;
            _searchField.tabIndex = -1;
            _levelFilterButton = Require<VisualElement>(_libraryRoot, "library-filter-button");
            _levelFilterLabel = Require<Label>(_libraryRoot, "library-filter-label");
            _levelFilterPanel = Require<VisualElement>(_libraryRoot, "library-filter-panel");
            _sortButton = Require<VisualElement>(_libraryRoot, "library-sort-button");
            _sortLabel = Require<Label>(_libraryRoot, "library-sort-label");
            _sortPanel = Require<VisualElement>(_libraryRoot, "library-sort-panel");
            for (int i = 0; i < _sortCells.Length; i++)
            {
                _sortCells[i] = Require<VisualElement>(_libraryRoot, $"sort-option-{i}");
            }
            _favoritesButton = Require<VisualElement>(_libraryRoot, "library-favorites-button");
            _libraryContext = Require<Label>(_libraryRoot, "library-context");
            _libraryShownCount = Require<Label>(_libraryRoot, "library-shown-count");
            _libraryStatus = Require<Label>(_libraryRoot, "library-status");
            _libraryFailed = Require<Label>(_libraryRoot, "library-failed");
            _libraryEmpty = Require<VisualElement>(_libraryRoot, "library-empty");
            _libraryScanning = Require<VisualElement>(_libraryRoot, "library-scanning");
            _scanTitle = Require<Label>(_libraryRoot, "scan-title");
            _scanDetail = Require<Label>(_libraryRoot, "scan-detail");
            _scanProgress = Require<VisualElement>(_libraryRoot, "scan-progress");
            _libraryControlScrim = Require<VisualElement>(_libraryRoot, "library-control-scrim");
            _libraryCompanionArt = Require<VisualElement>(_libraryRoot, "library-rhythm-girl");
            _libraryCompanionTrigger = Require<VisualElement>(_libraryRoot, "library-companion-trigger");
            _libraryCompanionModal = Require<VisualElement>(_libraryRoot, "library-companion-modal");
            _libraryCompanionScrim = Require<VisualElement>(_libraryRoot, "library-companion-scrim");
            for (int companion = 0; companion < _libraryCompanionCards.Length; companion++)
            {
                _libraryCompanionCards[companion] = Require<VisualElement>(_libraryRoot, $"library-companion-option-{companion}");
                _libraryCompanionPortraits[companion] = Require<VisualElement>(_libraryRoot, $"library-companion-portrait-{companion}");
                _libraryCompanionPortraits[companion].style.backgroundImage = new StyleBackground(_libraryCompanionTextures[companion]);
            }
            // Each motion animates one panel against the library root; the companion motion also
            // animates its scrim. UpdateLibrary only calls SetVisible and reads IsAnimating, and
            // Dispose disposes all four.
            _librarySortMotion = new DaylightModalMotion(_libraryRoot, _sortPanel);
            _libraryFilterMotion = new DaylightModalMotion(_libraryRoot, _levelFilterPanel);
            _libraryScrimMotion = new DaylightModalMotion(_libraryRoot, _libraryControlScrim);
            _libraryCompanionMotion = new DaylightModalMotion(_libraryRoot, _libraryCompanionModal, _libraryCompanionScrim);
            _libraryBackgroundArt = Require<VisualElement>(_libraryRoot, "library-background-art");
            // The outgoing background layer is built here and inserted as the library root's first
            // child. It therefore draws behind every other child, including the current background
            // art.
            _libraryPreviousBackgroundArt = new VisualElement
            {
                name = "library-previous-background-art",
                pickingMode = PickingMode.Ignore
            };
            _libraryPreviousBackgroundArt.AddToClassList("pm-library-background-art");
            _libraryPreviousBackgroundArt.style.display = DisplayStyle.None;
            _libraryRoot.Insert(0, _libraryPreviousBackgroundArt);
            _libraryThumbnail = Require<VisualElement>(_libraryRoot, "library-thumbnail");
            // The outgoing thumbnail layer becomes the thumbnail's first child. It draws over the
            // thumbnail's own background image but under the fallback label.
            _libraryPreviousThumbnail = new VisualElement
            {
                name = "library-previous-thumbnail",
                pickingMode = PickingMode.Ignore
            };
            _libraryPreviousThumbnail.AddToClassList("pm-library-thumbnail-transition-layer");
            _libraryPreviousThumbnail.style.display = DisplayStyle.None;
            _libraryThumbnail.Insert(0, _libraryPreviousThumbnail);
            _libraryThumbnailFallback = Require<Label>(_libraryRoot, "library-thumbnail-fallback");
            _detailTitle = Require<Label>(_libraryRoot, "library-detail-title");
            _detailArtist = Require<Label>(_libraryRoot, "library-detail-artist");
            _detailFacts = Require<VisualElement>(_libraryRoot, "library-detail-facts");
            _detailKeyCount = Require<Label>(_libraryRoot, "library-detail-key-count");
            _detailBpm = Require<Label>(_libraryRoot, "library-detail-bpm");
            _detailDuration = Require<Label>(_libraryRoot, "library-detail-duration");
            _detailDifficulty = Require<Label>(_libraryRoot, "library-detail-difficulty");
            _detailRank = Require<Label>(_libraryRoot, "library-detail-rank");
            _detailClear = Require<Label>(_libraryRoot, "library-detail-clear");
            _detailMetricsHeading = Require<Label>(_libraryRoot, "library-detail-metrics-heading");
            _detailRecordEmpty = Require<VisualElement>(_libraryRoot, "library-detail-record-empty");
            _detailRecordPrimary = Require<VisualElement>(_libraryRoot, "library-detail-record-primary");
            _detailRecordSecondary = Require<VisualElement>(_libraryRoot, "library-detail-record-secondary");
            _detailAnalysisNotes = Require<Label>(_libraryRoot, "library-detail-analysis-notes");
            _detailScore = Require<Label>(_libraryRoot, "library-detail-score");
            _detailAccuracy = Require<Label>(_libraryRoot, "library-detail-accuracy");
            _detailCombo = Require<Label>(_libraryRoot, "library-detail-combo");
            _detailPure = Require<Label>(_libraryRoot, "library-detail-pure");
            _detailRating = Require<Label>(_libraryRoot, "library-detail-rating");
            _detailAnalysis = Require<Label>(_libraryRoot, "library-detail-analysis");
            _librarySettingSpeed = Require<Label>(_libraryRoot, "library-setting-speed");
            _librarySettingGauge = Require<Label>(_libraryRoot, "library-setting-gauge");
            _librarySettingSkin = Require<Label>(_libraryRoot, "library-setting-skin");
            _librarySettingBga = Require<Label>(_libraryRoot, "library-setting-bga");
            _detailFavoriteHint = Require<Label>(_libraryRoot, "library-detail-favorite-hint");
            _libraryPlayButton = Require<VisualElement>(_libraryRoot, "library-play");
            _libraryProfileCapsule = PlayerCapsuleView.Create(Require<VisualElement>(_libraryRoot, "library-player-capsule-host"), _multilingualFont, _displayFont);
            _libraryCompanionArt.style.backgroundImage = new StyleBackground(_libraryCompanionTextures[0]);
            var radarHost = Require<VisualElement>(_libraryRoot, "library-radar-host");
            _libraryRadar = new ChartFeatureRadarElement();
            _libraryRadar.AddToClassList("pm-radar-canvas");
            radarHost.Add(_libraryRadar);
            _libraryRadarLabels[0] = Require<Label>(_libraryRoot, "library-radar-notes");
            _libraryRadarLabels[1] = Require<Label>(_libraryRoot, "library-radar-peak");
            _libraryRadarLabels[2] = Require<Label>(_libraryRoot, "library-radar-chord");
            _libraryRadarLabels[3] = Require<Label>(_libraryRoot, "library-radar-long");
            _libraryRadarLabels[4] = Require<Label>(_libraryRoot, "library-radar-soflan");
            _libraryRadarLabels[5] = Require<Label>(_libraryRoot, "library-radar-tech");
            _libraryRadarState = Require<Label>(_libraryRoot, "library-radar-state");
            // The tick is created paused. BeginLibraryBackgroundTransition resumes it, and
            // UpdateLibraryTransitions pauses it again when the fade ends.
            _libraryTransitionTick = _libraryRoot.schedule.Execute(UpdateLibraryTransitions)
                .Every(LibraryTransitionTickMilliseconds);
            _libraryTransitionTick.Pause();
            ConfigureLibraryList();
            RegisterLibraryCallbacks();
            SetScreen(PackMusicScreen.None);
        }

        public PackMusicScreen Screen { get { return _screen; } }
        public bool IsVisible { get { return _screen != PackMusicScreen.None; } }

        /// <summary>
        /// Both player capsules get the same texture.
        /// </summary>
        public void SetProfileImage(Texture2D texture)
        {
            _packProfileCapsule.SetImage(texture);
            _libraryProfileCapsule.SetImage(texture);
        }

        /// <summary>
        /// Blurs the URL field and makes it non-focusable again. The table root takes focus back
        /// only while the table screen is showing, so arrow keys reach the root's key handler
        /// again. Pointer down on the table list also calls this.
        /// </summary>
        public void ReleaseTableUrlFocus()
        {
            if (_disposed) return;
            _tableUrlField.Blur();
            _tableUrlField.focusable = false;
            _tableUrlFocused = false;
            if (_screen == PackMusicScreen.DifficultyTableSetup)
            {
                _tableRoot.Focus();
            }
        }

        /// <summary>
        /// _searchFocused is not cleared here. The FocusOutEvent handler from
        /// RegisterLibraryCallbacks clears it and reports the change when the blur moves focus
        /// away.
        /// </summary>
        public void ReleaseSearchFocus()
        {
            if (_disposed) return;
            _searchField.Blur();
            _searchField.focusable = false;
            _libraryRoot.Focus();
        }

        /// <summary>
        /// Maps the screen value onto the three roots. The pack root stays displayed underneath
        /// table setup, and the library root serves both Library and Scanning. Focus work happens
        /// only on transitions between screens, and the focus calls are deferred through the
        /// scheduler so they run after the display change.
        /// </summary>
        public void SetScreen(PackMusicScreen screen)
        {
            if (_disposed) return;
            var previousScreen = _screen;
            bool tableWasVisible = previousScreen == PackMusicScreen.DifficultyTableSetup;
            bool libraryWasVisible = previousScreen == PackMusicScreen.Library || previousScreen == PackMusicScreen.Scanning;
            bool libraryVisible = screen == PackMusicScreen.Library || screen == PackMusicScreen.Scanning;
            _screen = screen;
            bool visible = screen != PackMusicScreen.None;
            _root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            _packRoot.style.display = screen == PackMusicScreen.PackSelect || screen == PackMusicScreen.DifficultyTableSetup ? DisplayStyle.Flex : DisplayStyle.None;
            _tableRoot.style.display = screen == PackMusicScreen.DifficultyTableSetup ? DisplayStyle.Flex : DisplayStyle.None;
            _libraryRoot.style.display = libraryVisible ? DisplayStyle.Flex : DisplayStyle.None;
            if (tableWasVisible && screen != PackMusicScreen.DifficultyTableSetup)
            {
                _tableUrlField.Blur();
                _tableUrlField.focusable = false;
                _tableUrlFocused = false;
            }
            else if (!tableWasVisible && screen == PackMusicScreen.DifficultyTableSetup)
            {
                // On entering table setup, a URL field left focusable from an earlier visit is
                // reset, and the table root is focused on a later scheduler tick.
                _tableUrlField.Blur();
                _tableUrlField.focusable = false;
                _tableUrlFocused = false;
                _tableRoot.schedule.Execute(() => _tableRoot.Focus());
            }
            if (!libraryWasVisible && libraryVisible)
            {
                // FocusLibraryNavigation checks the screen again when it runs, so switching away
                // before the tick leaves focus alone.
                _libraryRoot.schedule.Execute(FocusLibraryNavigation);
            }
        }

        /// <summary>
        /// Mirrors the pack manager state. Selection indices cover packs.Count + 2 items: 0 to
        /// packs.Count − 1 are packs, packs.Count is Add Folder and packs.Count + 1 is Import ZIP.
        /// With 3 packs, index 3 highlights Add Folder and index 4 highlights Import ZIP, and both
        /// clear the list selection.
        /// </summary>
        public void UpdatePackSelect(IReadOnlyList<BmsPackDefinition> packs, IReadOnlyList<BmsDifficultyTableDefinition> tables, string activeTableId, int selectedIndex, int selectedChartCount, int selectedCourseCount, int selectedTableMatchedCharts, bool selectedTableDataAvailable, ProfileProgressSnapshot profile, string status, bool keyModeModalOpen, int keyModeModalSelection, bool removeConfirmationPending, string removePackName)
        {
            if (packs == null)
            {
                packs = Array.Empty<BmsPackDefinition>();
            }
            if (tables == null)
            {
                tables = Array.Empty<BmsDifficultyTableDefinition>();
            }
            _packs = packs;
            if (_packItems.SetSource(packs))
            {
                _packList.RefreshItems();
            }
            // With 0 packs the total is 2, so any index lands on 0 (Add Folder) or 1 (Import ZIP).
            // With 3 packs an index of 9 becomes 4.
            int total = packs.Count + 2;
            selectedIndex = Mathf.Clamp(selectedIndex, 0, Math.Max(0, total - 1));
            // Rows show a chart count only for the selected pack. A change of either the selection
            // or that count therefore needs the visible rows rebound.
            bool chartCountChanged = _packSelection != selectedIndex || _packSelectedChartCount != selectedChartCount;
            _packSelectedChartCount = selectedChartCount;
            if (_packSelection != selectedIndex)
            {
                _packSelection = selectedIndex;
                // Action items are not list rows, so selecting one clears the list selection.
                // SetListSelection does not raise selectionChanged, so this update emits no
                // result.
                SetListSelection(_packList, selectedIndex < packs.Count ? selectedIndex : -1);
                if (selectedIndex < packs.Count)
                {
                    _packList.ScrollToItem(selectedIndex);
                }
            }
            if (chartCountChanged)
            {
                _packList.RefreshItems();
            }
            _packAddFolderButton.EnableInClassList(SelectedClass, selectedIndex == packs.Count);
            _packImportZipButton.EnableInClassList(SelectedClass, selectedIndex == packs.Count + 1);
            _packList.style.display = packs.Count == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            _packEmptyGuide.style.display = packs.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            SetText(_packCount, $"{packs.Count:N0} SOURCES");
            // This only checks that an id is set; the id is not checked against the registered
            // tables. ResolveActiveTableTooltip does that lookup.
            bool tableAssigned = !string.IsNullOrWhiteSpace(activeTableId);
            SetText(_packTableCount, tableAssigned ? "ASSIGNED" : "OFF");
            _packTableCount.EnableInClassList(ActiveClass, tableAssigned);
            _packTablesButton.tooltip = ResolveActiveTableTooltip(tables, activeTableId);
            SetText(_packStatus, string.IsNullOrWhiteSpace(status) ? $"{packs.Count:N0} PACKS REGISTERED" : status);
            _packProfileCapsule.Update(profile);
            var pack = selectedIndex >= 0 && selectedIndex < packs.Count ? packs[selectedIndex] : null;
            string tableSummary = PackDifficultyTableSummary(tables, activeTableId, selectedChartCount, selectedTableMatchedCharts, selectedTableDataAvailable);
            string keyModeSummary = PackKeyModeSummary(pack, tables, activeTableId);
            UpdatePackDetail(pack, selectedIndex, packs.Count, selectedChartCount, selectedCourseCount, tableSummary, keyModeSummary);
            // True when a registered pack is selected and neither the key mode modal nor the
            // remove confirmation is open. It gates every per-pack action button and the table
            // guidance.
            bool modalOpen = keyModeModalOpen || removeConfirmationPending;
            bool available = pack != null && !modalOpen;
            bool tableNeedsAssignment = available && !tableAssigned;
            // The recommendation text is written whenever guidance may show. The use-recommended
            // button appears only when a preset was found.
            var recommendedTable = RecommendedDifficultyTableForPack(pack);
            _packTableGuidance.style.display = tableNeedsAssignment ? DisplayStyle.Flex : DisplayStyle.None;
            _packInspector.EnableInClassList("pq-table-guidance", tableNeedsAssignment);
            SetText(_packTableRecommendation, recommendedTable.HasValue
                ? $"RECOMMENDED  //  {recommendedTable.Value.DisplayName.ToUpperInvariant()}"
                : "NO SINGLE RECOMMENDATION");
            _packUseRecommendedTableButton.style.display = tableNeedsAssignment && recommendedTable.HasValue ? DisplayStyle.Flex : DisplayStyle.None;
            _packOpenButton.SetEnabled(available);
            _packRelinkButton.SetEnabled(available);
            _packRenameButton.SetEnabled(available);
            _packRescanButton.SetEnabled(available);
            _packRemoveButton.SetEnabled(available);
            _packKeyModeButton.SetEnabled(available);
            _packKeyModeButton.tooltip = available ? "Choose this pack's key mode" : "Select a registered pack first";
            _packKeyModeModal.style.display = keyModeModalOpen ? DisplayStyle.Flex : DisplayStyle.None;
            SetText(_packKeyModeName, pack?.DisplayName ?? "SELECTED PACK");
            SetText(_packKeyModeAutoDetail, PackAutoKeyModeDetail(tables, activeTableId));
            // The modal cursor is clamped to the five options. No option is highlighted while the
            // modal is closed.
            keyModeModalSelection = Mathf.Clamp(keyModeModalSelection, 0, _packKeyModeOptions.Length - 1);
            for (int option = 0; option < _packKeyModeOptions.Length; option++)
            {
                _packKeyModeOptions[option].EnableInClassList(SelectedClass, keyModeModalOpen && option == keyModeModalSelection);
            }
            _packRemoveModal.style.display = removeConfirmationPending ? DisplayStyle.Flex : DisplayStyle.None;
            SetText(_packRemoveName, string.IsNullOrWhiteSpace(removePackName) ? "SELECTED PACK" : removePackName);
            // Only packs whose SourceKind is ExtractedZip get the imported wording. Every other
            // kind, and a null pack, gets the external-files wording.
            var importedPack = pack?.SourceKind == BmsPackSourceKind.ExtractedZip;
            SetText(_packInspectorStorageNote, importedPack ? "This imported song folder is managed by ProjectQuint." : "External files remain at the source path.");
            SetText(_packRemoveCopy, importedPack
                ? "The imported song folder and derived index will be permanently deleted."
                : "Only registration and the derived index will be removed. External files remain.");
        }

        /// <summary>
        /// Mirrors table setup state. Rows are rebound when the registry list or the active id
        /// changes, because each row marks itself ASSIGNED by comparing its id with _activeTableId,
        /// ignoring case. The selection is clamped to the list, or set to -1 when the list is
        /// empty.
        /// </summary>
        public void UpdateDifficultyTableSetup(IReadOnlyList<BmsDifficultyTableDefinition> tables, int selectedIndex, string activeTableId, string url, bool focusUrlRequested, string status)
        {
            if (tables == null) tables = Array.Empty<BmsDifficultyTableDefinition>();
            bool registryChanged = _tableItems.SetSource(tables);
            if (activeTableId == null) activeTableId = string.Empty;
            bool activeChanged = !string.Equals(_activeTableId, activeTableId, StringComparison.OrdinalIgnoreCase);
            _activeTableId = activeTableId;
            if (registryChanged || activeChanged) _tableList.RefreshItems();
            // Writes the table count into the pack screen's table badge as "[n]". UpdatePackSelect
            // writes ASSIGNED or OFF into the same label, so whichever call ran last decides what
            // it shows.
            SetText(_packTableCount, $"[{tables.Count:N0}]");
            _packTablesButton.tooltip = ResolveActiveTableTooltip(tables, activeTableId);
            selectedIndex = tables.Count == 0 ? -1 : Mathf.Clamp(selectedIndex, 0, tables.Count - 1);
            if (_tableSelection != selectedIndex)
            {
                _tableSelection = selectedIndex;
                SetListSelection(_tableList, selectedIndex);
                if (selectedIndex >= 0)
                {
                    _tableList.ScrollToItem(selectedIndex);
                }
            }
            SetText(_tableCount, $"{tables.Count:N0} REGISTERED");
            SetText(_tableStatus, string.IsNullOrWhiteSpace(status) ? "SELECT A TABLE OR ENTER A HEADER URL" : status);
            if (url == null) url = string.Empty;
            _tableUrl = url;
            // The field is written only when its text differs, so pushing back the text the user
            // just typed leaves editing alone. The flag and SetValueWithoutNotify together keep
            // the change callback from emitting.
            if (!string.Equals(_tableUrlField.value, url, StringComparison.Ordinal))
            {
                _updatingTableUrl = true;
                _tableUrlField.SetValueWithoutNotify(url);
                _updatingTableUrl = false;
            }
            // The field becomes focusable only for this request. Its FocusOutEvent handler makes
            // it non-focusable again.
            if (focusUrlRequested)
            {
                _tableUrlField.focusable = true;
                _tableUrlField.Focus();
            }
        }

        /// <summary>
        /// Mirrors music select state from one call that carries everything the screen shows.
        /// selectedIndex is logical: 0 is the random slot and songs run 1..Count, so the clamp's
        /// upper bound is songs.Count, not Count − 1. Each block compares against its cached copy
        /// and rebuilds only on change, while labels, visibility and the detail pane are rewritten
        /// on every call.
        /// </summary>
        public void UpdateLibrary(IReadOnlyList<SongLibraryEntry> songs, int selectedIndex, string libraryRoot, string activePackName, string status, int progress, int total, int failed, int indexedCount, bool scanning, Texture thumbnailTexture, string searchQuery, bool focusSearchRequested, IReadOnlyList<string> levelFilters, IReadOnlyCollection<string> selectedLevelFilters, bool levelFilterPanelOpen, int levelFilterCursorIndex, bool sortPanelOpen, int sortCursorIndex, SongSortMode sortMode, bool favoritesOnly, string sortLabel, GameplayGearPosition gearPosition, float noteSpeed, GaugeMode gaugeType, LaneModifier laneModifier, GameplaySkin gameplaySkin, BgaPlaybackMode bgaPlaybackMode, bool reactiveKeySoundsEnabled, MusicSelectCompanion companion, bool companionPanelOpen, int companionCursorIndex, ProfileProgressSnapshot profile, int viewRevision)
        {
            if (songs == null) songs = Array.Empty<SongLibraryEntry>();
            if (levelFilters == null) levelFilters = Array.Empty<string>();
            if (selectedLevelFilters == null) selectedLevelFilters = Array.Empty<string>();
            _songs = songs;
            _selectedLevelFilters = selectedLevelFilters;
            // viewRevision lets the caller force a rebind when entries changed inside the same
            // list reference and count, a change SetSource alone does not report.
            bool songsChanged = _libraryItems.SetSource(songs) || _libraryViewRevision != viewRevision;
            if (songsChanged)
            {
                _libraryViewRevision = viewRevision;
                _libraryList.RefreshItems();
            }
            // With 4 songs, requests of -3, 0, 4 and 9 become 0, 0, 4 and 4. An empty library
            // gives -1, meaning no selection.
            selectedIndex = songs.Count == 0 ? -1 : Mathf.Clamp(selectedIndex, 0, songs.Count);
            // The selected row sits in the middle copy: with 4 songs, logical 2 becomes virtual 5
            // + 2 = 7.
            int virtualIndex = MiddleCycleVirtualIndex(selectedIndex, songs.Count);
            if ((_librarySelection != selectedIndex || _libraryVirtualSelection != virtualIndex) || songsChanged)
            {
                _librarySelection = selectedIndex;
                _libraryVirtualSelection = virtualIndex;
                SetListSelection(_libraryList, virtualIndex);
                // Rebinding is needed because BindLibraryRow marks the selected row from
                // _libraryVirtualSelection. The ListView's own selection is set without
                // notification.
                _libraryList.RefreshItems();
                if (virtualIndex >= 0)
                {
                    // Centring runs at once. If the viewport has no height yet,
                    // HandleLibraryGeometryChanged centres again after layout.
                    CenterLibrarySelectionNow(selectedIndex, virtualIndex);
                }
            }
            if (searchQuery == null) searchQuery = string.Empty;
            _searchQuery = searchQuery;
            if (!string.Equals(_searchField.value, searchQuery, StringComparison.Ordinal))
            {
                _updatingSearch = true;
                _searchField.SetValueWithoutNotify(searchQuery);
                _updatingSearch = false;
            }
            // The font is picked from the query's characters on every call, because
            // SetValueWithoutNotify does not run the change callback that also does this.
            DaylightPrismFontPolicy.ApplyTextFont(_searchField, searchQuery, _multilingualFont, _displayFont);
            if (focusSearchRequested)
            {
                FocusSearchField();
            }
            _favoritesOnly = favoritesOnly;
            _favoritesButton.EnableInClassList(SelectedClass, favoritesOnly);
            SetText(_sortLabel, string.IsNullOrWhiteSpace(sortLabel) ? "DIFFICULTY ↑" : sortLabel);
            SetText(_levelFilterLabel, LevelFilterSummary(selectedLevelFilters));
            // Sort cells are restyled only when the open state, cursor or mode changed. The
            // motion's visibility and the button's class are set on every call.
            if (_sortPanelOpen != sortPanelOpen || _sortCursor != sortCursorIndex || _sortMode != sortMode)
            {
                _sortPanelOpen = sortPanelOpen;
                _sortCursor = sortCursorIndex;
                _sortMode = sortMode;
                RefreshSortPanel();
            }
            _librarySortMotion.SetVisible(sortPanelOpen);
            _sortButton.EnableInClassList(SelectedClass, sortPanelOpen);
            // Filter cells are rebuilt only when the option list changed. A new selection, cursor
            // or open state only restyles the existing cells.
            bool filtersChanged = _filterItems.SetSource(levelFilters);
            int selectionSignature = CalculateFilterSignature(selectedLevelFilters);
            if (filtersChanged)
            {
                RebuildFilterGrid();
            }
            if (filtersChanged || _filterPanelOpen != levelFilterPanelOpen || _filterCursor != levelFilterCursorIndex || _filterSelectionSignature != selectionSignature)
            {
                _filterPanelOpen = levelFilterPanelOpen;
                _filterCursor = levelFilterCursorIndex;
                _filterSelectionSignature = selectionSignature;
                RefreshFilterGrid();
            }
            // Panel height is 82 px plus 40 px per grid row. 12 options make (12 + 4) / 5 = 3
            // rows, giving 202 px; no options still count as one row, giving 122 px.
            _levelFilterPanel.style.height = 82f + LevelFilterRowCount(levelFilters.Count) * 40f;
            _libraryFilterMotion.SetVisible(levelFilterPanelOpen);
            _levelFilterButton.EnableInClassList(SelectedClass, levelFilterPanelOpen);
            var panelOpen = sortPanelOpen || levelFilterPanelOpen;
            _libraryScrimMotion.SetVisible(panelOpen);
            // The modal-open class stays on while the scrim is still animating at the time of this
            // call. It is removed on a later call once IsAnimating is false. The companion class
            // below follows the same rule.
            _libraryRoot.EnableInClassList("pq-control-modal-open", panelOpen || _libraryScrimMotion.IsAnimating);
            // The companion enum and cursor are clamped to the three cards, so an out-of-range
            // value shows the first or last card.
            int selectedCompanion = Mathf.Clamp((int)companion, 0, _libraryCompanionTextures.Length - 1);
            int cursor = Mathf.Clamp(companionCursorIndex, 0, _libraryCompanionCards.Length - 1);
            if (_selectedCompanion != selectedCompanion || _companionCursor != cursor || _companionPanelOpen != companionPanelOpen)
            {
                _selectedCompanion = selectedCompanion;
                _companionCursor = cursor;
                _companionPanelOpen = companionPanelOpen;
                RefreshCompanionPresentation();
            }
            _libraryCompanionMotion.SetVisible(companionPanelOpen);
            _libraryCompanionTrigger.EnableInClassList(SelectedClass, companionPanelOpen);
            _libraryRoot.EnableInClassList("pq-companion-modal-open", companionPanelOpen || _libraryCompanionMotion.IsAnimating);
            string context = ResolveLibraryContext(activePackName, libraryRoot, ResolveLibrarySong(songs, selectedIndex));
            SetAdaptiveText(_libraryContext, context);
            // Shows the shown count against the indexed count, e.g. "120 / 480". A negative
            // indexed count shows as 0.
            SetText(_libraryShownCount, $"{songs.Count:N0} / {Math.Max(0, indexedCount):N0}");
            SetAdaptiveText(_libraryStatus, status ?? string.Empty);
            SetText(_libraryFailed, $"FAIL {Math.Max(0, failed):N0}");
            _libraryProfileCapsule.Update(profile);
            SetText(_librarySettingSpeed, $"SPEED {noteSpeed:0.0}");
            SetText(_librarySettingGauge, GaugeModeText.Format(gaugeType));
            SetText(_librarySettingSkin, gameplaySkin.ToString().ToUpperInvariant());
            // Full, Static and Black each have their own label; any other mode reads BGA FULL.
            SetText(_librarySettingBga, bgaPlaybackMode == BgaPlaybackMode.Full ? "BGA FULL" : bgaPlaybackMode == BgaPlaybackMode.Static ? "BGA STATIC" : bgaPlaybackMode == BgaPlaybackMode.Black ? "BGA BLACK" : "BGA FULL");
            _libraryScanning.style.display = scanning ? DisplayStyle.Flex : DisplayStyle.None;
            // While scanning, both the list and the empty state are hidden. Otherwise exactly one
            // of them shows, depending on whether songs is empty.
            _libraryList.style.display = !scanning && songs.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            _libraryEmpty.style.display = !scanning && songs.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (scanning)
            {
                SetText(_scanTitle, total > 0 ? $"SCANNING CHARTS  {Math.Max(0, progress):N0} / {Math.Max(0, total):N0}" : "READING BMS LIBRARY");
                SetAdaptiveText(_scanDetail, status ?? string.Empty);
                // Progress 30 of 120 gives a ratio of 0.25 and a 25 % bar width. Without a total
                // the bar stays at 0 and the title reads READING BMS LIBRARY.
                float ratio = total > 0 ? Mathf.Clamp01(progress / (float)total) : 0f;
                _scanProgress.style.width = new Length(ratio * 100f, LengthUnit.Percent);
            }
            // The detail pane and the background are updated on every call. UpdateThumbnail
            // returns at once when the texture reference has not changed.
            UpdateLibraryDetail(selectedIndex);
            UpdateThumbnail(thumbnailTexture);
        }

        /// <summary>
        /// Scrolls the list's ScrollView so the selected virtual row sits in the middle of the
        /// viewport. The arguments must match the current selection, so a call made for an older
        /// selection does nothing. When the viewport height is unresolved it falls back to the
        /// list's height; if neither is usable the offset comes back as -1 and nothing scrolls.
        /// </summary>
        private void CenterLibrarySelectionNow(int logicalIndex, int virtualIndex)
        {
            if (_disposed || logicalIndex != _librarySelection || virtualIndex != _libraryVirtualSelection) return;
            var scrollView = _libraryList.Q<ScrollView>();
            if (scrollView == null) return;
            float viewportHeight = scrollView.contentViewport.resolvedStyle.height;
            if (float.IsNaN(viewportHeight) || viewportHeight <= 0f)
            {
                viewportHeight = _libraryList.resolvedStyle.height;
            }
            float offset = CenteredLibraryScrollOffset(virtualIndex, viewportHeight);
            if (offset < 0f) return;
            var current = scrollView.scrollOffset;
            // Moves under half a pixel are skipped, so repeated calls, such as those from geometry
            // changes, do not keep rewriting the scroll offset.
            if (Mathf.Abs(current.y - offset) < 0.5f) return;
            scrollView.scrollOffset = new Vector2(current.x, offset);
        }

        /// <summary>
        /// Later calls return at once, and SetScreen and the two focus-release methods also check
        /// _disposed and do nothing after disposal. The motions and the thumbnail cache are
        /// disposed first. Then the GameObject that hosts the UIDocument and the runtime-created
        /// PanelSettings are destroyed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _librarySortMotion?.Dispose();
            _libraryFilterMotion?.Dispose();
            _libraryScrimMotion?.Dispose();
            _libraryCompanionMotion?.Dispose();
            _rowThumbnailCache?.Dispose();
            if (_screenObject != null) DestroyOwnedObject(_screenObject);
            if (_panelSettings != null) DestroyOwnedObject(_panelSettings);
        }

        /// <summary>
        /// Counts the random slot plus every song, and 0 for an empty library, so a lone random
        /// slot never appears. 4 songs give 5.
        /// </summary>
        internal static int LibraryItemCount(int songCount)
        {
            return songCount <= 0 ? 0 : songCount + 1;
        }

        /// <summary>
        /// Three copies of the logical rows: 4 songs give 15.
        /// </summary>
        internal static int LibraryVirtualItemCount(int songCount)
        {
            return LibraryItemCount(songCount) * LibraryVisualCycleCount;
        }

        /// <summary>
        /// Folds a virtual row back to its logical index by modulo. Indices outside the three
        /// copies, or an empty library, give -1. With 4 songs, 0, 5 and 10 all give 0 (the random
        /// slot), 14 gives 4 (the last song), and 15 gives -1.
        /// </summary>
        internal static int LogicalLibraryIndex(int virtualIndex, int songCount)
        {
            int logicalCount = LibraryItemCount(songCount);
            return logicalCount <= 0 || virtualIndex < 0 || virtualIndex >= logicalCount * LibraryVisualCycleCount
                ? -1
                : virtualIndex % logicalCount;
        }

        /// <summary>
        /// Places a logical index in the middle copy by adding one logical count. Indices past the
        /// end are clamped to the last row: with 4 songs, logical 9 becomes 5 + 4 = 9. A negative
        /// index or an empty library gives -1.
        /// </summary>
        internal static int MiddleCycleVirtualIndex(int logicalIndex, int songCount)
        {
            int logicalCount = LibraryItemCount(songCount);
            return logicalCount <= 0 || logicalIndex < 0
                ? -1
                : logicalCount + Mathf.Clamp(logicalIndex, 0, logicalCount - 1);
        }

        /// <summary>
        /// Steps through the logical rows with wrap-around, passing through the random slot. The
        /// double modulo keeps negative sums positive: with 4 songs, 0 with delta -1 gives ((-1 %
        /// 5) + 5) % 5 = 4, the last song, and 4 with +1 gives 0. An out-of-range start still lands
        /// in range: 12 + 1 gives 3.
        /// </summary>
        internal static int MoveCyclicLibraryIndex(int logicalIndex, int delta, int songCount)
        {
            int logicalCount = LibraryItemCount(songCount);
            return logicalCount <= 0 ? -1 : ((logicalIndex + delta) % logicalCount + logicalCount) % logicalCount;
        }

        /// <summary>
        /// Returns an offset that places the row's top (viewport − row height) / 2 below the
        /// viewport top, which centres the row. For viewport 500 and virtual row 7: inset (500 −
        /// 76) / 2 = 212, row top 7 × 76 = 532, offset 320. Rows near the top clamp to 0. Invalid
        /// input returns -1, which CenterLibrarySelectionNow treats as "do not scroll".
        /// </summary>
        internal static float CenteredLibraryScrollOffset(int virtualIndex, float viewportHeight)
        {
            if (virtualIndex < 0 || float.IsNaN(viewportHeight) || float.IsInfinity(viewportHeight) || viewportHeight <= 0f)
            {
                return -1f;
            }
            float focusInset = Mathf.Max(0f, (viewportHeight - LibraryItemHeight) * 0.5f);
            float itemY = virtualIndex * LibraryItemHeight;
            return Mathf.Max(0f, itemY - focusInset);
        }

        /// <summary>
        /// No selection reads ALL CHARTS, one selection reads that level's text (a blank one also
        /// reads ALL CHARTS), and more read as a count, e.g. 3 selected gives "3 LEVELS". The
        /// foreach only reads the single item, because IReadOnlyCollection has no indexer.
        /// </summary>
        internal static string LevelFilterSummary(IReadOnlyCollection<string> selectedLevels)
        {
            if (selectedLevels == null || selectedLevels.Count == 0)
            {
                return "ALL CHARTS";
            }
            if (selectedLevels.Count == 1)
            {
                foreach (string level in selectedLevels)
                {
                    return string.IsNullOrWhiteSpace(level) ? "ALL CHARTS" : level;
                }
            }
            return $"{selectedLevels.Count} LEVELS";
        }

        /// <summary>
        /// Ceiling division by the five columns, with a floor of one row: 0 gives 1, 5 gives 1, 6
        /// gives 2 and 11 gives 3. Negative counts are treated as 0.
        /// </summary>
        internal static int LevelFilterRowCount(int optionCount)
        {
            return Math.Max(1, (Math.Max(0, optionCount) + LevelFilterColumns - 1) / LevelFilterColumns);
        }

        /// <summary>
        /// Logical index 0 is the random slot, so songs are 1-based here. 0, negative values, values
        /// past Count and a null list all yield null.
        /// </summary>
        internal static SongLibraryEntry ResolveLibrarySong(IReadOnlyList<SongLibraryEntry> songs, int logicalIndex)
        {
            return songs == null || logicalIndex <= 0 || logicalIndex > songs.Count ? null : songs[logicalIndex - 1];
        }

        /// <summary>
        /// The pack list uses fixed-height virtualisation over _packItems and single selection. It
        /// is not focusable, so keyboard focus stays on the screen roots. Only indices of real
        /// packs are sent, because the two action items are not rows of this list.
        /// </summary>
        private void ConfigurePackList()
        {
            _packList.itemsSource = _packItems;
            _packList.fixedItemHeight = PackItemHeight;
            _packList.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
            _packList.selectionType = SelectionType.Single;
            _packList.reorderable = false;
            _packList.focusable = false;
            _packList.makeItem = MakePackRow;
            _packList.bindItem = BindPackRow;
            // selectionChanged does not fire for SetSelectionWithoutNotify, so only user picks
            // reach this handler and go back out as a new SelectedIndex.
            _packList.selectionChanged += _ =>
            {
                int selected = _packList.selectedIndex;
                if (selected >= 0 && selected < _packs.Count)
                {
                    var result = NewPackResult();
                    result.SelectedIndex = selected;
                    _packResultRequested(result);
                }
            };
            // itemsChosen (a double-click or submit on a row) sends the same index with Confirm
            // set.
            _packList.itemsChosen += _ =>
            {
                int selected = _packList.selectedIndex;
                if (selected >= 0 && selected < _packs.Count)
                {
                    var result = NewPackResult();
                    result.SelectedIndex = selected;
                    result.Confirm = true;
                    _packResultRequested(result);
                }
            };
        }

        private void RegisterPackCallbacks()
        {
            // Add Folder and Import ZIP are sent as confirmed selections of the action indices
            // packs.Count and packs.Count + 1. These are the same indices UpdatePackSelect uses to
            // highlight them, counted from the last pushed list.
            _packAddFolderButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.SelectedIndex = _packs.Count;
                result.Confirm = true;
                _packResultRequested(result);
            }));
            // The empty-state add button sends the same result as Add Folder.
            _packEmptyAddButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.SelectedIndex = _packs.Count;
                result.Confirm = true;
                _packResultRequested(result);
            }));
            _packImportZipButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.SelectedIndex = _packs.Count + 1;
                result.Confirm = true;
                _packResultRequested(result);
            }));
            // Open, relink, rename, rescan, key mode, remove and table buttons carry no index.
            // Only their flag is set on top of the -1 defaults.
            _packOpenButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.Confirm = true;
                _packResultRequested(result);
            }));
            _packRelinkButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.Relink = true;
                _packResultRequested(result);
            }));
            _packRenameButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.Rename = true;
                _packResultRequested(result);
            }));
            _packRescanButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.Rescan = true;
                _packResultRequested(result);
            }));
            _packKeyModeButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.OpenKeyMode = true;
                _packResultRequested(result);
            }));
            // Option i sends keyModeChoices[i]. keyMode is declared inside the loop, so each
            // closure keeps its own value.
            int[] keyModeChoices = { 0, 4, 5, 6, 7 };
            for (int option = 0; option < _packKeyModeOptions.Length; option++)
            {
                int keyMode = keyModeChoices[option];
                _packKeyModeOptions[option].AddManipulator(new Clickable(() =>
                {
                    var result = NewPackResult();
                    result.KeyModeChoice = keyMode;
                    _packResultRequested(result);
                }));
            }
            _packKeyModeCancel.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.CancelKeyMode = true;
                _packResultRequested(result);
            }));
            _packRemoveButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.RequestRemove = true;
                _packResultRequested(result);
            }));
            _packTablesButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.ConfigureTable = true;
                _packResultRequested(result);
            }));
            _packUseRecommendedTableButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.UseRecommendedTable = true;
                _packResultRequested(result);
            }));
            _packChooseTableButton.AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.ConfigureTable = true;
                _packResultRequested(result);
            }));
            // The remove modal's confirm and cancel buttons are looked up here because no field
            // keeps them.
            Require<VisualElement>(_packRoot, "pack-remove-confirm").AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.ConfirmRemove = true;
                _packResultRequested(result);
            }));
            Require<VisualElement>(_packRoot, "pack-remove-cancel").AddManipulator(new Clickable(() =>
            {
                var result = NewPackResult();
                result.CancelRemove = true;
                _packResultRequested(result);
            }));
        }

        /// <summary>
        /// Builds one recycled pack row. BindPackRow finds the cells again by name, so names such
        /// as row-title must stay in step between the two methods.
        /// </summary>
        private VisualElement MakePackRow()
        {
            var row = new VisualElement();
            row.AddToClassList("pm-pack-row");
            var selection = new VisualElement();
            selection.AddToClassList("pm-pack-row__selection-surface");
            var tail = new VisualElement();
            tail.AddToClassList("pm-pack-row__selection-tail");
            var focusRail = new VisualElement();
            focusRail.AddToClassList("pm-pack-row__focus-rail");
            var name = new VisualElement();
            name.AddToClassList("pm-pack-row__name-cell");
            var folder = new VisualElement();
            folder.AddToClassList("pm-pack-row__folder");
            var folderTab = new VisualElement();
            folderTab.AddToClassList("pm-pack-row__folder-tab");
            folder.Add(folderTab);
            var title = new Label { name = "row-title" };
            title.AddToClassList("pm-pack-row__title");
            DaylightPrismFontPolicy.ApplyFont(title, _multilingualFont);
            name.Add(folder);
            name.Add(title);
            var type = MakePackCell("row-type", "pm-pack-row__type");
            var charts = MakePackCell("row-charts", "pm-pack-row__charts");
            var keys = MakePackCell("row-keys", "pm-pack-row__keys");
            var state = new Label { name = "row-state" };
            state.AddToClassList("pm-pack-row__state");
            state.AddToClassList("pq-font-display");
            DaylightPrismFontPolicy.ApplyFont(state, _displayFont);
            var added = MakePackCell("row-added", "pm-pack-row__added");
            row.Add(selection);
            row.Add(tail);
            row.Add(focusRail);
            row.Add(name);
            row.Add(type);
            row.Add(charts);
            row.Add(keys);
            row.Add(state);
            row.Add(added);
            return row;
        }

        /// <summary>
        /// The chart count is known only for the selected pack, so other rows show a dash.
        /// UpdatePackSelect rebinds the rows when the selection or that count changes.
        /// </summary>
        private void BindPackRow(VisualElement element, int index)
        {
            var pack = index >= 0 && index < _packs.Count ? _packs[index] : null;
            if (pack == null) return;
            SetText(Require<Label>(element, "row-title"), pack.DisplayName);
            SetText(Require<Label>(element, "row-type"), PackSourceLabel(pack));
            SetText(Require<Label>(element, "row-charts"), index == _packSelection && _packSelectedChartCount >= 0 ? _packSelectedChartCount.ToString("N0") : "—");
            SetText(Require<Label>(element, "row-keys"), pack.KeyModeLabel);
            SetText(Require<Label>(element, "row-state"), pack.IsAvailable ? "READY" : "MISSING");
            SetText(Require<Label>(element, "row-added"), PackAddedLabel(pack.AddedUtcTicks));
            element.EnableInClassList("pq-missing", !pack.IsAvailable);
        }

        private Label MakePackCell(string name, string widthClass)
        {
            var cell = new Label { name = name };
            cell.AddToClassList("pm-pack-row__cell");
            cell.AddToClassList(widthClass);
            cell.AddToClassList("pq-font-display");
            DaylightPrismFontPolicy.ApplyFont(cell, _displayFont);
            return cell;
        }

        /// <summary>
        /// Any kind other than Folder, including a null pack, reads IMPORTED ZIP.
        /// </summary>
        internal static string PackSourceLabel(BmsPackDefinition pack)
        {
            return pack == null || pack.SourceKind != BmsPackSourceKind.Folder ? "IMPORTED ZIP" : "FOLDER";
        }

        /// <summary>
        /// Ticks at or below 0, or past DateTime.MaxValue, give a dash. Otherwise the UTC ticks are
        /// converted to local time and shown as an abbreviated month and a two-digit day. The text
        /// is upper-cased and uses the current culture's month names.
        /// </summary>
        internal static string PackAddedLabel(long addedUtcTicks)
        {
            if (addedUtcTicks <= 0L || addedUtcTicks > DateTime.MaxValue.Ticks)
            {
                return "—";
            }
            var added = new DateTime(addedUtcTicks, DateTimeKind.Utc).ToLocalTime();
            return added.ToString("MMM dd").ToUpperInvariant();
        }

        /// <summary>
        /// Matches the id ignoring case. An id that matches no registered table reads the same as
        /// no table assigned.
        /// </summary>
        private static string ResolveActiveTableTooltip(IReadOnlyList<BmsDifficultyTableDefinition> tables, string activeTableId)
        {
            if (tables == null || tables.Count == 0) return "NO DIFFICULTY TABLES REGISTERED";
            if (!string.IsNullOrWhiteSpace(activeTableId))
            {
                for (int index = 0; index < tables.Count; index++)
                {
                    var table = tables[index];
                    if (table != null && string.Equals(table.Id, activeTableId, StringComparison.OrdinalIgnoreCase))
                    {
                        string name = string.IsNullOrWhiteSpace(table.DisplayName) ? "DIFFICULTY TABLE" : table.DisplayName.Trim();
                        return $"PACK TABLE ASSIGNED / {name} / {tables.Count:N0} REGISTERED";
                    }
                }
            }
            return $"{tables.Count:N0} DIFFICULTY TABLES REGISTERED / NONE ASSIGNED";
        }

        /// <summary>
        /// Negative counts mean the pack has not been counted yet and give OPEN PACK TO VERIFY;
        /// this is checked before data availability. Example: a table named Sample with 120 charts
        /// and 90 matched, data available, gives "Sample // 90/120 MATCHED". An unknown id keeps
        /// the generic name DIFFICULTY TABLE.
        /// </summary>
        internal static string PackDifficultyTableSummary(IReadOnlyList<BmsDifficultyTableDefinition> tables, string activeTableId, int selectedChartCount, int matchedChartCount, bool tableDataAvailable)
        {
            if (string.IsNullOrWhiteSpace(activeTableId)) return "NONE ASSIGNED";
            string name = "DIFFICULTY TABLE";
            var registered = tables ?? Array.Empty<BmsDifficultyTableDefinition>();
            for (int index = 0; index < registered.Count; index++)
            {
                var table = registered[index];
                if (table != null && string.Equals(table.Id, activeTableId, StringComparison.OrdinalIgnoreCase))
                {
                    name = string.IsNullOrWhiteSpace(table.DisplayName) ? name : table.DisplayName.Trim();
                    break;
                }
            }
            if (selectedChartCount < 0 || matchedChartCount < 0)
            {
                return $"{name} // OPEN PACK TO VERIFY";
            }
            if (!tableDataAvailable)
            {
                return $"{name} // DATA UNAVAILABLE";
            }
            return $"{name} // {matchedChartCount:N0}/{selectedChartCount:N0} MATCHED";
        }

        /// <summary>
        /// Fills the inspector for either a pack or one of the two action items. When pack is null,
        /// selectedIndex == packCount means Add Folder and any other index means Import ZIP.
        /// </summary>
        private void UpdatePackDetail(BmsPackDefinition pack, int selectedIndex, int packCount, int selectedChartCount, int selectedCourseCount, string tableSummary, string keyModeSummary)
        {
            SetText(_packDetailTable, tableSummary);
            if (pack != null)
            {
                SetText(_packDetailMark, BuildPackMark(pack));
                SetText(_packDetailName, pack.DisplayName);
                SetText(_packDetailPath, pack.ContentRoot);
                SetText(_packDetailAvailability, pack.IsAvailable ? "READY" : "MISSING");
                SetText(_packDetailCharts, selectedChartCount >= 0 ? selectedChartCount.ToString("N0") : "—");
                SetText(_packDetailCourses, selectedCourseCount >= 0 ? selectedCourseCount.ToString("N0") : "—");
                SetText(_packDetailKeyMode, keyModeSummary);
                SetText(_packDetailSource, pack.SourceKind == BmsPackSourceKind.Folder ? "EXTERNAL FOLDER" : "IMPORTED ZIP");
                _packDetailAvailability.EnableInClassList("pq-missing", !pack.IsAvailable);
                return;
            }
            bool folderAction = selectedIndex == packCount;
            SetText(_packDetailMark, folderAction ? "+" : "ZIP");
            SetText(_packDetailName, folderAction ? "ADD PACK FOLDER" : "IMPORT PACK ZIP");
            SetText(_packDetailPath, folderAction ? "REFERENCE AN EXISTING BMS DIRECTORY WITHOUT COPYING IT" : "EXTRACT A ZIP INTO PROJECT QUINT'S LOCAL LIBRARY");
            SetText(_packDetailAvailability, "READY");
            SetText(_packDetailCharts, "—");
            SetText(_packDetailCourses, "—");
            SetText(_packDetailKeyMode, "4–7K");
            SetText(_packDetailSource, folderAction ? "FOLDER PICKER" : "ZIP PICKER");
            _packDetailAvailability.RemoveFromClassList("pq-missing");
        }

        /// <summary>
        /// A forced key count of 4–7 wins and shows the pack's own label. Otherwise, if the active
        /// table matches a preset whose default key count is 4–7, the text reads "AUTO → " plus
        /// that preset's label. In every other case the pack's label is shown, and a null pack
        /// gives 4–7K.
        /// </summary>
        internal static string PackKeyModeSummary(BmsPackDefinition pack, IReadOnlyList<BmsDifficultyTableDefinition> tables, string tableId)
        {
            if (pack == null) return "4–7K";
            if (pack.ForcedKeyCount >= 4 && pack.ForcedKeyCount <= 7)
            {
                return pack.KeyModeLabel;
            }
            BmsDifficultyTableDefinition table = null;
            IReadOnlyList<BmsDifficultyTableDefinition> registered = tables ?? Array.Empty<BmsDifficultyTableDefinition>();
            for (int index = 0; index < registered.Count; index++)
            {
                BmsDifficultyTableDefinition candidate = registered[index];
                if (string.Equals(candidate?.Id, tableId, StringComparison.OrdinalIgnoreCase))
                {
                    table = candidate;
                    break;
                }
            }
            // FindPreset receives the matched table's id and header URL, or two nulls when no
            // registered table matched tableId.
            BmsDifficultyTablePreset? preset = BmsDifficultyTableIndex.FindPreset(table?.Id, table?.HeaderUrl);
            if (!preset.HasValue || preset.Value.DefaultKeyCount < 4 || preset.Value.DefaultKeyCount > 7)
            {
                return pack.KeyModeLabel;
            }
            return "AUTO → " + ChartKeyMode.FormatLabel(preset.Value.DefaultKeyCount, preset.Value.DefaultHasScratch);
        }

        /// <summary>
        /// Uses the same table and preset lookup as PackKeyModeSummary, worded for the auto option
        /// in the key mode modal. It names the preset and its default when there is one, and
        /// otherwise reads DETECT EACH CHART.
        /// </summary>
        internal static string PackAutoKeyModeDetail(IReadOnlyList<BmsDifficultyTableDefinition> tables, string tableId)
        {
            BmsDifficultyTableDefinition table = null;
            IReadOnlyList<BmsDifficultyTableDefinition> registered = tables ?? Array.Empty<BmsDifficultyTableDefinition>();
            for (int index = 0; index < registered.Count; index++)
            {
                BmsDifficultyTableDefinition candidate = registered[index];
                if (string.Equals(candidate?.Id, tableId, StringComparison.OrdinalIgnoreCase))
                {
                    table = candidate;
                    break;
                }
            }
            BmsDifficultyTablePreset? preset = BmsDifficultyTableIndex.FindPreset(table?.Id, table?.HeaderUrl);
            if (!preset.HasValue || preset.Value.DefaultKeyCount < 4 || preset.Value.DefaultKeyCount > 7)
            {
                return "DETECT EACH CHART";
            }
            return "USE " + preset.Value.DisplayName.ToUpperInvariant() + " DEFAULT  //  " + ChartKeyMode.FormatLabel(preset.Value.DefaultKeyCount, preset.Value.DefaultHasScratch);
        }

        /// <summary>
        /// Takes the key count from ForcedKeyCount when it is 4–7, otherwise from markers in the
        /// upper-cased display name, then maps 4, 5 and 6 to preset ids. The name checks run in the
        /// order 5, 4, 6, so a name containing both "4K" and "5K" resolves to 5. A forced 7, or a
        /// name with no marker, returns null.
        /// </summary>
        internal static BmsDifficultyTablePreset? RecommendedDifficultyTableForPack(BmsPackDefinition pack)
        {
            if (pack == null)
            {
                return null;
            }
            int keyMode = pack.ForcedKeyCount;
            if (keyMode < 4 || keyMode > 7)
            {
                string upperName = (pack.DisplayName ?? string.Empty).ToUpperInvariant();
                if (upperName.Contains("AERY") || upperName.Contains("5KEY") || upperName.Contains("5K")) keyMode = 5;
                else if (upperName.Contains("4UE") || upperName.Contains("4KEY") || upperName.Contains("4K")) keyMode = 4;
                else if (upperName.Contains("6UE") || upperName.Contains("6KEY") || upperName.Contains("6K")) keyMode = 6;
            }
            string presetId = keyMode == 4 ? "4ue" : keyMode == 5 ? "aery" : keyMode == 6 ? "6ue" : string.Empty;
            return string.IsNullOrWhiteSpace(presetId) ? (BmsDifficultyTablePreset?)null : BmsDifficultyTableIndex.FindPreset(presetId, null);
        }

        /// <summary>
        /// Pointer down on the list first releases URL focus, so arrow keys go back to the table
        /// root. A selection change reports its index; choosing a row sends Save without an index.
        /// </summary>
        private void ConfigureTableList()
        {
            _tableList.itemsSource = _tableItems;
            _tableList.fixedItemHeight = TableItemHeight;
            _tableList.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
            _tableList.selectionType = SelectionType.Single;
            _tableList.reorderable = false;
            _tableList.focusable = false;
            _tableList.RegisterCallback<PointerDownEvent>(_ => ReleaseTableUrlFocus(), TrickleDown.NoTrickleDown);
            _tableList.makeItem = MakeTableRow;
            _tableList.bindItem = BindTableRow;
            _tableList.selectionChanged += _ =>
            {
                int selected = _tableList.selectedIndex;
                if (selected >= 0)
                {
                    var result = NewTableResult();
                    result.SelectedIndex = selected;
                    EmitTable(result);
                }
            };
            _tableList.itemsChosen += _ =>
            {
                if (_tableList.selectedIndex >= 0)
                {
                    var result = NewTableResult();
                    result.Save = true;
                    EmitTable(result);
                }
            };
        }

        /// <summary>
        /// URL field focus is opt-in. Pointer down, caught in the trickle-down phase before the
        /// field handles it, makes the field focusable and focuses it on the next scheduler tick.
        /// Focus in and focus out are each reported, and focus out makes the field non-focusable
        /// again. User edits update _tableUrl and emit a plain result that carries the new URL.
        /// </summary>
        private void RegisterTableCallbacks()
        {
            _tableUrlField.RegisterCallback<PointerDownEvent>(_ =>
            {
                _tableUrlField.focusable = true;
                _tableUrlField.schedule.Execute(() => _tableUrlField.Focus());
            }, TrickleDown.TrickleDown);
            _tableUrlField.RegisterValueChangedCallback(evt =>
            {
                if (_updatingTableUrl) return;
                _tableUrl = evt.newValue ?? string.Empty;
                EmitTable(NewTableResult());
            });
            _tableUrlField.RegisterCallback<FocusInEvent>(_ =>
            {
                _tableUrlFocused = true;
                EmitTable(NewTableResult());
            }, TrickleDown.NoTrickleDown);
            _tableUrlField.RegisterCallback<FocusOutEvent>(_ =>
            {
                _tableUrlFocused = false;
                _tableUrlField.focusable = false;
                EmitTable(NewTableResult());
            }, TrickleDown.NoTrickleDown);
            // While the URL field is not focused, Up and Down are stopped at the table root during
            // trickle-down, so the list and its scroll view never receive them. With the field
            // focused, the keys pass through for editing.
            _tableRoot.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (_tableUrlFocused || evt.keyCode != KeyCode.UpArrow && evt.keyCode != KeyCode.DownArrow) return;
                evt.StopImmediatePropagation();
            }, TrickleDown.TrickleDown);
            Require<VisualElement>(_tableRoot, "table-activate").AddManipulator(new Clickable(() =>
            {
                var result = NewTableResult();
                result.Save = true;
                EmitTable(result);
            }));
            Require<VisualElement>(_tableRoot, "table-clear").AddManipulator(new Clickable(() =>
            {
                var result = NewTableResult();
                result.Clear = true;
                EmitTable(result);
            }));
            Require<VisualElement>(_tableRoot, "table-back").AddManipulator(new Clickable(() =>
            {
                var result = NewTableResult();
                result.Back = true;
                EmitTable(result);
            }));
        }

        /// <summary>
        /// Each preset button gets its display name, or "PRESET n" when the name is blank, plus a
        /// 1-based key hint. A click sends that preset's index, which capturedIndex copies from the
        /// loop variable for the closure.
        /// </summary>
        private void ConfigureTablePresets()
        {
            for (int index = 0; index < _tablePresetButtons.Length; index++)
            {
                int capturedIndex = index;
                var button = Require<VisualElement>(_tableRoot, $"table-preset-{index}");
                _tablePresetButtons[index] = button;
                var preset = index < BmsDifficultyTableIndex.Presets.Length ? BmsDifficultyTableIndex.Presets[index] : default;
                SetText(Require<Label>(button, "preset-name"), string.IsNullOrWhiteSpace(preset.DisplayName) ? $"PRESET {index + 1}" : preset.DisplayName);
                SetText(Require<Label>(button, "preset-key"), (index + 1).ToString());
                button.AddManipulator(new Clickable(() =>
                {
                    var result = NewTableResult();
                    result.PresetIndex = capturedIndex;
                    EmitTable(result);
                }));
            }
        }

        private VisualElement MakeTableRow()
        {
            var row = new VisualElement();
            row.AddToClassList("pm-table-row");
            var selection = new VisualElement();
            selection.AddToClassList("pm-table-row__selection-surface");
            var mark = new Label { name = "row-mark" };
            mark.AddToClassList("pm-table-row__mark");
            mark.AddToClassList("pq-font-display");
            DaylightPrismFontPolicy.ApplyFont(mark, _displayFont);
            var copy = new VisualElement();
            copy.AddToClassList("pm-table-row__copy");
            var title = new Label { name = "row-title" };
            title.AddToClassList("pm-table-row__title");
            DaylightPrismFontPolicy.ApplyFont(title, _multilingualFont);
            var url = new Label { name = "row-url" };
            url.AddToClassList("pm-table-row__url");
            DaylightPrismFontPolicy.ApplyFont(url, _multilingualFont);
            copy.Add(title);
            copy.Add(url);
            var state = new Label { name = "row-state" };
            state.AddToClassList("pm-table-row__state");
            DaylightPrismFontPolicy.ApplyFont(state, _displayFont);
            row.Add(selection);
            row.Add(mark);
            row.Add(copy);
            row.Add(state);
            return row;
        }

        /// <summary>
        /// Reads through ItemAt, so an index past the current list yields null and leaves the row
        /// as it is. The state text compares ids ignoring case, the same rule
        /// UpdateDifficultyTableSetup uses to decide on a rebind.
        /// </summary>
        private void BindTableRow(VisualElement element, int index)
        {
            var table = _tableItems.ItemAt(index);
            if (table == null) return;
            bool assigned = string.Equals(table.Id, _activeTableId, StringComparison.OrdinalIgnoreCase);
            SetText(Require<Label>(element, "row-mark"), BuildInitials(table.DisplayName, 2));
            SetText(Require<Label>(element, "row-title"), table.DisplayName);
            SetText(Require<Label>(element, "row-url"), table.HeaderUrl);
            SetText(Require<Label>(element, "row-state"), assigned ? "ASSIGNED" : "READY");
            element.EnableInClassList(ActiveClass, assigned);
        }

        /// <summary>
        /// Every table result carries the current URL text and focus flag, whatever else it sets,
        /// so the caller always gets the field's latest state.
        /// </summary>
        private void EmitTable(DifficultyTableUiResult result)
        {
            result.Url = _tableUrl ?? string.Empty;
            result.UrlFocused = _tableUrlFocused;
            _tableResultRequested(result);
        }

        /// <summary>
        /// The index and the key mode choice start at -1, so an unset field cannot be mistaken for
        /// index 0 or choice 0, both of which are real values.
        /// </summary>
        internal static PackSelectUiResult NewPackResult()
        {
            return new PackSelectUiResult { SelectedIndex = -1, KeyModeChoice = -1 };
        }

        internal static DifficultyTableUiResult NewTableResult()
        {
            return new DifficultyTableUiResult { SelectedIndex = -1, PresetIndex = -1 };
        }

        /// <summary>
        /// The library list runs over the virtual adapter, and unbindItem resets recycled rows.
        /// Pointer down releases search focus, wheel input becomes selection steps, and geometry
        /// changes re-centre the list. The vertical scroller ignores picking, so pointer input does
        /// not reach it.
        /// </summary>
        private void ConfigureLibraryList()
        {
            _libraryList.itemsSource = _libraryItems;
            _libraryList.fixedItemHeight = LibraryItemHeight;
            _libraryList.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
            _libraryList.selectionType = SelectionType.Single;
            _libraryList.reorderable = false;
            _libraryList.focusable = false;
            _libraryList.makeItem = MakeLibraryRow;
            _libraryList.bindItem = BindLibraryRow;
            _libraryList.unbindItem = UnbindLibraryRow;
            _libraryList.RegisterCallback<PointerDownEvent>(_ => ReleaseSearchFocusFromLibraryPointer(), TrickleDown.TrickleDown);
            _libraryList.RegisterCallback<WheelEvent>(HandleLibraryWheel, TrickleDown.TrickleDown);
            _libraryList.RegisterCallback<GeometryChangedEvent>(HandleLibraryGeometryChanged);
            var libraryScrollView = _libraryList.Q<ScrollView>();
            if (libraryScrollView?.verticalScroller != null) libraryScrollView.verticalScroller.pickingMode = PickingMode.Ignore;
            // The ListView reports virtual rows. They are folded back to logical indices before
            // sending, so the caller only ever sees 0 for random and 1-based indices for songs.
            _libraryList.selectionChanged += _ =>
            {
                if (_libraryList.selectedIndex >= 0)
                {
                    int logicalIndex = LogicalLibraryIndex(_libraryList.selectedIndex, _songs.Count);
                    if (logicalIndex < 0) return;
                    var result = NewLibraryResult();
                    result.SelectedIndex = logicalIndex;
                    _libraryResultRequested(result);
                }
            };
            _libraryList.itemsChosen += _ =>
            {
                if (_libraryList.selectedIndex < 0) return;
                int logicalIndex = LogicalLibraryIndex(_libraryList.selectedIndex, _songs.Count);
                if (logicalIndex < 0) return;
                var result = NewLibraryResult();
                result.SelectedIndex = logicalIndex;
                result.Play = true;
                _libraryResultRequested(result);
            };
        }

        /// <summary>
        /// Each wheel event moves the selection exactly one logical row, however large its delta.
        /// Positive y moves forward, and the selection wraps past either end through the random
        /// slot. Stopping propagation keeps the ScrollView from scrolling by itself; the list moves
        /// when UpdateLibrary centres the new selection. With no songs, no selection or a delta
        /// under 0.01, the event is left alone.
        /// </summary>
        private void HandleLibraryWheel(WheelEvent evt)
        {
            if (_songs.Count == 0 || _librarySelection < 0 || Mathf.Abs(evt.delta.y) < 0.01f) return;
            int delta = evt.delta.y > 0f ? 1 : -1;
            var result = NewLibraryResult();
            result.SelectedIndex = MoveCyclicLibraryIndex(_librarySelection, delta, _songs.Count);
            _libraryResultRequested(result);
            evt.StopImmediatePropagation();
        }

        /// <summary>
        /// Re-centres after layout changes, such as the first layout after the library screen is
        /// shown.
        /// </summary>
        private void HandleLibraryGeometryChanged(GeometryChangedEvent evt)
        {
            if (_librarySelection < 0 || _libraryVirtualSelection < 0) return;
            CenterLibrarySelectionNow(_librarySelection, _libraryVirtualSelection);
        }

        /// <summary>
        /// Builds rows of five cells, padding the last row with empty, non-pickable cells. 7
        /// options give 2 rows: 5 real cells, then 2 real and 3 empty. Only real cells go into
        /// _filterCells, in option order.
        /// </summary>
        private void RebuildFilterGrid()
        {
            _filterGrid.Clear();
            _filterCells.Clear();
            int rows = LevelFilterRowCount(_filterItems.Count);
            for (int row = 0; row < rows; row++)
            {
                var rowElement = new VisualElement();
                rowElement.AddToClassList("pm-filter-grid__row");
                for (int column = 0; column < LevelFilterColumns; column++)
                {
                    int optionIndex = row * LevelFilterColumns + column;
                    if (optionIndex < _filterItems.Count)
                    {
                        var cell = MakeFilterCell(optionIndex);
                        rowElement.Add(cell);
                        _filterCells.Add(cell);
                    }
                    else
                    {
                        var empty = new VisualElement { pickingMode = PickingMode.Ignore };
                        empty.AddToClassList("pm-filter-cell");
                        empty.AddToClassList("pm-filter-cell--empty");
                        rowElement.Add(empty);
                    }
                }
                _filterGrid.Add(rowElement);
            }
        }

        /// <summary>
        /// SelectedClass marks the card under the keyboard cursor and ActiveClass marks the
        /// companion in use, so the two can sit on different cards.
        /// </summary>
        private void RefreshCompanionPresentation()
        {
            if (_selectedCompanion >= 0 && _selectedCompanion < _libraryCompanionTextures.Length)
            {
                _libraryCompanionArt.style.backgroundImage = new StyleBackground(_libraryCompanionTextures[_selectedCompanion]);
            }
            for (int companion = 0; companion < _libraryCompanionCards.Length; companion++)
            {
                _libraryCompanionCards[companion].EnableInClassList(SelectedClass, companion == _companionCursor);
                _libraryCompanionCards[companion].EnableInClassList(ActiveClass, companion == _selectedCompanion);
            }
        }

        /// <summary>
        /// Search edits update the font on every change, including code-driven ones, but emit a
        /// result only for user edits. Focus in and focus out are reported too; NewLibraryResult
        /// copies both the query and the focus flag into each result.
        /// </summary>
        private void RegisterLibraryCallbacks()
        {
            _searchField.RegisterValueChangedCallback(evt =>
            {
                DaylightPrismFontPolicy.ApplyTextFont(_searchField, evt.newValue ?? string.Empty, _multilingualFont, _displayFont);
                if (_updatingSearch) return;
                _searchQuery = evt.newValue ?? string.Empty;
                _libraryResultRequested(NewLibraryResult());
            });
            _searchField.RegisterCallback<FocusInEvent>(_ =>
            {
                _searchFocused = true;
                _libraryResultRequested(NewLibraryResult());
            }, TrickleDown.NoTrickleDown);
            _searchField.RegisterCallback<FocusOutEvent>(_ =>
            {
                _searchFocused = false;
                _searchField.focusable = false;
                _libraryResultRequested(NewLibraryResult());
            }, TrickleDown.NoTrickleDown);
            _searchField.RegisterCallback<PointerDownEvent>(_ =>
            {
                _searchField.focusable = true;
                _searchField.schedule.Execute(() => _searchField.Focus());
            }, TrickleDown.TrickleDown);
            _levelFilterButton.AddManipulator(new Clickable(() =>
            {
                var result = NewLibraryResult();
                result.ToggleLevelFilterPanel = true;
                _libraryResultRequested(result);
            }));
            _sortButton.AddManipulator(new Clickable(() =>
            {
                var result = NewLibraryResult();
                result.ToggleSortPanel = true;
                _libraryResultRequested(result);
            }));
            // Cell i sends (SongSortMode)i, matching the cell name sort-option-i.
            for (int i = 0; i < _sortCells.Length; i++)
            {
                int capturedIndex = i;
                _sortCells[i].AddManipulator(new Clickable(() =>
                {
                    var result = NewLibraryResult();
                    result.SortModeSelection = (SongSortMode)capturedIndex;
                    _libraryResultRequested(result);
                }));
            }
            _favoritesButton.AddManipulator(new Clickable(() =>
            {
                var result = NewLibraryResult();
                result.ToggleFavoritesFilter = true;
                _libraryResultRequested(result);
            }));
            _libraryPlayButton.AddManipulator(new Clickable(() =>
            {
                var result = NewLibraryResult();
                result.Play = true;
                _libraryResultRequested(result);
            }));
            _libraryCompanionTrigger.AddManipulator(new Clickable(() =>
            {
                var result = NewLibraryResult();
                result.ToggleCompanionPanel = true;
                _libraryResultRequested(result);
            }));
            for (int companion = 0; companion < _libraryCompanionCards.Length; companion++)
            {
                int capturedIndex = companion;
                _libraryCompanionCards[companion].AddManipulator(new Clickable(() =>
                {
                    var result = NewLibraryResult();
                    result.CompanionSelection = capturedIndex;
                    _libraryResultRequested(result);
                }));
            }
            // Buttons that set a single flag go through RegisterLibraryAction and
            // LibraryResultBox.
            RegisterLibraryAction("library-course", result => result.OpenCourses = true);
            RegisterLibraryAction("library-ranking", result => result.OpenRanking = true);
            RegisterLibraryAction("library-options", result => result.OpenOptions = true);
            RegisterLibraryAction("library-profile", result => result.OpenProfile = true);
            RegisterLibraryAction("library-quick-menu", result => result.OpenQuickOptions = true);
            RegisterLibraryAction("library-back", result => result.Back = true);
            // The search button only focuses the field; the FocusInEvent that follows reports the
            // focus.
            Require<VisualElement>(_libraryRoot, "library-search-button").AddManipulator(new Clickable(FocusSearchField));
        }

        /// <summary>
        /// Looks up the named element, throwing if it is missing. Each click builds a fresh result,
        /// lets configure set its flag, and emits the boxed value.
        /// </summary>
        private void RegisterLibraryAction(string elementName, Action<LibraryResultBox> configure)
        {
            Require<VisualElement>(_libraryRoot, elementName).AddManipulator(new Clickable(() =>
            {
                var result = new LibraryResultBox(NewLibraryResult());
                configure(result);
                _libraryResultRequested(result.Value);
            }));
        }

        /// <summary>
        /// Each row sits inside a slot, and the slot carries the LibraryRowBinding in userData. The
        /// favourite toggle reads the binding when clicked instead of capturing an index, because
        /// the ListView rebinds the slot to other songs as the list scrolls.
        /// </summary>
        private VisualElement MakeLibraryRow()
        {
            var slot = new VisualElement();
            slot.AddToClassList("pm-library-row-slot");
            slot.AddToClassList("pq-floating-list-slot");
            var row = new VisualElement();
            row.AddToClassList("pm-library-row");
            row.AddToClassList("pq-floating-list-surface");
            var leftAccent = new VisualElement();
            leftAccent.AddToClassList("pm-library-row__selection-left");
            var rightTail = new VisualElement();
            rightTail.AddToClassList("pm-library-row__selection-right");
            var accent = new VisualElement();
            accent.AddToClassList("pm-library-row__accent");
            var clearMark = new Label { name = "row-clear-mark" };
            clearMark.AddToClassList("pm-library-row__lamp-bar");
            clearMark.AddToClassList("pq-font-display");
            DaylightPrismFontPolicy.ApplyFont(clearMark, _displayFont);
            accent.Add(clearMark);
            var level = new Label { name = "row-level" };
            level.AddToClassList("pm-library-row__level");
            level.AddToClassList("pq-font-display");
            DaylightPrismFontPolicy.ApplyFont(level, _displayFont);
            var thumbnail = new VisualElement { name = "row-thumbnail" };
            thumbnail.AddToClassList("pm-library-row__thumbnail");
            var thumbnailMark = new Label { name = "row-thumbnail-mark", text = "PQ" };
            thumbnailMark.AddToClassList("pm-library-row__thumbnail-mark");
            thumbnailMark.AddToClassList("pq-font-display");
            DaylightPrismFontPolicy.ApplyFont(thumbnailMark, _displayFont);
            thumbnail.Add(thumbnailMark);
            var favorite = new Label { name = "row-favorite", text = "♡" };
            favorite.AddToClassList("pm-library-row__favorite");
            DaylightPrismFontPolicy.ApplyFont(favorite, _multilingualFont);
            var copy = new VisualElement();
            copy.AddToClassList("pm-library-row__copy");
            var title = new Label { name = "row-title" };
            title.AddToClassList("pm-library-row__title");
            DaylightPrismFontPolicy.ApplyFont(title, _multilingualFont);
            var artist = new Label { name = "row-artist" };
            artist.AddToClassList("pm-library-row__artist");
            DaylightPrismFontPolicy.ApplyFont(artist, _multilingualFont);
            copy.Add(title);
            copy.Add(artist);
            var score = new Label { name = "row-score" };
            score.AddToClassList("pm-library-row__score");
            DaylightPrismFontPolicy.ApplyFont(score, _displayFont);
            row.Add(leftAccent);
            row.Add(rightTail);
            row.Add(accent);
            row.Add(level);
            row.Add(thumbnail);
            row.Add(copy);
            row.Add(score);
            row.Add(favorite);
            slot.Add(row);
            var binding = new LibraryRowBinding(thumbnail, thumbnailMark);
            slot.userData = binding;
            favorite.AddManipulator(new Clickable(() =>
            {
                var rowBinding = slot.userData as LibraryRowBinding;
                // The random slot (0) and unbound rows (-1) have no song to favourite.
                if (rowBinding == null || rowBinding.Index <= 0)
                {
                    return;
                }
                var result = NewLibraryResult();
                result.SelectedIndex = rowBinding.Index;
                result.ToggleFavorite = true;
                _libraryResultRequested(result);
            }));
            return slot;
        }

        /// <summary>
        /// Binding resets the row first, then fills it as either the random slot or a song. Lamp
        /// classes are cleared before a new one is added, because a row is reused across songs.
        /// </summary>
        private void BindLibraryRow(VisualElement element, int index)
        {
            var binding = element.userData as LibraryRowBinding;
            var row = element.Q<VisualElement>(className: "pm-library-row");
            if (binding == null || row == null) return;
            int logicalIndex = LogicalLibraryIndex(index, _songs.Count);
            if (logicalIndex < 0) return;
            binding.Reset(logicalIndex);
            row.EnableInClassList(SelectedClass, index == _libraryVirtualSelection);
            var level = Require<Label>(element, "row-level");
            var favorite = Require<Label>(element, "row-favorite");
            var title = Require<Label>(element, "row-title");
            var artist = Require<Label>(element, "row-artist");
            var clearMark = Require<Label>(element, "row-clear-mark");
            var score = Require<Label>(element, "row-score");
            var thumbnailMark = Require<Label>(element, "row-thumbnail-mark");
            ResetLibraryRowLampClasses(row);
            SetText(clearMark, string.Empty);
            // The random slot gets a question-mark thumbnail and level, no favourite toggle, and
            // the size of the visible pool as its score.
            if (logicalIndex == 0)
            {
                binding.SetPlaceholder("?");
                DaylightPrismFontPolicy.ApplyFont(thumbnailMark, _displayFont);
                SetText(level, "?");
                SetText(favorite, string.Empty);
                favorite.style.display = DisplayStyle.None;
                SetText(title, "RANDOM SELECT");
                SetText(artist, "CHOOSE FROM THE VISIBLE CHART POOL");
                DaylightPrismFontPolicy.ApplyTextFont(title, title.text, _multilingualFont, _displayFont);
                DaylightPrismFontPolicy.ApplyTextFont(artist, artist.text, _multilingualFont, _displayFont);
                SetText(score, $"{_songs.Count:N0} CHARTS");
                row.AddToClassList("pm-library-row--random");
                return;
            }
            row.RemoveFromClassList("pm-library-row--random");
            favorite.style.display = DisplayStyle.Flex;
            var song = ResolveLibrarySong(_songs, logicalIndex);
            if (song == null) return;
            string placeholder = BuildInitials(song.DisplayTitle, 1);
            binding.SetPlaceholder(placeholder);
            DaylightPrismFontPolicy.ApplyTextFont(thumbnailMark, placeholder, _multilingualFont, _displayFont);
            // The path comes from the cache, and Expect is set before Request. A callback that
            // runs during Request therefore already finds the expected path on this row.
            string thumbnailPath = _rowThumbnailCache.Resolve(song);
            binding.Expect(thumbnailPath);
            if (!string.IsNullOrEmpty(thumbnailPath))
            {
                _rowThumbnailCache.Request(thumbnailPath, binding.ApplyThumbnail);
            }
            // "LEVEL 12" shows as "12", and a blank label shows "--".
            SetText(level, string.IsNullOrWhiteSpace(song.CompactDifficultyLabel) ? "--" : song.CompactDifficultyLabel.Replace("LEVEL ", string.Empty));
            SetText(favorite, song.IsFavorite ? "♥" : "♡");
            SetText(title, song.DisplayTitle);
            SetText(artist, song.DisplayArtist);
            DaylightPrismFontPolicy.ApplyTextFont(title, song.DisplayTitle, _multilingualFont, _displayFont);
            DaylightPrismFontPolicy.ApplyTextFont(artist, song.DisplayArtist, _multilingualFont, _displayFont);
            row.AddToClassList(ClearLampClass(song.ClearLamp));
            SetText(clearMark, ClearLampMark(song.ClearLamp));
            SetText(score, song.BestRecord != null && song.BestRecord.HasRecord ? song.BestRecord.BestScore.ToString("N0") : "—");
            row.EnableInClassList("pq-favorite", song.IsFavorite);
        }

        /// <summary>
        /// Sets the binding index to -1, so pending thumbnail loads and favourite clicks are
        /// ignored. It also strips the state classes so the recycled row starts clean.
        /// </summary>
        private static void UnbindLibraryRow(VisualElement element, int index)
        {
            if (element.userData is LibraryRowBinding binding)
            {
                binding.Reset(-1);
            }
            var row = element.Q<VisualElement>(className: "pm-library-row");
            if (row == null)
            {
                return;
            }
            row.RemoveFromClassList("pm-library-row--random");
            row.RemoveFromClassList("pq-favorite");
            ResetLibraryRowLampClasses(row);
            row.RemoveFromClassList(SelectedClass);
        }

        /// <summary>
        /// Removes every class ClearLampClass can return. A new lamp class needs adding here too,
        /// or a recycled row keeps an old lamp style.
        /// </summary>
        private static void ResetLibraryRowLampClasses(VisualElement row)
        {
            row.RemoveFromClassList("pq-lamp-none");
            row.RemoveFromClassList("pq-lamp-normal");
            row.RemoveFromClassList("pq-lamp-hard");
            row.RemoveFromClassList("pq-lamp-ex-hard");
            row.RemoveFromClassList("pq-lamp-auto-scratch");
            row.RemoveFromClassList("pq-lamp-failed");
            row.RemoveFromClassList("pq-lamp-normal-failed");
        }

        /// <summary>
        /// The cell stores its option index in userData and reads the option text at click time, so
        /// the text comes from the current _filterItems. The ALL CHARTS option clears every filter;
        /// any other option sends its own text to be toggled.
        /// </summary>
        private VisualElement MakeFilterCell(int optionIndex)
        {
            var cell = new VisualElement { userData = optionIndex, focusable = false, tabIndex = -1 };
            cell.AddToClassList("pm-filter-cell");
            var mark = new VisualElement();
            mark.AddToClassList("pm-filter-cell__mark");
            var fill = new VisualElement();
            fill.AddToClassList("pm-filter-cell__mark-fill");
            mark.Add(fill);
            var text = new Label { name = "filter-label" };
            text.AddToClassList("pm-filter-cell__label");
            DaylightPrismFontPolicy.ApplyFont(text, _multilingualFont);
            cell.Add(mark);
            cell.Add(text);
            cell.AddManipulator(new Clickable(() =>
            {
                if (!(cell.userData is int index)) return;
                string level = _filterItems.ItemAt(index);
                if (string.IsNullOrWhiteSpace(level)) return;
                var result = NewLibraryResult();
                if (string.Equals(level, "ALL CHARTS", StringComparison.OrdinalIgnoreCase))
                {
                    result.ClearLevelFilters = true;
                }
                else
                {
                    result.ToggleLevelFilter = level;
                }
                _libraryResultRequested(result);
            }));
            return cell;
        }

        /// <summary>
        /// ALL CHARTS counts as selected when nothing is selected. Every other option counts when
        /// the selected set contains it, ignoring case. Labels shorten the level prefix, e.g.
        /// "LEVEL 12" shows as "LV. 12".
        /// </summary>
        private void RefreshFilterGrid()
        {
            for (int cellIndex = 0; cellIndex < _filterCells.Count; cellIndex++)
            {
                var cell = _filterCells[cellIndex];
                if (!(cell.userData is int index)) continue;
                string level = _filterItems.ItemAt(index) ?? string.Empty;
                bool selected = string.Equals(level, "ALL CHARTS", StringComparison.OrdinalIgnoreCase)
                    ? _selectedLevelFilters == null || _selectedLevelFilters.Count == 0
                    : ContainsLevel(_selectedLevelFilters, level);
                var text = Require<Label>(cell, "filter-label");
                SetText(text, level.Replace("LEVEL ", "LV. "));
                DaylightPrismFontPolicy.ApplyTextFont(text, text.text, _multilingualFont, _displayFont);
                cell.EnableInClassList(SelectedClass, selected);
                cell.EnableInClassList("pq-keyboard-focus", index == _filterCursor);
            }
        }

        private void RefreshSortPanel()
        {
            for (int index = 0; index < _sortCells.Length; index++)
            {
                var cell = _sortCells[index];
                cell.EnableInClassList(SelectedClass, index == (int)_sortMode);
                cell.EnableInClassList("pq-keyboard-focus", index == _sortCursor);
            }
        }

        /// <summary>
        /// Every library result starts with no index (-1) and carries the current query and search
        /// focus. A result with no flags set therefore works as a plain state report.
        /// </summary>
        private LibraryUiResult NewLibraryResult()
        {
            return new LibraryUiResult { SelectedIndex = -1, SearchQuery = _searchQuery ?? string.Empty, SearchFocused = _searchFocused };
        }

        /// <summary>
        /// Handles three cases. The random slot is a non-empty library with index 0. No song means
        /// an empty library or an index out of range. The third case is a song. Play is enabled for
        /// the random slot and for a song, and disabled when no song is selected.
        /// </summary>
        private void UpdateLibraryDetail(int selectedIndex)
        {
            if (_songs.Count > 0 && selectedIndex == 0)
            {
                SetDetailMetricMode(DetailRecordMode.Hidden);
                SetDetailHeading(false, string.Empty);
                SetAdaptiveText(_detailTitle, "RANDOM SELECT");
                SetAdaptiveText(_detailArtist, "CURRENT FILTER POOL");
                SetDetailFactVisibility(true, false, false, false, true);
                SetText(_detailDifficulty, "RANDOM");
                SetText(_detailAnalysisNotes, $"{_songs.Count:N0} CHARTS");
                SetDetailStatusVisibility(true, false, true);
                SetText(_detailClear, "ENTER TO DRAW");
                SetText(_detailAnalysis, "VISIBLE POOL");
                SetDisplay(_detailFavoriteHint, false);
                UpdateRadar(null, false, false);
                _libraryPlayButton.SetEnabled(true);
                return;
            }

            var song = ResolveLibrarySong(_songs, selectedIndex);
            if (song == null)
            {
                SetDetailMetricMode(DetailRecordMode.Hidden);
                SetDetailHeading(false, string.Empty);
                SetAdaptiveText(_detailTitle, "NO CHART SELECTED");
                SetAdaptiveText(_detailArtist, "ADJUST SEARCH OR FILTERS");
                SetDetailFactVisibility(false, false, false, false, false);
                SetDetailStatusVisibility(true, false, true);
                SetText(_detailClear, "NO CHART");
                SetText(_detailAnalysis, "ADJUST FILTERS");
                SetDisplay(_detailFavoriteHint, false);
                UpdateRadar(null, false, false);
                _libraryPlayButton.SetEnabled(false);
                return;
            }
            var metadata = song.Metadata;
            var record = song.BestRecord;
            // hasRecord gates the personal best block, the rank and the record figures. A feature
            // profile counts only when it is marked current.
            bool hasRecord = record != null && record.HasRecord;
            bool hasFeatureProfile = song.Features?.IsCurrent == true;
            SetDetailMetricMode(ResolveDetailRecordMode(true, hasRecord));
            SetDetailHeading(true, "PERSONAL BEST");
            SetAdaptiveText(_detailTitle, song.DisplayTitle);
            SetAdaptiveText(_detailArtist, song.DisplayArtist);
            SetText(_detailFavoriteHint, song.IsFavorite ? "9  REMOVE FAVORITE  ♥" : "9  ADD FAVORITE  ♡");
            SetDisplay(_detailFavoriteHint, true);
            SetDetailFactVisibility(true, true, true, false, false);
            // "LEVEL 12" shows as "LV 12", and a blank label shows UNRANKED.
            SetText(_detailDifficulty, string.IsNullOrWhiteSpace(song.CompactDifficultyLabel) ? "UNRANKED" : "LV " + song.CompactDifficultyLabel.Replace("LEVEL ", string.Empty));
            SetText(_detailKeyCount, metadata == null ? "—K" : ChartKeyModeLabel(metadata.KeyCount, metadata.HasScratch));
            SetText(_detailBpm, BpmDisplayFormatter.Format(metadata?.InitialBpm ?? 0d, metadata?.MinimumBpm ?? 0d, metadata?.MaximumBpm ?? 0d));
            SetText(_detailDuration, FormatSongDuration(song.DurationSeconds, song.DurationIsEstimated));
            SetText(_detailAnalysisNotes, hasFeatureProfile ? $"{Math.Max(0, song.Features.InputCount):N0} NOTES" : "NOTES —");
            SetDetailStatusVisibility(false, hasRecord, false);
            SetText(_detailClear, ClearLampLabel(song.ClearLamp));
            string rank = hasRecord ? ProjectQuintPresentation.PerformanceRank(record.BestAccuracyPercent, record.BestScore) : "—";
            SetText(_detailRank, rank);
            SetText(_detailScore, hasRecord ? record.BestScore.ToString("N0") : "—");
            SetText(_detailAccuracy, hasRecord ? $"{record.BestAccuracyPercent:0.00}%" : "—");
            SetText(_detailCombo, hasRecord ? record.BestMaxCombo.ToString("N0") : "—");
            // The pure count appears only when the record has a judgement breakdown; it is
            // prefixed with + and floored at 0.
            SetText(_detailPure, hasRecord && record.HasJudgementBreakdown ? $"+{Math.Max(0, record.LastPurePerfectCount):N0}" : "—");
            SetText(_detailRating, record != null && record.BestRating != null && record.BestRating.HasRecord ? record.BestRating.PlayRating.ToString("0.000") : "—");
            // The status word is chosen in this order: the play count when there is a record
            // (shown as at least 1), then ANALYZED, then PROFILE UNAVAILABLE if analysis reported
            // an error, else PROFILE PENDING.
            SetText(_detailAnalysis, hasRecord
                ? $"{Math.Max(1, record.PlayCount):N0} PLAYS"
                : hasFeatureProfile
                ? "ANALYZED"
                : !string.IsNullOrWhiteSpace(song.FeatureAnalysisError)
                ? "PROFILE UNAVAILABLE"
                : "PROFILE PENDING");
            UpdateRadar(song.Features, !string.IsNullOrWhiteSpace(song.FeatureAnalysisError), song.Features?.IsCurrent == true);
            _libraryPlayButton.SetEnabled(true);
        }

        internal static DetailRecordMode ResolveDetailRecordMode(bool hasSelectedSong, bool hasRecord)
        {
            if (!hasSelectedSong)
            {
                return DetailRecordMode.Hidden;
            }
            return hasRecord ? DetailRecordMode.PersonalBest : DetailRecordMode.NotYet;
        }

        /// <summary>
        /// The secondary record block is hidden in every mode.
        /// </summary>
        private void SetDetailMetricMode(DetailRecordMode recordMode)
        {
            _detailRecordEmpty.style.display = recordMode == DetailRecordMode.NotYet ? DisplayStyle.Flex : DisplayStyle.None;
            _detailRecordPrimary.style.display = recordMode == DetailRecordMode.PersonalBest ? DisplayStyle.Flex : DisplayStyle.None;
            _detailRecordSecondary.style.display = DisplayStyle.None;
        }

        private void SetDetailHeading(bool visible, string text)
        {
            _detailMetricsHeading.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            SetText(_detailMetricsHeading, text);
        }

        /// <summary>
        /// The facts row as a whole is hidden only when all five facts are hidden.
        /// </summary>
        private void SetDetailFactVisibility(bool showDifficulty, bool showKeyCount, bool showBpm, bool showDuration, bool showNotes)
        {
            _detailFacts.style.display = showDifficulty || showKeyCount || showBpm || showDuration || showNotes ? DisplayStyle.Flex : DisplayStyle.None;
            _detailDifficulty.style.display = showDifficulty ? DisplayStyle.Flex : DisplayStyle.None;
            _detailKeyCount.style.display = showKeyCount ? DisplayStyle.Flex : DisplayStyle.None;
            _detailBpm.style.display = showBpm ? DisplayStyle.Flex : DisplayStyle.None;
            _detailDuration.style.display = showDuration ? DisplayStyle.Flex : DisplayStyle.None;
            _detailAnalysisNotes.style.display = showNotes ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void SetDetailStatusVisibility(bool showClear, bool showRank, bool showState)
        {
            _detailClear.style.display = showClear ? DisplayStyle.Flex : DisplayStyle.None;
            _detailRank.style.display = showRank ? DisplayStyle.Flex : DisplayStyle.None;
            _detailAnalysis.style.display = showState ? DisplayStyle.Flex : DisplayStyle.None;
        }

        internal static string ChartKeyModeLabel(int keyCount, bool hasScratch)
        {
            return ChartKeyMode.FormatLabel(keyCount, hasScratch);
        }

        /// <summary>
        /// features is read only when isCurrent is true, and callers pass true only together with a
        /// non-null profile. Otherwise the radar is cleared and each label shows its name with a
        /// dash. Axis values are shown without decimals, e.g. "NOTES 73".
        /// </summary>
        private void UpdateRadar(ChartFeatureVector features, bool analysisFailed, bool isCurrent)
        {
            _libraryRadar.SetFeatures(isCurrent ? features : null);
            for (int index = 0; index < RadarAxes.Length; index++)
            {
                SetText(_libraryRadarLabels[index], isCurrent ? $"{RadarLabels[index]} {features.Value(RadarAxes[index]):0}" : RadarLabels[index] + " —");
            }
            SetText(_libraryRadarState, isCurrent ? string.Empty : analysisFailed ? "ANALYSIS UNAVAILABLE" : "SELECT A PROFILED CHART");
        }

        /// <summary>
        /// Only Texture2D values are shown. Any other Texture counts as no image, both as the new
        /// image and as the outgoing one. The current layers switch at once;
        /// BeginLibraryBackgroundTransition then fades from the old image to them.
        /// </summary>
        private void UpdateThumbnail(Texture texture)
        {
            if (ReferenceEquals(_thumbnailTexture, texture)) return;
            var previousTexture = _thumbnailTexture as Texture2D;
            _thumbnailTexture = texture;
            var background = texture as Texture2D;
            if (background != null)
            {
                _libraryBackgroundArt.style.backgroundImage = new StyleBackground(background);
                _libraryBackgroundArt.style.display = DisplayStyle.Flex;
                _libraryThumbnail.style.backgroundImage = new StyleBackground(background);
                _libraryThumbnailFallback.style.display = DisplayStyle.None;
            }
            else
            {
                _libraryBackgroundArt.style.backgroundImage = StyleKeyword.None;
                _libraryBackgroundArt.style.display = DisplayStyle.None;
                _libraryThumbnail.style.backgroundImage = StyleKeyword.None;
                _libraryThumbnailFallback.style.display = DisplayStyle.Flex;
            }
            BeginLibraryBackgroundTransition(previousTexture);
        }

        /// <summary>
        /// Starts a 0→1 SmoothStep tween and resumes the tick. When neither side has an image, it
        /// only resets the layers and starts no fade.
        /// </summary>
        private void BeginLibraryBackgroundTransition(Texture2D previousTexture)
        {
            var nextTexture = _thumbnailTexture as Texture2D;
            if (_libraryBackgroundTransition.IsRunning)
            {
                // Keep the already-visible outgoing layer stable while one transition finishes;
                // the most recently assigned nextTexture becomes the next incoming layer.
                return;
            }
            if (previousTexture == null && nextTexture == null)
            {
                _libraryBackgroundArt.style.opacity = 1f;
                _libraryPreviousBackgroundArt.style.display = DisplayStyle.None;
                _libraryPreviousThumbnail.style.display = DisplayStyle.None;
                return;
            }
            if (previousTexture != null)
            {
                _libraryPreviousBackgroundArt.style.backgroundImage = new StyleBackground(previousTexture);
                _libraryPreviousBackgroundArt.style.display = DisplayStyle.Flex;
                _libraryPreviousBackgroundArt.style.opacity = 1f;
                _libraryPreviousThumbnail.style.backgroundImage = new StyleBackground(previousTexture);
                _libraryPreviousThumbnail.style.display = DisplayStyle.Flex;
                _libraryPreviousThumbnail.style.opacity = 1f;
            }
            else
            {
                _libraryPreviousBackgroundArt.style.backgroundImage = StyleKeyword.None;
                _libraryPreviousBackgroundArt.style.display = DisplayStyle.None;
                _libraryPreviousThumbnail.style.backgroundImage = StyleKeyword.None;
                _libraryPreviousThumbnail.style.display = DisplayStyle.None;
            }
            // Real time since startup is used, so the fade runs at the same speed whatever
            // Time.timeScale is.
            double now = Time.realtimeSinceStartupAsDouble;
            _libraryBackgroundTransition.Snap(0f);
            _libraryBackgroundTransition.Start(1f, now, LibraryBackgroundTransitionSeconds, DaylightTweenEasing.SmoothStep);
            SetLibraryBackgroundTransitionProgress(0f);
            _libraryTransitionTick.Resume();
        }

        /// <summary>
        /// Applies the tween's progress when Tick reports a change, then pauses the scheduled tick
        /// once the tween has stopped.
        /// </summary>
        private void UpdateLibraryTransitions()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (_libraryBackgroundTransition.Tick(now))
            {
                SetLibraryBackgroundTransitionProgress(_libraryBackgroundTransition.Current);
            }
            if (!_libraryBackgroundTransition.IsRunning)
            {
                _libraryTransitionTick.Pause();
            }
        }

        /// <summary>
        /// The new background fades in while the outgoing layers fade out. The new thumbnail itself
        /// is not faded, because the outgoing thumbnail layer on top of it fades away to reveal it.
        /// At 1 the outgoing layers are cleared and hidden.
        /// </summary>
        private void SetLibraryBackgroundTransitionProgress(float progress)
        {
            progress = Mathf.Clamp01(progress);
            _libraryBackgroundArt.style.opacity = progress;
            _libraryPreviousBackgroundArt.style.opacity = 1f - progress;
            _libraryPreviousThumbnail.style.opacity = 1f - progress;
            if (progress >= 1f)
            {
                _libraryBackgroundArt.style.opacity = 1f;
                _libraryPreviousBackgroundArt.style.backgroundImage = StyleKeyword.None;
                _libraryPreviousBackgroundArt.style.display = DisplayStyle.None;
                _libraryPreviousBackgroundArt.style.opacity = 0f;
                _libraryPreviousThumbnail.style.backgroundImage = StyleKeyword.None;
                _libraryPreviousThumbnail.style.display = DisplayStyle.None;
                _libraryPreviousThumbnail.style.opacity = 0f;
            }
        }

        /// <summary>
        /// Pointer down on the list always returns focus to the library root. If the search field
        /// had focus, it is also blurred, and the focus change is reported once.
        /// </summary>
        private void ReleaseSearchFocusFromLibraryPointer()
        {
            if (!_searchFocused)
            {
                _libraryRoot.Focus();
                return;
            }
            _searchField.Blur();
            _searchField.focusable = false;
            _libraryRoot.Focus();
            // Blur raises FocusOutEvent, whose handler already clears the flag and reports it.
            // This check sends a report only if that handler did not.
            if (_searchFocused)
            {
                _searchFocused = false;
                _libraryResultRequested(NewLibraryResult());
            }
        }

        private void FocusLibraryNavigation()
        {
            if (_disposed || _screen != PackMusicScreen.Library && _screen != PackMusicScreen.Scanning)
            {
                return;
            }
            _searchField.Blur();
            _searchField.focusable = false;
            _libraryRoot.Focus();
            if (_searchFocused)
            {
                _searchFocused = false;
                _libraryResultRequested(NewLibraryResult());
            }
        }

        private void FocusSearchField()
        {
            if (_disposed) return;
            _searchField.focusable = true;
            _searchField.Focus();
        }

        /// <summary>
        /// Uses the pack name, or else the last folder of libraryRoot, and adds the catalog
        /// provider and key count when both are known. Example: no pack name, root "songs/MyPack/",
        /// provider "Sample" and 7 keys give "MyPack / Sample 7KEY". With no name and no root it
        /// reads NO PACK SELECTED.
        /// </summary>
        private static string ResolveLibraryContext(string activePackName, string libraryRoot, SongLibraryEntry selectedSong)
        {
            string packName = activePackName?.Trim();
            if (string.IsNullOrWhiteSpace(packName))
            {
                if (string.IsNullOrWhiteSpace(libraryRoot)) return "NO PACK SELECTED";
                string trimmed = libraryRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                packName = Path.GetFileName(trimmed);
                if (string.IsNullOrWhiteSpace(packName)) packName = trimmed;
            }
            var annotation = selectedSong?.Catalog;
            string provider = annotation?.HasDifficulty == true ? annotation.ProviderDisplayName?.Trim() : string.Empty;
            int keyCount = selectedSong?.EffectiveKeyCount ?? 0;
            return string.IsNullOrWhiteSpace(provider) || keyCount <= 0
                ? packName
                : $"{packName} / {provider} {keyCount}KEY";
        }

        /// <summary>
        /// Builds up to three initials, falling back to the key mode label when the name yields
        /// none.
        /// </summary>
        private static string BuildPackMark(BmsPackDefinition pack)
        {
            if (pack == null) return "PK";
            string initials = BuildInitials(pack.DisplayName, 3);
            return string.IsNullOrWhiteSpace(initials) ? pack.KeyModeLabel : initials;
        }

        /// <summary>
        /// Takes the first character after each space, '-' or '_', upper-cased, up to
        /// maximumLength. "Daylight Prism" with 2 gives "DP", and "my_pack-name" with 3 gives
        /// "MPN".
        /// </summary>
        private static string BuildInitials(string source, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(source) || maximumLength <= 0) return string.Empty;
            string initials = string.Empty;
            bool takeNext = true;
            for (int i = 0; i < source.Length && initials.Length < maximumLength; i++)
            {
                char value = source[i];
                if (char.IsWhiteSpace(value) || value == '-' || value == '_')
                {
                    takeNext = true;
                    continue;
                }
                if (takeNext)
                {
                    initials += char.ToUpperInvariant(value);
                    takeNext = false;
                }
            }
            // When no letter was taken, as for a name made only of separators, the first
            // maximumLength characters are used instead, upper-cased.
            return initials.Length > 0 ? initials : source.Substring(0, Math.Min(maximumLength, source.Length)).ToUpperInvariant();
        }

        /// <summary>
        /// Both failed kinds read FAILED; NoPlay and any other value read NO PLAY.
        /// </summary>
        private static string ClearLampLabel(SongClearLamp lamp)
        {
            switch (lamp)
            {
                case SongClearLamp.NormalClear: return "NORMAL";
                case SongClearLamp.HardClear: return "HARD";
                case SongClearLamp.ExHardClear: return "EX HARD";
                case SongClearLamp.AutoScratchClear: return "AUTO SCRATCH";
                case SongClearLamp.Failed:
                case SongClearLamp.NormalFailed: return "FAILED";
                default: return "NO PLAY";
            }
        }

        internal static string ClearLampClass(SongClearLamp lamp)
        {
            switch (lamp)
            {
                case SongClearLamp.NormalClear: return "pq-lamp-normal";
                case SongClearLamp.HardClear: return "pq-lamp-hard";
                case SongClearLamp.ExHardClear: return "pq-lamp-ex-hard";
                case SongClearLamp.AutoScratchClear: return "pq-lamp-auto-scratch";
                case SongClearLamp.Failed: return "pq-lamp-failed";
                case SongClearLamp.NormalFailed: return "pq-lamp-normal-failed";
                default: return "pq-lamp-none";
            }
        }

        /// <summary>
        /// Returns an empty mark for every lamp, so rows show their lamp only through the class
        /// from ClearLampClass.
        /// </summary>
        internal static string ClearLampMark(SongClearLamp lamp)
        {
            return string.Empty;
        }

        /// <summary>
        /// 125.6 s rounds to 126 and shows as "02:06", or "~02:06" when estimated. Minutes are not
        /// split into hours, so 3725 s shows "62:05". Zero, negative, NaN and infinite values give
        /// "--:--".
        /// </summary>
        private static string FormatSongDuration(double seconds, bool estimated)
        {
            if (seconds <= 0d || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return "--:--";
            }
            int wholeSeconds = Math.Max(0, (int)Math.Round(seconds));
            int minutes = wholeSeconds / 60;
            int remainder = wholeSeconds % 60;
            return (estimated ? "~" : string.Empty) + minutes.ToString("00") + ":" + remainder.ToString("00");
        }

        private static bool ContainsLevel(IReadOnlyCollection<string> levels, string target)
        {
            if (levels == null || string.IsNullOrWhiteSpace(target)) return false;
            foreach (string level in levels)
            {
                if (string.Equals(level, target, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// The XOR of case-insensitive hashes does not depend on order, so the same set gives the
        /// same signature however it is enumerated; the count is then mixed in. Null or empty gives
        /// 0.
        /// </summary>
        private static int CalculateFilterSignature(IReadOnlyCollection<string> levels)
        {
            if (levels == null || levels.Count == 0) return 0;
            unchecked
            {
                int signature = 17;
                foreach (string level in levels)
                {
                    signature ^= StringComparer.OrdinalIgnoreCase.GetHashCode(level ?? string.Empty);
                }
                return (signature * 31) + levels.Count;
            }
        }

        /// <summary>
        /// Uses SetSelectionWithoutNotify, so copying the caller's selection into the view does not
        /// fire selectionChanged and send the same selection back as a user action. An index of -1
        /// clears the selection.
        /// </summary>
        private void SetListSelection(ListView list, int index)
        {
            _singleSelection.Clear();
            if (index >= 0) _singleSelection.Add(index);
            list.SetSelectionWithoutNotify(_singleSelection);
        }

        /// <summary>
        /// Throws with the element's name when the query finds nothing, so a renamed or missing
        /// template element fails at construction or binding rather than later.
        /// </summary>
        private static T Require<T>(VisualElement root, string name) where T : VisualElement
        {
            var result = root.Q<T>(name);
            if (result == null) throw new InvalidOperationException($"Daylight Prism Pack/Music element '{name}' is missing.");
            return result;
        }

        private void SetText(Label label, string text)
        {
            DaylightPrismFontPolicy.SetText(label, text, _multilingualFont, _displayFont);
        }

        private static void SetDisplay(VisualElement element, bool visible)
        {
            if (element != null) element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Object.Destroy is only allowed in play mode and takes effect at the end of the frame;
        /// DestroyImmediate covers edit mode.
        /// </summary>
        private static void DestroyOwnedObject(UnityEngine.Object value)
        {
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }

        /// <summary>
        /// Passes the text straight through to SetText.
        /// </summary>
        private void SetAdaptiveText(Label label, string text)
        {
            SetText(label, text);
        }
    }
}
