/*
 * Loads the AERY difficulty table, a JSON array of chart entries, and serves it as a catalog keyed
 * by chart MD5. Both loaders go through ExternalJsonDataSource with ParseValidated as the parser.
 * Each swaps a null result for an empty index and copies the result's Origin onto it, and lookups
 * then go through TryGet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectQuint.Library
{
    public sealed class AeryTableIndex : IChartCatalog
    {
        public const string DataUrl = "https://table-host.example/table/aery/data.json";
        public string ProviderId => "aery";
        public string DisplayName => "AERY";
        public ExternalDataOrigin Origin { get; private set; }
        public int Count => _entries.Count;

        /// <summary>
        /// Keyed by trimmed MD5, case-insensitive.
        /// </summary>
        private readonly Dictionary<string, ChartCatalogEntry> _entries;
        private AeryTableIndex(Dictionary<string, ChartCatalogEntry> entries)
        {
            _entries = entries ?? new Dictionary<string, ChartCatalogEntry>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Trims the query before the case-insensitive lookup; a null hash is treated as empty.
        /// </summary>
        public bool TryGet(string chartHash, out ChartCatalogEntry entry)
        {
            return _entries.TryGetValue((chartHash ?? string.Empty).Trim(), out entry);
        }

        /// <summary>
        /// A label's position in this list is its difficulty sort order, so "LEVEL 15+" sorts
        /// between "LEVEL 15" and "LEVEL 16".
        /// </summary>
        private static readonly string[] LevelOrder =
        {
            "LEVEL 1", "LEVEL 2", "LEVEL 3", "LEVEL 4", "LEVEL 5",
            "LEVEL 6", "LEVEL 7", "LEVEL 8", "LEVEL 9", "LEVEL 10",
            "LEVEL 11", "LEVEL 12", "LEVEL 13",
            "LEVEL 14", "LEVEL 15", "LEVEL 15+",
            "LEVEL 16", "LEVEL 16+", "LEVEL 17", "LEVEL 17+",
            "LEVEL 18", "LEVEL 18+", "LEVEL 19", "LEVEL 19+", "LEVEL 20", "LEVEL 20+",
            "LEVEL 99", "LEVEL GIMMICK", "LEVEL SPECIAL",
            "LEVEL DUMMY", "OLD CHARTS"
        };

        [Serializable]
        private sealed class AeryTableWrapper
        {
            public AeryTableEntry[] items;
        }

        [Serializable]
        private sealed class AeryTableEntry
        {
            public string level;
            public string title;
            public string artist;
            public string md5;
        }
        internal static ExternalDataResult<AeryTableIndex> LoadLocal(string cachePath, string bundledJson)
        {
            ExternalDataResult<AeryTableIndex> result = ExternalJsonDataSource.LoadLocal(
                "AERY table",
                cachePath,
                bundledJson,
                ParseValidated);
            result.Data = result.Data ?? Empty();
            result.Data.Origin = result.Origin;
            return result;
        }

        internal static IEnumerator LoadOnline(string cachePath, string bundledJson, Action<ExternalDataResult<AeryTableIndex>> completed)
        {
            yield return ExternalJsonDataSource.LoadOnline(
                "AERY table",
                DataUrl,
                cachePath,
                bundledJson,
                ParseValidated,
                result =>
                {
                    result.Data = result.Data ?? Empty();
                    result.Data.Origin = result.Origin;
                    completed?.Invoke(result);
                });
        }

        internal static AeryTableIndex Parse(string json)
        {
            return ParseValidated(json) ?? Empty();
        }

        private static AeryTableIndex ParseValidated(string json)
        {
            // JsonUtility cannot read a top-level array, so the raw array is wrapped as the items
            // field of an object before parsing.
            AeryTableWrapper wrapper = JsonUtility.FromJson<AeryTableWrapper>("{\"items\":" + json + "}");
            if (wrapper?.items == null || wrapper.items.Length == 0)
                return null;

            // Maps each level label to its position in LevelOrder, ignoring case: "level 3" gets
            // 2.
            var levelSortIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < LevelOrder.Length; index++)
                levelSortIndexes[LevelOrder[index]] = index;

            var entries = new Dictionary<string, ChartCatalogEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (AeryTableEntry item in wrapper.items)
            {
                // Entries without an MD5 cannot be looked up and are skipped; for a repeated MD5,
                // the later entry overwrites the earlier one.
                if (item == null || string.IsNullOrWhiteSpace(item.md5))
                    continue;

                string level = item.level ?? string.Empty;
                // Levels missing from LevelOrder get int.MaxValue, so they sort after every listed
                // level.
                entries[item.md5.Trim()] = new ChartCatalogEntry
                {
                    DifficultyLabel = level,
                    DifficultyValue = level,
                    DifficultySortIndex = levelSortIndexes.TryGetValue(level, out int sortIndex) ? sortIndex : int.MaxValue,
                    TitleOverride = item.title ?? string.Empty,
                    ArtistOverride = item.artist ?? string.Empty
                };
            }
            // Returns null when no entry had a usable hash; Parse and the loaders then use an
            // empty index.
            return entries.Count > 0 ? new AeryTableIndex(entries) : null;
        }

        private static AeryTableIndex Empty()
        {
            return new AeryTableIndex(new Dictionary<string, ChartCatalogEntry>(StringComparer.OrdinalIgnoreCase));
        }
    }
}
