using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace ProjectQuint.Library
{
    /// <summary>
    /// Search over the library: each song gets a SongSearchDocument of normalized tokens (title,
    /// artist, chart file and folder name). Text is normalized to NFKC and lower case and split
    /// on anything that is not a letter or digit, so "ＡＢＣ-Remix" matches "abc remix".
    /// </summary>
    public static class SongSearchIndexer
    {
        private static readonly ConditionalWeakTable<SongLibraryEntry, SongSearchDocument> Documents =
            new ConditionalWeakTable<SongLibraryEntry, SongSearchDocument>();

        /// <summary>
        /// Rebuilds the documents of the given songs, for example after a table annotation changed
        /// their display titles.
        /// </summary>
        public static void Rebuild(IReadOnlyList<SongLibraryEntry> songs, SearchAliasIndex aliases = null)
        {
            foreach (SongLibraryEntry song in songs ?? Array.Empty<SongLibraryEntry>())
            {
                if (song != null)
                {
                    Documents.AddOrUpdate(song, BuildDocument(song, aliases));
                }
            }
        }

        /// <summary>
        /// An empty query matches every song; otherwise every query token must occur in one of the
        /// song's tokens.
        /// </summary>
        public static bool Matches(SongLibraryEntry song, string query)
        {
            if (song == null)
            {
                return false;
            }
            string[] tokens = Tokenize(query);
            if (tokens.Length == 0)
            {
                return true;
            }
            SongSearchDocument document = DocumentFor(song);
            return tokens.All(token => document.CombinedIndex.Contains(token, StringComparison.Ordinal));
        }

        /// <summary>
        /// Higher is better. Per query token, a title hit counts most, then artist, alias and file
        /// name; an exact token beats a prefix, which beats a hit inside a token. A query equal to
        /// the whole title adds a bonus.
        /// </summary>
        public static int CalculateMatchScore(SongLibraryEntry song, string query)
        {
            if (song == null)
            {
                return 0;
            }
            string[] tokens = Tokenize(query);
            if (tokens.Length == 0)
            {
                return 0;
            }

            SongSearchDocument document = DocumentFor(song);
            int score = 0;
            foreach (string token in tokens)
            {
                score += FieldScore(document.Title, token, 100)
                    + FieldScore(document.Artist, token, 50)
                    + FieldScore(document.Aliases, token, 40)
                    + FieldScore(document.FileName, token, 10);
            }
            if (tokens.SequenceEqual(document.Title))
            {
                score += 500;
            }
            return score;
        }

        private static int FieldScore(string[] fieldTokens, string token, int weight)
        {
            int best = 0;
            foreach (string fieldToken in fieldTokens)
            {
                int value = string.Equals(fieldToken, token, StringComparison.Ordinal) ? weight * 3
                    : fieldToken.StartsWith(token, StringComparison.Ordinal) ? weight * 2
                    : fieldToken.Contains(token, StringComparison.Ordinal) ? weight
                    : 0;
                best = Math.Max(best, value);
            }
            return best;
        }

        private static SongSearchDocument DocumentFor(SongLibraryEntry song)
        {
            return Documents.GetValue(song, item => BuildDocument(item, null));
        }

        private static SongSearchDocument BuildDocument(SongLibraryEntry song, SearchAliasIndex aliases)
        {
            string chartPath = song.ChartPath ?? string.Empty;
            string folder = Path.GetFileName(Path.GetDirectoryName(chartPath) ?? string.Empty);
            return new SongSearchDocument(
                Tokenize(song.DisplayTitle),
                Tokenize(song.DisplayArtist + " " + song.Metadata?.SubArtist),
                Tokenize(Path.GetFileNameWithoutExtension(chartPath) + " " + folder),
                Tokenize(string.Join(" ", aliases?.AliasesFor(song) ?? Array.Empty<string>())));
        }

        private static string[] Tokenize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Array.Empty<string>();
            }

            string normalized = text.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
            var tokens = new List<string>();
            var current = new StringBuilder();
            foreach (char character in normalized)
            {
                if (char.IsLetterOrDigit(character))
                {
                    current.Append(character);
                }
                else if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
            }
            if (current.Length > 0)
            {
                tokens.Add(current.ToString());
            }
            return tokens.ToArray();
        }
    }
}
