/*
 * Filters and orders the song library for display. BuildLevelFilters produces the level choices:
 * ALL CHARTS first, then each distinct difficulty label, then UNRANKED if any song has no label.
 * The two Apply overloads take either one level filter or a set of them. Each keeps the songs that
 * pass the favorites, level and search tests, then hands them to Sort. Sort ranks by search match
 * score first and only then by the chosen mode. DifficultyGroup puts catalog-rated songs before
 * songs with only a positive metadata play level, and those before all others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Charts;
using ProjectQuint.Persistence;
using ProjectQuint.Core.Progression;
using UnityEngine;

namespace ProjectQuint.Library
{
    public static class SongLibraryView
    {
        public const string RecommendedFilter = "LEVEL 14–15";
        public const string AllLevelsFilter = "ALL CHARTS";
        public const string UnrankedFilter = "UNRANKED";
        public const string FavoritesFilter = "FAVORITES";

        public static List<string> BuildLevelFilters(IReadOnlyList<SongLibraryEntry> songs)
        {
            var filters = new List<string> { AllLevelsFilter };
            // With no song list, the only choice is ALL CHARTS.
            if (songs == null)
            {
                return filters;
            }

            // Labels are grouped ignoring case, and each group is ranked by the lowest
            // DifficultyGroup and sort index among its songs. For example, a label with one
            // catalog-rated song (group 0) lists before a label whose songs are only
            // metadata-rated (group 1), whatever their sort indexes.
            filters.AddRange(songs
                .Where(song => !string.IsNullOrWhiteSpace(song.CompactDifficultyLabel))
                .GroupBy(song => song.CompactDifficultyLabel, StringComparer.OrdinalIgnoreCase)
                .Select(group => new
                {
                    Level = group.Key,
                    Group = group.Min(DifficultyGroup),
                    SortIndex = group.Min(song => song.DifficultySortIndex),
                })
                .OrderBy(item => item.Group)
                .ThenBy(item => item.SortIndex)
                .ThenBy(item => item.Level, StringComparer.OrdinalIgnoreCase)
                .Select(item => item.Level));

            // UNRANKED is added only when at least one song has a blank label, which is the same
            // test MatchesLevel applies for that filter.
            if (songs.Any(song => string.IsNullOrWhiteSpace(song.CompactDifficultyLabel)))
            {
                filters.Add(UnrankedFilter);
            }

            return filters;
        }

        public static List<SongLibraryEntry> Apply(
            IReadOnlyList<SongLibraryEntry> songs,
            string searchQuery,
            string levelFilter,
            SongSortMode sortMode,
            bool favoritesOnly = false)
        {
            if (songs == null)
            {
                return new List<SongLibraryEntry>();
            }

            // The query is trimmed once so that filtering and match scoring in Sort use the same
            // text.
            var query = (searchQuery ?? string.Empty).Trim();
            return Sort(
                songs.Where(song =>
                    (!favoritesOnly || song.IsFavorite)
                    && MatchesLevel(song, levelFilter)
                    && MatchesSearch(song, query)),
                query,
                sortMode)
                .ToList();
        }

        /// <summary>
        /// Multi-select variant: a song passes the level test if it matches any of the selected
        /// filters.
        /// </summary>
        public static List<SongLibraryEntry> Apply(
            IReadOnlyList<SongLibraryEntry> songs,
            string searchQuery,
            IReadOnlyCollection<string> levelFilters,
            SongSortMode sortMode,
            bool favoritesOnly = false)
        {
            if (songs == null)
            {
                return new List<SongLibraryEntry>();
            }

            var query = (searchQuery ?? string.Empty).Trim();
            // A null or empty selection means no level restriction. The set ignores case, so the
            // Contains checks in MatchesAnyLevel match labels whatever their casing.
            var selectedLevels = levelFilters == null || levelFilters.Count == 0
                ? null
                : new HashSet<string>(levelFilters, StringComparer.OrdinalIgnoreCase);

            return Sort(
                songs.Where(song =>
                    (!favoritesOnly || song.IsFavorite)
                    && MatchesAnyLevel(song, selectedLevels)
                    && MatchesSearch(song, query)),
                query,
                sortMode)
                .ToList();
        }

        /// <summary>
        /// Any mode without its own case gets the ascending label, which matches the default branch
        /// in Sort.
        /// </summary>
        public static string SortLabel(SongSortMode sortMode)
        {
            switch (sortMode)
            {
                case SongSortMode.DifficultyDescending:
                    return "DIFFICULTY ↓";
                case SongSortMode.Title:
                    return "TITLE A–Z";
                case SongSortMode.FavoritesFirst:
                    return "FAVORITES FIRST";
                default:
                    return "DIFFICULTY ↑";
            }
        }

        /// <summary>
        /// A blank filter or ALL CHARTS accepts every song, and RECOMMENDED accepts exactly the
        /// labels LEVEL 14 and LEVEL 15. UNRANKED accepts blank labels, and any other filter needs
        /// a label equal to it, ignoring case.
        /// </summary>
        private static bool MatchesLevel(SongLibraryEntry song, string levelFilter)
        {
            if (string.IsNullOrWhiteSpace(levelFilter)
                || string.Equals(levelFilter, AllLevelsFilter, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var songLevel = song.CompactDifficultyLabel ?? string.Empty;
            if (string.Equals(levelFilter, RecommendedFilter, StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(songLevel, "LEVEL 14", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(songLevel, "LEVEL 15", StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(levelFilter, UnrankedFilter, StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(songLevel);
            }

            return string.Equals(songLevel, levelFilter, StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchesAnyLevel(SongLibraryEntry song, ISet<string> levelFilters)
        {
            // An empty selection, or one that contains ALL CHARTS in any casing, lets every song
            // through.
            if (levelFilters == null
                || levelFilters.Count == 0
                || levelFilters.Contains(AllLevelsFilter))
            {
                return true;
            }

            var songLevel = song.CompactDifficultyLabel ?? string.Empty;
            // A labelled song matches its own label, or RecommendedFilter when its label is one of
            // the recommended levels. Only unlabelled songs can match UnrankedFilter.
            if (!string.IsNullOrWhiteSpace(songLevel))
            {
                return levelFilters.Contains(songLevel)
                    || (levelFilters.Contains(RecommendedFilter) && MatchesLevel(song, RecommendedFilter));
            }

            // An unlabelled song passes only when UNRANKED is selected.
            return levelFilters.Contains(UnrankedFilter);
        }

        private static bool MatchesSearch(SongLibraryEntry song, string query)
        {
            return SongSearchIndexer.Matches(song, query);
        }

        private static IOrderedEnumerable<SongLibraryEntry> Sort(
            IEnumerable<SongLibraryEntry> songs,
            string query,
            SongSortMode sortMode)
        {
            // With a blank query every score is 0, so the mode's tiebreaks alone decide the order.
            // LINQ ordering is stable, so songs that tie on every key keep their input order.
            var scored = songs.OrderByDescending(song =>
                string.IsNullOrWhiteSpace(query)
                    ? 0
                    : SongSearchIndexer.CalculateMatchScore(song, query));
            switch (sortMode)
            {
                // Only the sort index is reversed here. DifficultyGroup stays ascending, so
                // catalog-rated songs still come before metadata-only and unrated ones.
                case SongSortMode.DifficultyDescending:
                    return scored
                        .ThenBy(DifficultyGroup)
                        .ThenByDescending(song => song.DifficultySortIndex)
                        .ThenBy(song => song.DisplayTitle, StringComparer.OrdinalIgnoreCase);
                case SongSortMode.Title:
                    return scored
                        .ThenBy(song => song.DisplayTitle, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(song => song.DisplayArtist, StringComparer.OrdinalIgnoreCase);
                case SongSortMode.FavoritesFirst:
                    return scored
                        .ThenByDescending(song => song.IsFavorite)
                        .ThenBy(DifficultyGroup)
                        .ThenBy(song => song.DifficultySortIndex)
                        .ThenBy(song => song.DisplayTitle, StringComparer.OrdinalIgnoreCase);
                default:
                    return scored
                        .ThenBy(DifficultyGroup)
                        .ThenBy(song => song.DifficultySortIndex)
                        .ThenBy(song => song.DisplayTitle, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A null song, or one without catalog difficulty whose Metadata or PlayLevel is missing or
        /// not positive, lands in group 2. For example, a song with no catalog difficulty and
        /// PlayLevel 7 gets group 1.
        /// </summary>
        private static int DifficultyGroup(SongLibraryEntry song)
        {
            if (song?.HasCatalogDifficulty == true)
            {
                return 0;
            }

            return song?.Metadata?.PlayLevel > 0 ? 1 : 2;
        }
    }
}
