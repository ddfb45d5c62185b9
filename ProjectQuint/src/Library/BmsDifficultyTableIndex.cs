/*
 * Turns a BMS difficulty table into a lookup from chart hash to catalog entry. LoadOnline fetches
 * the header through ExternalJsonDataSource and follows one bmstable meta link when the header
 * address returns an HTML page. It then fetches the data URL, resolved against the header's final
 * address. When no usable header arrives, it falls back to LoadLocal, which parses the cached
 * header and data files. ParseHeader and ParseData turn the text into a TableHeader and into
 * entries keyed by md5 and sha256. Both loaders replace a missing index with an empty one and copy
 * the result's origin onto it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ProjectQuint.Library
{
    /// <summary>
    /// A BMS difficulty table (a header JSON naming the table, its level symbol and its data URL,
    /// and a data JSON array of charts with md5/sha256 and level) as a chart catalog. Charts are
    /// found by either hash, ignoring case.
    /// </summary>
    public sealed class BmsDifficultyTableIndex : IChartCatalog
    {
        /// <summary>
        /// FindPreset scans these in array order, so the first preset whose id or header URL
        /// matches is returned.
        /// </summary>
        public static readonly BmsDifficultyTablePreset[] Presets =
        {
            new BmsDifficultyTablePreset("aery", "AERY", "https://table-host.example/table/aery/header.json", 5, true),
            new BmsDifficultyTablePreset("4ue", "4UE", "https://table-host.example/table/4ue/header.json", 4, false),
            new BmsDifficultyTablePreset("6ue", "6UE", "https://table-host.example/table/6ue/header.json", 6, false)
        };

        /// <summary>
        /// Matches a meta tag whose name attribute, in either quote style and any case, is bmstable
        /// and comes before content, and captures the content value.
        /// </summary>
        private static readonly Regex BmsTableMeta = new Regex(
            "<meta[^>]*name\\s*=\\s*[\"']bmstable[\"'][^>]*content\\s*=\\s*[\"']([^\"']+)[\"']",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Keys are trimmed hashes compared without case, so an md5 or sha256 in any case finds the
        /// same entry.
        /// </summary>
        private readonly Dictionary<string, ChartCatalogEntry> _entries;

        private BmsDifficultyTableIndex(string providerId, string displayName, Dictionary<string, ChartCatalogEntry> entries)
        {
            // A blank id becomes "bmstable", and a blank display name falls back to the uppercased
            // id, e.g. "BMSTABLE".
            ProviderId = NormalizeId(providerId);
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? ProviderId.ToUpperInvariant() : displayName.Trim();
            // A null dictionary is replaced by an empty case-insensitive one, so TryGet always has
            // something to search.
            _entries = entries ?? new Dictionary<string, ChartCatalogEntry>(StringComparer.OrdinalIgnoreCase);
        }

        public string ProviderId { get; }
        public string DisplayName { get; }
        /// <summary>
        /// Set by LoadLocal and LoadOnline after construction, from the result's origin.
        /// </summary>
        public ExternalDataOrigin Origin { get; private set; }
        public int Count => _entries.Count;

        public bool TryGet(string chartHash, out ChartCatalogEntry entry)
        {
            // A null hash searches for the empty string, and surrounding spaces are trimmed before
            // the lookup.
            return _entries.TryGetValue((chartHash ?? string.Empty).Trim(), out entry);
        }

        /// <summary>
        /// Matches a preset by id (trimmed, any case) or by header URL; null when neither matches.
        /// </summary>
        public static BmsDifficultyTablePreset? FindPreset(string id, string headerUrl = null)
        {
            // The length checks stop an empty id or URL from matching anything. Because of the
            // trimming, "AERY " matches the id "aery", and a header URL with a trailing slash
            // matches one without.
            string normalizedId = (id ?? string.Empty).Trim();
            string normalizedUrl = NormalizeUrl(headerUrl);
            foreach (BmsDifficultyTablePreset preset in Presets)
            {
                if ((normalizedId.Length > 0 && string.Equals(preset.Id, normalizedId, StringComparison.OrdinalIgnoreCase))
                    || (normalizedUrl.Length > 0 && string.Equals(NormalizeUrl(preset.HeaderUrl), normalizedUrl, StringComparison.OrdinalIgnoreCase)))
                {
                    return preset;
                }
            }
            return null;
        }

        internal static string NormalizeUrl(string url)
        {
            // Trims whitespace and then every trailing slash, so "x//" and "x" compare equal.
            return (url ?? string.Empty).Trim().TrimEnd('/');
        }

        /// <summary>
        /// Reads the cached header (for the table name) and the cached data. Data is never null:
        /// nothing usable gives an empty index.
        /// </summary>
        internal static ExternalDataResult<BmsDifficultyTableIndex> LoadLocal(string tableId, string headerCachePath, string dataCachePath)
        {
            // The cached header supplies only the name and symbol. When it is missing or
            // unreadable, the name is empty and labels are just the level.
            TableHeader header = ReadCachedHeader(headerCachePath);
            string displayName = header?.name ?? string.Empty;
            ExternalDataResult<BmsDifficultyTableIndex> result = ExternalJsonDataSource.LoadLocal(
                DisplayLabel(tableId, displayName),
                dataCachePath,
                string.Empty,
                json => ParseData(tableId, displayName, header?.symbol, json));
            // A missing or unparsable data cache still yields an index, empty but never null.
            result.Data = result.Data ?? Empty(tableId, displayName);
            result.Data.Origin = result.Origin;
            return result;
        }

        /// <summary>
        /// Downloads the header (following a page's bmstable meta tag), then the data it names,
        /// caching both. Without a usable header it falls back to the local caches.
        /// </summary>
        internal static IEnumerator LoadOnline(
            string tableId,
            string headerUrl,
            string headerCachePath,
            string dataCachePath,
            Action<ExternalDataResult<BmsDifficultyTableIndex>> completed)
        {
            // Tracks where the header actually came from, so a relative data_url resolves against
            // the page link's target rather than the first address.
            string resolvedHeaderUrl = headerUrl;
            ExternalDataResult<TableHeader> headerResult = null;
            yield return ExternalJsonDataSource.LoadOnline(
                DisplayLabel(tableId, string.Empty) + " header",
                headerUrl,
                headerCachePath,
                string.Empty,
                ParseHeader,
                loaded => headerResult = loaded);

            // Only an HTML response sets PageLink. headerResult is cleared first, so a failed
            // second fetch leaves null instead of the page result.
            string pageLink = headerResult?.Data?.PageLink;
            if (!string.IsNullOrEmpty(pageLink))
            {
                resolvedHeaderUrl = ResolveRelative(headerUrl, pageLink);
                headerResult = null;
                yield return ExternalJsonDataSource.LoadOnline(
                    DisplayLabel(tableId, string.Empty) + " header",
                    resolvedHeaderUrl,
                    headerCachePath,
                    string.Empty,
                    ParseHeader,
                    loaded => headerResult = loaded);
            }

            TableHeader header = headerResult?.Data;
            // A header that is still a page link after the second fetch counts as unusable, so at
            // most one HTML hop is followed before falling back to the local caches.
            if (header == null || !string.IsNullOrEmpty(header.PageLink) || string.IsNullOrWhiteSpace(header.data_url))
            {
                ExternalDataResult<BmsDifficultyTableIndex> local = LoadLocal(tableId, headerCachePath, dataCachePath);
                local.Status = local.Status + "  //  table header unavailable";
                completed?.Invoke(local);
                yield break;
            }

            string displayName = header.name ?? string.Empty;
            // For example, a data_url of "score.json" fetched next to "header.json" resolves into
            // the same folder.
            yield return ExternalJsonDataSource.LoadOnline(
                DisplayLabel(tableId, displayName),
                ResolveRelative(resolvedHeaderUrl, header.data_url),
                dataCachePath,
                string.Empty,
                json => ParseData(tableId, displayName, header.symbol, json),
                result =>
                {
                    result.Data = result.Data ?? Empty(tableId, displayName);
                    result.Data.Origin = result.Origin;
                    completed?.Invoke(result);
                });
        }

        private static string DisplayLabel(string tableId, string displayName)
        {
            // A blank name gives the normalized id in capitals plus " table".
            return string.IsNullOrWhiteSpace(displayName) ? NormalizeId(tableId).ToUpperInvariant() + " table" : displayName.Trim();
        }

        private static TableHeader ReadCachedHeader(string headerCachePath)
        {
            try
            {
                // Any failure while reading or parsing the cached file is treated as having no
                // cached header.
                return !string.IsNullOrWhiteSpace(headerCachePath) && File.Exists(headerCachePath)
                    ? ParseHeader(File.ReadAllText(headerCachePath))
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// An HTML page is not a header; its bmstable meta link is returned in PageLink instead.
        /// JSON without a data_url is unusable (null).
        /// </summary>
        private static TableHeader ParseHeader(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            // HTML is recognised by the first non-blank character being '<'; the regex then
            // searches the untrimmed text.
            string trimmed = text.TrimStart();
            if (trimmed.StartsWith("<", StringComparison.Ordinal))
            {
                Match match = BmsTableMeta.Match(text);
                return match.Success ? new TableHeader { PageLink = match.Groups[1].Value.Trim() } : null;
            }
            // JsonUtility fills only the declared fields and ignores the rest.
            TableHeader header = JsonUtility.FromJson<TableHeader>(text);
            return header != null && !string.IsNullOrWhiteSpace(header.data_url) ? header : null;
        }

        /// <summary>
        /// Labels are the table symbol followed by the level, e.g. "★" and "12" give "★12". Whole
        /// number levels sort by their value; other levels sort after them in order of first
        /// appearance. Rows without any hash are skipped; an empty table is unusable (null).
        /// </summary>
        private static BmsDifficultyTableIndex ParseData(string tableId, string displayName, string symbol, string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            // The array is wrapped in an object because JsonUtility cannot parse a top-level JSON
            // array.
            TableDataWrapper wrapper = JsonUtility.FromJson<TableDataWrapper>("{\"items\":" + json + "}");
            if (wrapper?.items == null || wrapper.items.Length == 0)
                return null;

            var otherLevels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var entries = new Dictionary<string, ChartCatalogEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (TableDataEntry item in wrapper.items)
            {
                if (item == null || (string.IsNullOrWhiteSpace(item.md5) && string.IsNullOrWhiteSpace(item.sha256)))
                    continue;

                string level = (item.level ?? string.Empty).Trim();
                int sortIndex;
                // Whole numbers of zero or more sort by their value. Negative, non-numeric or
                // blank levels get 100000 plus their order of first appearance, matched without
                // case. For example, "?" first gives 100000, "X" next gives 100001, and a later
                // "x" reuses 100001.
                if (!int.TryParse(level, NumberStyles.Integer, CultureInfo.InvariantCulture, out sortIndex) || sortIndex < 0)
                {
                    if (!otherLevels.TryGetValue(level, out sortIndex))
                    {
                        sortIndex = 100000 + otherLevels.Count;
                        otherLevels[level] = sortIndex;
                    }
                }

                // The same entry object is stored under the md5 and the sha256 key.
                var entry = new ChartCatalogEntry
                {
                    DifficultyLabel = (symbol ?? string.Empty).Trim() + level,
                    DifficultyValue = level,
                    DifficultySortIndex = sortIndex,
                    TitleOverride = item.title ?? string.Empty,
                    ArtistOverride = item.artist ?? string.Empty
                };
                // A hash that appears on several rows keeps the entry from the last of them.
                if (!string.IsNullOrWhiteSpace(item.md5))
                    entries[item.md5.Trim()] = entry;
                if (!string.IsNullOrWhiteSpace(item.sha256))
                    entries[item.sha256.Trim()] = entry;
            }
            // When every row was skipped, the result is null, as for an empty array.
            return entries.Count > 0 ? new BmsDifficultyTableIndex(tableId, displayName, entries) : null;
        }

        private static BmsDifficultyTableIndex Empty(string tableId, string displayName)
        {
            return new BmsDifficultyTableIndex(tableId, displayName, new Dictionary<string, ChartCatalogEntry>(StringComparer.OrdinalIgnoreCase));
        }

        private static string ResolveRelative(string baseUrl, string link)
        {
            // An absolute link wins over the base; an unparsable base returns the link unchanged.
            return Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri baseUri) && Uri.TryCreate(baseUri, link, out Uri resolved)
                ? resolved.AbsoluteUri
                : link;
        }

        private static string NormalizeId(string id)
        {
            string normalized = (id ?? string.Empty).Trim().ToLowerInvariant();
            return normalized.Length == 0 ? "bmstable" : normalized;
        }

        [Serializable]
        private sealed class TableHeader
        {
            public string name;
            public string symbol;
            public string data_url;
            /// <summary>
            /// NonSerialized keeps JsonUtility from ever filling it; only ParseHeader sets it, for
            /// HTML pages.
            /// </summary>
            [NonSerialized] public string PageLink;
        }

        [Serializable]
        private sealed class TableDataWrapper
        {
            public TableDataEntry[] items;
        }

        [Serializable]
        private sealed class TableDataEntry
        {
            public string md5;
            public string sha256;
            public string level;
            public string title;
            public string artist;
        }
    }
}
