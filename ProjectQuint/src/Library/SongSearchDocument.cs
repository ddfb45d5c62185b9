/*
 * Holds a song's search tokens by source field plus CombinedIndex. That index holds every token
 * across the fields, with exact duplicates removed, sorted ordinally and joined with newlines.
 * Null arrays become empty, so Empty has an empty CombinedIndex.
 */
using System;
using System.Linq;

namespace ProjectQuint.Library
{
    internal sealed class SongSearchDocument
    {
        public SongSearchDocument(string[] title, string[] artist, string[] fileName, string[] aliases)
        {
            Title = title ?? Array.Empty<string>();
            Artist = artist ?? Array.Empty<string>();
            FileName = fileName ?? Array.Empty<string>();
            Aliases = aliases ?? Array.Empty<string>();
            // Deduplication and sorting are case-sensitive, so tokens that differ only in case
            // both stay.
            CombinedIndex = string.Join("\n", Title
                .Concat(Artist)
                .Concat(FileName)
                .Concat(Aliases)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(token => token, StringComparer.Ordinal));
        }

        public string[] Title { get; }
        public string[] Artist { get; }
        public string[] FileName { get; }
        public string[] Aliases { get; }
        public string CombinedIndex { get; }

        public static SongSearchDocument Empty { get; } = new SongSearchDocument(
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>());
    }
}
