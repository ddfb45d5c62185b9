using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ProjectQuint.Library
{
    /// <summary>
    /// Extra search words for songs, read from the bundled alias list and then from the player's
    /// own alias file, whose entries are added to the bundled ones. An entry names its songs by a
    /// chart hash (MD5 or SHA-256) or by title, and lists the aliases that search should also find
    /// them by, for example a romanized title.
    /// </summary>
    public sealed class SearchAliasIndex
    {
        private readonly Dictionary<string, List<string>> _byHash;
        private readonly Dictionary<string, List<string>> _byTitle;

        private SearchAliasIndex(Dictionary<string, List<string>> byHash, Dictionary<string, List<string>> byTitle)
        {
            _byHash = byHash;
            _byTitle = byTitle;
        }

        public static SearchAliasIndex Empty { get; } = new SearchAliasIndex(
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, List<string>>(StringComparer.Ordinal));

        /// <summary>
        /// A missing, blank or unreadable source adds nothing; it is logged and the other source
        /// still loads.
        /// </summary>
        public static SearchAliasIndex Load(string bundledJson, string userPath)
        {
            var byHash = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var byTitle = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            AddDocument(bundledJson, "bundled search aliases", byHash, byTitle);
            if (!string.IsNullOrWhiteSpace(userPath) && File.Exists(userPath))
            {
                try
                {
                    AddDocument(File.ReadAllText(userPath), userPath, byHash, byTitle);
                }
                catch (Exception error)
                {
                    Debug.LogWarning($"[ProjectQuint Library] Could not read search aliases '{userPath}': {error.Message}");
                }
            }
            return byHash.Count == 0 && byTitle.Count == 0 ? Empty : new SearchAliasIndex(byHash, byTitle);
        }

        /// <summary>
        /// Every alias of the song: those listed under its MD5 or SHA-256 and those listed under its
        /// title (with or without its subtitle), each once.
        /// </summary>
        public IReadOnlyList<string> AliasesFor(SongLibraryEntry song)
        {
            if (song == null || (_byHash.Count == 0 && _byTitle.Count == 0))
            {
                return Array.Empty<string>();
            }

            var aliases = new List<string>();
            Collect(_byHash, song.Metadata?.Md5?.Trim(), aliases);
            Collect(_byHash, song.Metadata?.Sha256?.Trim(), aliases);
            Collect(_byTitle, NormalizeTitle(song.DisplayTitle), aliases);
            Collect(_byTitle, NormalizeTitle(song.Metadata?.Title), aliases);
            return aliases.Distinct(StringComparer.Ordinal).ToArray();
        }

        private static void Collect(Dictionary<string, List<string>> map, string key, List<string> aliases)
        {
            if (!string.IsNullOrEmpty(key) && map.TryGetValue(key, out List<string> found))
            {
                aliases.AddRange(found);
            }
        }

        private static void AddDocument(
            string json,
            string label,
            Dictionary<string, List<string>> byHash,
            Dictionary<string, List<string>> byTitle)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            SearchAliasDocument document;
            try
            {
                document = JsonUtility.FromJson<SearchAliasDocument>(json);
            }
            catch (Exception error)
            {
                Debug.LogWarning($"[ProjectQuint Library] Could not parse {label}: {error.Message}");
                return;
            }

            foreach (SearchAliasEntry entry in document?.Entries ?? Array.Empty<SearchAliasEntry>())
            {
                string[] aliases = (entry?.Aliases ?? Array.Empty<string>())
                    .Where(alias => !string.IsNullOrWhiteSpace(alias))
                    .Select(alias => alias.Trim())
                    .ToArray();
                if (aliases.Length == 0)
                {
                    continue;
                }

                Add(byHash, entry.Hash?.Trim(), aliases);
                Add(byTitle, NormalizeTitle(entry.Title), aliases);
            }
        }

        private static void Add(Dictionary<string, List<string>> map, string key, string[] aliases)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            if (!map.TryGetValue(key, out List<string> list))
            {
                list = new List<string>();
                map.Add(key, list);
            }
            list.AddRange(aliases);
        }

        /// <summary>
        /// Titles match after NFKC folding, lower-casing and trimming, so full-width and half-width
        /// spellings name the same song.
        /// </summary>
        private static string NormalizeTitle(string title)
        {
            return string.IsNullOrWhiteSpace(title)
                ? string.Empty
                : title.Normalize(NormalizationForm.FormKC).Trim().ToLowerInvariant();
        }

        [Serializable]
        private sealed class SearchAliasDocument
        {
            public int SchemaVersion = 1;
            public SearchAliasEntry[] Entries;
        }

        [Serializable]
        private sealed class SearchAliasEntry
        {
            public string Hash;
            public string Title;
            public string[] Aliases;
        }
    }
}
