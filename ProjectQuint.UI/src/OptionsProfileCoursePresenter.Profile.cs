/*
 * Builds and refreshes the profile modal: a player capsule, a photo with a status line, four tabs,
 * and one shared list of rows. BuildProfile looks up the named elements and wires the buttons.
 * Each button handler starts from EmptyProfileResult, sets the one field for its action and passes
 * it to _profileResultRequested, so a click never changes the tab or selection here. UpdateProfile
 * stores the given tab, column and selections, marks the selected buttons, shows the parts that
 * tab needs, and fills the summary, detail and rows. Click handlers read those stored fields, so
 * BuildProfile must run before UpdateProfile, and a click is judged against the last update.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Progression;
using ProjectQuint.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// The profile modal: the player's card and photo, and four tabs (profile, rating, collection,
    /// course badges).
    /// </summary>
    public sealed partial class OptionsProfileCoursePresenter
    {
        private const int ProfileTabCount = 4;
        /// <summary>
        /// Tab indices follow the order of ProfileTabLabels; tab 0, the profile tab, has no
        /// constant and is handled by the switch default in UpdateProfile.
        /// </summary>
        private const int RatingTab = 1;
        private const int CollectionTab = 2;
        private const int CourseTab = 3;
        private static readonly string[] ProfileTabLabels = { "PROFILE", "RATING", "COLLECTION", "COURSE" };
        /// <summary>
        /// The column order here (0 packs, 1 key modes, 2 difficulties) must match the switch in
        /// UpdateCollectionTab.
        /// </summary>
        private static readonly string[] CollectionColumnLabels = { "PACKS", "KEY MODES", "DIFFICULTIES" };

        private readonly List<Button> _profileTabButtons = new List<Button>();
        private readonly List<Button> _collectionColumnButtons = new List<Button>();
        private readonly List<ListRow> _profileRows = new List<ListRow>();
        /// <summary>
        /// Maps each resolved chart identity to its song so rating rows can find a jacket; it is
        /// rebuilt only when the thumbnail revision changes.
        /// </summary>
        private readonly Dictionary<string, SongLibraryEntry> _ratingSongsByChartId = new Dictionary<string, SongLibraryEntry>(StringComparer.Ordinal);
        private PlayerCapsuleView _profileCapsule;
        private Image _profileImage;
        private Label _profileImageStatus;
        private Label _profileSummary;
        private Label _profileDetail;
        private VisualElement _profileRatingNavigation;
        private VisualElement _profileCollectionColumns;
        private VisualElement _profileList;
        private Button _profileFeatureBadge;
        /// <summary>
        /// Starts at -1, so the first UpdateRatingTab with any other revision fills the map; until
        /// then the map is empty.
        /// </summary>
        private int _ratingSongsRevision = -1;

        // What a click is read against: the state of the last UpdateProfile.
        private int _profileTab;
        private int _profileCollectionColumn;
        private int _profileBadgeSelection;
        /// <summary>
        /// Holds the list the caller passed, one selected index per collection column, and is read
        /// later by the column buttons.
        /// </summary>
        private IReadOnlyList<int> _profileCollectionSelections;
        private ProfileCourseSnapshot _profileCourses = ProfileCourseSnapshot.Empty;

        private void BuildProfile()
        {
            _profileCapsule = PlayerCapsuleView.Create(Require<VisualElement>(_profileRoot, "profile-player-capsule-host"), _multilingualFont, _displayFont);
            _profileImage = Require<Image>(_profileRoot, "profile-image");
            _profileImageStatus = Require<Label>(_profileRoot, "profile-image-status");
            _profileSummary = Require<Label>(_profileRoot, "profile-summary");
            _profileDetail = Require<Label>(_profileRoot, "profile-detail");
            _profileRatingNavigation = Require<VisualElement>(_profileRoot, "profile-rating-navigation");
            _profileCollectionColumns = Require<VisualElement>(_profileRoot, "profile-collection-columns");
            _profileList = Require<VisualElement>(_profileRoot, "profile-list");

            VisualElement tabs = Require<VisualElement>(_profileRoot, "profile-tabs");
            for (int index = 0; index < ProfileTabCount; index++)
            {
                // The for variable is one variable shared by every iteration, so each lambda
                // copies it; capturing index directly would give every tab button the value 4.
                int tab = index;
                Button button = CreateButton("profile-tab-" + index, ProfileTabLabels[index], () =>
                {
                    ProfileModalUiResult result = EmptyProfileResult();
                    result.SelectedTab = tab;
                    _profileResultRequested(result);
                });
                button.AddToClassList(DaylightPrismFontPolicy.DisplayClassName);
                tabs.Add(button);
                _profileTabButtons.Add(button);
            }

            for (int index = 0; index < CollectionColumnLabels.Length; index++)
            {
                int column = index;
                Button button = CreateButton("profile-collection-column-" + index, CollectionColumnLabels[index], () =>
                {
                    ProfileModalUiResult result = EmptyProfileResult();
                    result.SelectedCollectionColumn = column;
                    // A column click also carries the selection already stored for that column, or
                    // 0 when there is none. With selections {3, 0, 1}, clicking PACKS sends column
                    // 0 and index 3.
                    result.SelectedCollectionIndex = _profileCollectionSelections != null && column < _profileCollectionSelections.Count
                        ? _profileCollectionSelections[column]
                        : 0;
                    _profileResultRequested(result);
                });
                _profileCollectionColumns.Add(button);
                _collectionColumnButtons.Add(button);
            }

            // Only a step of -1 or +1 is sent; this code neither wraps nor clamps the context
            // index, and the caller decides the result.
            Require<Button>(_profileRoot, "profile-rating-previous").clicked += () => RequestRatingContext(-1);
            Require<Button>(_profileRoot, "profile-rating-next").clicked += () => RequestRatingContext(1);
            _profileFeatureBadge = Require<Button>(_profileRoot, "profile-feature-badge");
            _profileFeatureBadge.clicked += () =>
            {
                if (_profileCourses.BadgeCount == 0) return;
                // The stored selection comes unchecked from UpdateProfile, so it is clamped here:
                // with 3 badges a selection of 5 features badge 2 and -1 features badge 0.
                int index = Mathf.Clamp(_profileBadgeSelection, 0, _profileCourses.BadgeCount - 1);
                ProfileModalUiResult result = EmptyProfileResult();
                result.SelectedBadgeIndex = index;
                result.FeaturedBadgeCourseId = _profileCourses.CertificationBadges[index].CourseId;
                _profileResultRequested(result);
            };
            // Change and reset only raise requests; the new image comes back through
            // SetProfileImage.
            Require<Button>(_profileRoot, "profile-image-change").clicked += () =>
            {
                ProfileModalUiResult result = EmptyProfileResult();
                result.ChangeProfileImage = true;
                _profileResultRequested(result);
            };
            Require<Button>(_profileRoot, "profile-image-reset").clicked += () =>
            {
                ProfileModalUiResult result = EmptyProfileResult();
                result.ResetProfileImage = true;
                _profileResultRequested(result);
            };
            Require<Button>(_profileRoot, "profile-close").clicked += () =>
            {
                ProfileModalUiResult result = EmptyProfileResult();
                result.Close = true;
                _profileResultRequested(result);
            };
        }

        public void UpdateProfile(
            ProfileProgressSnapshot profile,
            RatingSummary rating,
            ProfileCollectionSnapshot collection,
            ProfileCourseSnapshot courses,
            int tab,
            int ratingContextIndex,
            int ratingContextCount,
            int badgeSelection,
            int collectionColumn,
            IReadOnlyList<int> collectionSelections,
            IReadOnlyList<SongLibraryEntry> ratingThumbnailSongs,
            int ratingThumbnailSongsRevision)
        {
            // A null collection becomes the empty snapshot, so the profile tab can still read
            // collection.Total.
            collection ??= ProfileCollectionSnapshot.Empty;
            _profileCourses = courses ?? ProfileCourseSnapshot.Empty;
            // An out-of-range tab is clamped, not rejected: 7 shows the course tab, -1 the profile
            // tab.
            _profileTab = Mathf.Clamp(tab, 0, ProfileTabCount - 1);
            _profileCollectionColumn = Mathf.Clamp(collectionColumn, 0, CollectionColumnLabels.Length - 1);
            // Stored unclamped. The badge button clamps it, but the row highlight compares it
            // directly, so an out-of-range value highlights no row.
            _profileBadgeSelection = badgeSelection;
            _profileCollectionSelections = collectionSelections;
            _profileCapsule.Update(profile);

            for (int index = 0; index < _profileTabButtons.Count; index++)
            {
                _profileTabButtons[index].EnableInClassList(SelectedClassName, index == _profileTab);
            }

            for (int index = 0; index < _collectionColumnButtons.Count; index++)
            {
                _collectionColumnButtons[index].EnableInClassList(SelectedClassName, index == _profileCollectionColumn);
            }

            // The previous and next buttons appear only on the rating tab and only when there is
            // more than one context to move between.
            SetShown(_profileRatingNavigation, _profileTab == RatingTab && ratingContextCount > 1);
            SetShown(_profileCollectionColumns, _profileTab == CollectionTab);
            // With no badges there is nothing to feature, which matches the early return in the
            // badge button handler.
            SetShown(_profileFeatureBadge, _profileTab == CourseTab && _profileCourses.BadgeCount > 0);

            switch (_profileTab)
            {
                case RatingTab:
                    UpdateRatingTab(rating, ratingContextIndex, ratingContextCount, ratingThumbnailSongs, ratingThumbnailSongsRevision);
                    break;
                case CollectionTab:
                    UpdateCollectionTab(collection, collectionSelections);
                    break;
                case CourseTab:
                    UpdateCourseTab();
                    break;
                default:
                    // The level is shown as at least 1, and "N0" adds group separators, so 12345
                    // XP reads "12,345" in a culture that uses commas.
                    SetText(_profileSummary,
                        "LV." + Math.Max(1, profile.Level) + "  //  " + profile.XpIntoLevel.ToString("N0") + " / " + profile.XpForLevel.ToString("N0") +
                        " XP  //  TOTAL " + profile.TotalXp.ToString("N0") + " XP");
                    SetText(_profileDetail,
                        profile.ValidPlayCount.ToString("N0") + " PLAYS  //  " + FormatPlayTime(profile.ActivePlaySeconds) +
                        "  //  " + collection.Total.Cleared.ToString("N0") + " / " + collection.Total.Played.ToString("N0") + " CLEARED" +
                        "  //  " + rating.ContextLabel + " " + rating.Value.ToString("0.00") +
                        (_profileCourses.HasFeaturedBadge ? "  //  " + _profileCourses.FeaturedBadge.CertificationLabel : string.Empty));
                    // The profile tab lists nothing, so zero rows are asked for.
                    SyncProfileRows(0);
                    break;
            }
        }

        /// <summary>
        /// One texture feeds the modal image and all three player capsules, so they show the same
        /// photo.
        /// </summary>
        public void SetProfileImage(Texture2D texture, string status)
        {
            _profileImage.image = texture;
            // A null texture hides the image, and a null or empty status hides the status label.
            SetShown(_profileImage, texture != null);
            SetText(_profileImageStatus, status);
            SetShown(_profileImageStatus, !string.IsNullOrEmpty(status));
            _optionsProfileCapsule.SetImage(texture);
            _profileCapsule.SetImage(texture);
            _courseProfileCapsule.SetImage(texture);
        }

        private void UpdateRatingTab(
            RatingSummary rating,
            int contextIndex,
            int contextCount,
            IReadOnlyList<SongLibraryEntry> thumbnailSongs,
            int thumbnailSongsRevision)
        {
            // The song list is read only when the revision differs; passing the same revision with
            // a changed list keeps the old map.
            if (_ratingSongsRevision != thumbnailSongsRevision)
            {
                _ratingSongsRevision = thumbnailSongsRevision;
                _ratingSongsByChartId.Clear();
                foreach (SongLibraryEntry song in thumbnailSongs ?? Array.Empty<SongLibraryEntry>())
                {
                    if (song == null) continue;
                    // When two songs resolve to the same chart identity, the later one in the list
                    // wins.
                    _ratingSongsByChartId[ChartIdentityResolver.Resolve(song).Value] = song;
                }
            }

            // Null best plays are treated as an empty list, which leaves no rows.
            IReadOnlyList<RatingChartEntry> plays = rating.BestPlays ?? Array.Empty<RatingChartEntry>();
            SetText(_profileSummary, rating.ContextLabel + "  " + rating.Value.ToString("0.00"));
            // The context index is zero-based but shown one-based: index 1 of 3 reads "CONTEXT 2 /
            // 3". The context part is left out when there is only one context.
            SetText(_profileDetail,
                rating.FilledSlots + " / " + RatingRules.BestCount + " SLOTS" +
                (contextCount > 1 ? "  //  CONTEXT " + (contextIndex + 1) + " / " + contextCount : string.Empty) +
                "  //  " + rating.ActivityPlayCount.ToString("N0") + " PLAYS");
            // The loop below indexes _profileRows up to plays.Count - 1, so the rows are synced to
            // that count first.
            SyncProfileRows(plays.Count);
            for (int index = 0; index < plays.Count; index++)
            {
                RatingChartEntry play = plays[index];
                ListRow row = _profileRows[index];
                SetText(row.Text,
                    (index + 1).ToString("00") + "  " + play.Title +
                    (string.IsNullOrEmpty(play.DifficultyLabel) ? string.Empty : "  //  " + play.DifficultyLabel) +
                    "  //  " + play.AccuracyPercent.ToString("0.00") + "%" + (play.HardClear ? "  //  HARD CLEAR" : string.Empty) +
                    "  //  " + play.PlayRating.ToString("0.000"));
                // Rating rows only inform, so any selected class left from another tab is removed.
                row.Root.RemoveFromClassList(SelectedClassName);
                // A chart with no matching song passes null, which hides the row's thumbnail.
                ShowThumbnail(row, _ratingSongsByChartId.TryGetValue(play.ChartId, out SongLibraryEntry song) ? song : null);
            }
        }

        private void UpdateCollectionTab(ProfileCollectionSnapshot collection, IReadOnlyList<int> selections)
        {
            // The column is already clamped to 0..2, so the default arm means difficulties.
            IReadOnlyList<CollectionGroupSummary> groups = _profileCollectionColumn switch
            {
                0 => collection.Packs,
                1 => collection.KeyModes,
                _ => collection.Difficulties
            };
            // The selection is left unclamped here, so an out-of-range value highlights no row.
            // The detail line clamps it: with 4 groups a selection of 9 describes group 3.
            int selected = selections != null && _profileCollectionColumn < selections.Count ? selections[_profileCollectionColumn] : 0;
            SetText(_profileSummary, FormatCollectionGroup("TOTAL", collection.Total));
            SetText(_profileDetail, groups.Count == 0
                ? "NO PLAYS RECORDED"
                : FormatCollectionCounts(groups[Mathf.Clamp(selected, 0, groups.Count - 1)]));
            // Each group gets one row, and a row click on this tab sends the row index as the
            // collection index.
            SyncProfileRows(groups.Count);
            for (int index = 0; index < groups.Count; index++)
            {
                ListRow row = _profileRows[index];
                SetText(row.Text, FormatCollectionGroup(groups[index].DisplayName, groups[index]));
                row.Root.EnableInClassList(SelectedClassName, index == selected);
                // Collection rows carry no song, so their thumbnail slot is hidden.
                ShowThumbnail(row, null);
            }
        }

        private void UpdateCourseTab()
        {
            ProfileCourseSnapshot courses = _profileCourses;
            SetText(_profileSummary,
                courses.ClearedCourses + " / " + courses.RecordedCourses + " COURSES CLEARED  //  " +
                courses.TotalPlayCount.ToString("N0") + " PLAYS  //  " + courses.BadgeCount + " BADGES");
            SetText(_profileDetail, courses.HasFeaturedBadge
                ? "FEATURED  //  " + courses.FeaturedBadge.CertificationLabel
                : "CLEAR A COURSE TO EARN A BADGE");
            // The badges come first and can be selected; the course records follow them.
            int badgeCount = courses.BadgeCount;
            // Badges take the first rows and course records follow them: 2 badges and 3 records
            // make 5 rows, and record 0 sits in row 2.
            SyncProfileRows(badgeCount + courses.Entries.Count);
            for (int index = 0; index < badgeCount; index++)
            {
                CourseCertificationBadge badge = courses.CertificationBadges[index];
                ListRow row = _profileRows[index];
                SetText(row.Text,
                    badge.CertificationLabel +
                    (string.IsNullOrEmpty(badge.TrophyName) ? string.Empty : "  //  " + badge.TrophyName) +
                    "  //  " + badge.BestAccuracyPercent.ToString("0.00") + "%" +
                    (string.Equals(badge.CourseId, courses.FeaturedBadgeCourseId, StringComparison.Ordinal) ? "  //  FEATURED" : string.Empty));
                row.Root.EnableInClassList(SelectedClassName, index == _profileBadgeSelection);
                ShowThumbnail(row, null);
            }

            for (int index = 0; index < courses.Entries.Count; index++)
            {
                CourseCollectionEntry entry = courses.Entries[index];
                ListRow row = _profileRows[badgeCount + index];
                SetText(row.Text,
                    JoinDetail(entry.ProviderDisplayName, entry.CourseName) +
                    "  //  " + (entry.Cleared ? "CLEARED" : "NOT CLEARED") +
                    "  //  " + entry.ClearCount + " / " + entry.PlayCount + " CLEARS" +
                    "  //  BEST STAGE " + entry.BestStageReached +
                    "  //  " + entry.BestAccuracyPercent.ToString("0.00") + "%" +
                    (string.IsNullOrEmpty(entry.BestTrophyName) ? string.Empty : "  //  " + entry.BestTrophyName));
                // Course record rows cannot be selected, so any earlier highlight is cleared.
                row.Root.RemoveFromClassList(SelectedClassName);
                ShowThumbnail(row, null);
            }
        }

        private void SyncProfileRows(int count)
        {
            // Every row click, on any tab, reaches OnProfileRowClicked with the row's index.
            SyncRows(_profileList, _profileRows, count, "profile-row-", OnProfileRowClicked);
        }

        /// <summary>
        /// A row means what the shown tab lists: a collection group or a course badge. Rating rows
        /// and course records only inform.
        /// </summary>
        private void OnProfileRowClicked(int index)
        {
            ProfileModalUiResult result = EmptyProfileResult();
            if (_profileTab == CollectionTab)
            {
                result.SelectedCollectionColumn = _profileCollectionColumn;
                result.SelectedCollectionIndex = index;
            }
            else if (_profileTab == CourseTab && index < _profileCourses.BadgeCount)
            {
                result.SelectedBadgeIndex = index;
            }
            else
            {
                // Rows on the profile and rating tabs and course record rows raise no request.
                return;
            }

            _profileResultRequested(result);
        }

        private void RequestRatingContext(int delta)
        {
            ProfileModalUiResult result = EmptyProfileResult();
            result.RatingContextDelta = delta;
            _profileResultRequested(result);
        }

        /// <summary>
        /// Shows the song's jacket in the row, or hides the thumbnail when there is no song. A
        /// jacket that arrives after the row was rebound to another song is ignored.
        /// </summary>
        private void ShowThumbnail(ListRow row, SongLibraryEntry song)
        {
            // An empty path stands for "no thumbnail" in the checks below.
            string path = song == null ? string.Empty : _thumbnailCache.Resolve(song);
            if (row.Thumbnail == null)
            {
                // The image is created once per row and then reused; it ignores picking so clicks
                // still reach the row.
                row.Thumbnail = new Image { name = row.Root.name + "-thumbnail", pickingMode = PickingMode.Ignore };
                row.Slot.Add(row.Thumbnail);
            }

            // Slot visibility is set on every call, before the early return, so it always follows
            // the current path.
            SetShown(row.Slot, !string.IsNullOrEmpty(path));
            // The same path as before keeps the image already shown or still loading, with no new
            // request.
            if (string.Equals(row.ExpectedThumbnailPath, path, StringComparison.Ordinal))
            {
                return;
            }

            row.ExpectedThumbnailPath = path;
            // The old jacket is cleared at once, so the previous song's picture does not stay up
            // while the new one loads.
            row.Thumbnail.image = null;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // The callback checks the path the row expects at arrival time. If a row moves from
            // song A to song B before A loads, the expected path is B and A's texture is dropped.
            _thumbnailCache.Request(path, (loadedPath, texture) =>
            {
                if (string.Equals(row.ExpectedThumbnailPath, loadedPath, StringComparison.Ordinal))
                {
                    row.Thumbnail.image = texture;
                }
            });
        }

        private static string FormatCollectionGroup(string name, CollectionGroupSummary group)
        {
            // Clear rate is shown with one decimal, so 87.46 reads "87.5%".
            return name + "  //  " + group.Cleared.ToString("N0") + " / " + group.Played.ToString("N0") + " CLEARED  //  " +
                group.ClearRate.ToString("0.0") + "%";
        }

        private static string FormatCollectionCounts(CollectionGroupSummary group)
        {
            // Shows the clear-type counts of one group, used for the selected collection group.
            return group.DisplayName + "  //  HARD " + group.HardClear + "  //  NORMAL " + group.NormalClear +
                "  //  FAILED " + group.Failed + "  //  FC " + group.FullCombo + "  //  AP " + group.AllPure;
        }

        private static string FormatPlayTime(double seconds)
        {
            // Negative seconds count as zero, and the cast drops fractions before whole minutes
            // are taken: 7385.9 seconds gives 7385, then 123 minutes.
            long minutes = (long)Math.Max(0.0, seconds) / 60;
            // Minutes split into hours and zero-padded minutes: 123 minutes reads "2H 03M PLAYED".
            return (minutes / 60) + "H " + (minutes % 60).ToString("00") + "M PLAYED";
        }
    }
}
