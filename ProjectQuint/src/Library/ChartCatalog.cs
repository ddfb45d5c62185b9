/*
 * Attaches difficulty-table data to song library entries. Apply resets each song's annotation,
 * then looks up the chart in an IChartCatalog by SHA-256 and, failing that, by MD5. A match is
 * copied into a ChartCatalogAnnotation together with the catalog's identity, a parsed chart
 * constant and a key count taken from the provider's table preset.
 */
using System;
using System.Collections.Generic;

namespace ProjectQuint.Library
{
    public sealed class ChartCatalogEntry
    {
        public string DifficultyLabel { get; set; } = string.Empty;
        public string DifficultyValue { get; set; } = string.Empty;
        public int DifficultySortIndex { get; set; } = int.MaxValue;
        public string TitleOverride { get; set; } = string.Empty;
        public string ArtistOverride { get; set; } = string.Empty;
    }

    public sealed class ChartCatalogAnnotation
    {
        public string ProviderId { get; set; } = string.Empty;
        public string ProviderDisplayName { get; set; } = string.Empty;
        public ExternalDataOrigin Origin { get; set; }
        public string DifficultyLabel { get; set; } = string.Empty;
        public string DifficultyValue { get; set; } = string.Empty;
        public double ChartConstant { get; set; }
        public int DifficultySortIndex { get; set; } = int.MaxValue;
        public string TitleOverride { get; set; } = string.Empty;
        public string ArtistOverride { get; set; } = string.Empty;
        public int KeyCountOverride { get; set; }
        /// <summary>
        /// A blank label means the song has no table difficulty, which is the state of every
        /// freshly reset annotation.
        /// </summary>
        public bool HasDifficulty => !string.IsNullOrWhiteSpace(DifficultyLabel);
    }

    public static class ChartCatalogAnnotator
    {
        /// <summary>
        /// Returns the number of songs that matched. Every non-null song first gets an empty
        /// annotation, so a song annotated by an earlier catalog but absent from this one ends up
        /// unannotated, as does every song when the catalog is null. The key count override applies
        /// to every matched song and is nonzero only when the provider preset's default lies
        /// between 4 and 7.
        /// </summary>
        public static int Apply(
            IReadOnlyList<SongLibraryEntry> songs,
            IChartCatalog catalog)
        {
            var annotated = 0;
            var tablePreset = catalog == null
                ? null
                : BmsDifficultyTableIndex.FindPreset(catalog.ProviderId);
            var forcedKeyCount = tablePreset.HasValue &&
                tablePreset.Value.DefaultKeyCount >= 4 &&
                tablePreset.Value.DefaultKeyCount <= 7
                    ? tablePreset.Value.DefaultKeyCount
                    : 0;
            foreach (var song in songs ?? Array.Empty<SongLibraryEntry>())
            {
                if (song == null)
                {
                    continue;
                }
                song.Catalog = new ChartCatalogAnnotation();
                var sha256 = song.Metadata?.Sha256;
                var md5 = song.Metadata?.Md5;
                if (catalog != null &&
                    TryGetByPreferredHash(catalog, sha256, md5, out var entry) &&
                    entry != null)
                {
                    song.Catalog = new ChartCatalogAnnotation
                    {
                        ProviderId = catalog.ProviderId,
                        ProviderDisplayName = catalog.DisplayName,
                        Origin = catalog.Origin,
                        DifficultyLabel = entry.DifficultyLabel ?? string.Empty,
                        DifficultyValue = entry.DifficultyValue ?? string.Empty,
                        ChartConstant = ResolveChartConstant(entry),
                        DifficultySortIndex = entry.DifficultySortIndex,
                        TitleOverride = entry.TitleOverride ?? string.Empty,
                        ArtistOverride = entry.ArtistOverride ?? string.Empty,
                        KeyCountOverride = forcedKeyCount
                    };
                    annotated++;
                }
            }
            return annotated;
        }

        /// <summary>
        /// Falls back to 0 when RatingRules cannot derive a constant from the entry's value or
        /// label.
        /// </summary>
        private static double ResolveChartConstant(ChartCatalogEntry entry)
        {
            return ProjectQuint.Core.Progression.RatingRules.TryResolveChartConstant(
                entry?.DifficultyValue,
                entry?.DifficultyLabel,
                out var parsed)
                    ? parsed
                    : 0d;
        }

        /// <summary>
        /// SHA-256 is tried first, and MD5 is used only when the SHA-256 is blank or not found. A
        /// blank hash is never passed to the catalog.
        /// </summary>
        private static bool TryGetByPreferredHash(
            IChartCatalog catalog,
            string sha256,
            string md5,
            out ChartCatalogEntry entry)
        {
            if (!string.IsNullOrWhiteSpace(sha256) && catalog.TryGet(sha256, out entry))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(md5) && catalog.TryGet(md5, out entry))
            {
                return true;
            }
            entry = null;
            return false;
        }
    }
}
