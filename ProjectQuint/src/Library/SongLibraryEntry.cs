using System;
using ProjectQuint.Core.Analysis;
using ProjectQuint.Core.Bms;

namespace ProjectQuint.Library
{
    /// <summary>
    /// The library's row for one chart: what the scanner read from the file, plus the table
    /// annotation, best record, lamp and favourite flag that are attached to it later.
    /// </summary>
    public sealed class SongLibraryEntry
    {
        public string ChartPath { get; set; } = string.Empty;
        public string PackId { get; set; } = string.Empty;
        /// <summary>
        /// The declared relative image name chosen by the scanner, or empty.
        /// </summary>
        public string ThumbnailFile { get; set; } = string.Empty;
        public BmsMetadata Metadata { get; set; }
        public double DurationSeconds { get; set; }
        /// <summary>
        /// True when the duration stands in from the feature vector instead of a real length.
        /// </summary>
        public bool DurationIsEstimated { get; set; }
        public ChartFeatureVector Features { get; set; }
        public string FeatureAnalysisError { get; set; } = string.Empty;
        public ChartCatalogAnnotation Catalog { get; set; } = new ChartCatalogAnnotation();
        public SongPlayRecord BestRecord { get; set; }
        public SongClearLamp ClearLamp { get; set; }
        public bool IsFavorite { get; set; }

        public bool HasCatalogDifficulty => Catalog?.HasDifficulty == true;

        /// <summary>
        /// A table's title override wins; otherwise the chart's title, followed by its subtitle
        /// when it has one.
        /// </summary>
        public string DisplayTitle
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Catalog?.TitleOverride))
                {
                    return Catalog.TitleOverride.Trim();
                }

                string title = Metadata?.Title?.Trim() ?? string.Empty;
                string subtitle = Metadata?.Subtitle?.Trim() ?? string.Empty;
                if (title.Length == 0)
                {
                    title = System.IO.Path.GetFileNameWithoutExtension(ChartPath ?? string.Empty);
                }
                return subtitle.Length == 0 ? title : title + " " + subtitle;
            }
        }

        public string DisplayArtist => !string.IsNullOrWhiteSpace(Catalog?.ArtistOverride)
            ? Catalog.ArtistOverride.Trim()
            : Metadata?.Artist?.Trim() ?? string.Empty;

        /// <summary>
        /// The table's label when the chart is in the active table, else "LEVEL n" from a positive
        /// #PLAYLEVEL, else empty (unranked).
        /// </summary>
        public string DifficultyLabel => HasCatalogDifficulty
            ? Catalog.DifficultyLabel
            : Metadata?.PlayLevel > 0 ? "LEVEL " + Metadata.PlayLevel : string.Empty;

        /// <summary>
        /// The difficulty label trimmed, with inner runs of white space folded to one space, so
        /// filters group "LEVEL  14" and "LEVEL 14" together.
        /// </summary>
        public string CompactDifficultyLabel => string.Join(
            " ",
            (DifficultyLabel ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// Where the difficulty comes from: the table's name, "BMS" for a chart's own level, or
        /// "UNRANKED".
        /// </summary>
        public string DifficultySourceLabel => HasCatalogDifficulty
            ? (string.IsNullOrWhiteSpace(Catalog.ProviderDisplayName) ? Catalog.ProviderId : Catalog.ProviderDisplayName)
            : Metadata?.PlayLevel > 0 ? "BMS" : "UNRANKED";

        /// <summary>
        /// Table order for annotated charts, the play level for leveled ones, and int.MaxValue
        /// (last) for the rest.
        /// </summary>
        public int DifficultySortIndex => HasCatalogDifficulty
            ? Catalog.DifficultySortIndex
            : Metadata?.PlayLevel > 0 ? Metadata.PlayLevel : int.MaxValue;

        /// <summary>
        /// A table's key count override from 4 to 7 wins over the key count the chart was parsed
        /// with; 0 when there is no metadata.
        /// </summary>
        public int EffectiveKeyCount => Catalog != null && Catalog.KeyCountOverride >= 4 && Catalog.KeyCountOverride <= 7
            ? Catalog.KeyCountOverride
            : Metadata?.KeyCount ?? 0;
    }
}
