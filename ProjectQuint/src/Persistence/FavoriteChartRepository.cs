/*
 * Persists the favorite chart ids as a set of trimmed, lowercase strings in a JSON file that is
 * loaded on first use. Apply, IsFavorite and Toggle resolve each song's id through
 * ChartIdentityResolver and check it against the set. Toggle writes the whole sorted set after
 * each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Library;
using UnityEngine;

namespace ProjectQuint.Persistence
{
    [Serializable]
    internal sealed class FavoriteChartsDocument
    {
        /// <summary>
        /// The loader accepts only exactly this version, so a file with any other version loads as
        /// an empty set.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        public int SchemaVersion = CurrentSchemaVersion;
        public List<string> ChartIds = new List<string>();
    }

    internal sealed class FavoriteChartRepository
    {
        private static readonly Lazy<FavoriteChartRepository> SharedRepository =
            new Lazy<FavoriteChartRepository>(() => new FavoriteChartRepository());
        private readonly AtomicJsonFile<FavoriteChartsDocument> _file;
        /// <summary>
        /// Null until EnsureLoaded runs; Reload resets it so the file is read again.
        /// </summary>
        private HashSet<string> _chartIds;

        public FavoriteChartRepository(string path = null, Action<string> logWarning = null)
        {
            _file = new AtomicJsonFile<FavoriteChartsDocument>(
                path ?? PersistencePaths.Favorites,
                document => document != null &&
                            document.SchemaVersion == FavoriteChartsDocument.CurrentSchemaVersion &&
                            document.ChartIds != null,
                logWarning ?? (message => Debug.LogWarning(message)));
        }

        public static FavoriteChartRepository Shared => SharedRepository.Value;

        internal void Reload()
        {
            _chartIds = null;
        }

        internal int Count
        {
            get
            {
                EnsureLoaded();
                return _chartIds.Count;
            }
        }

        /// <summary>
        /// Sets IsFavorite to true or false on every non-null song, so stale flags are cleared too.
        /// A null list does nothing beyond loading.
        /// </summary>
        public void Apply(IReadOnlyList<SongLibraryEntry> songs)
        {
            EnsureLoaded();
            foreach (SongLibraryEntry song in songs ?? Array.Empty<SongLibraryEntry>())
            {
                if (song != null)
                {
                    song.IsFavorite = _chartIds.Contains(ResolveId(song));
                }
            }
        }

        public bool IsFavorite(SongLibraryEntry song)
        {
            if (song == null)
            {
                return false;
            }

            EnsureLoaded();
            return _chartIds.Contains(ResolveId(song));
        }

        public bool Toggle(SongLibraryEntry song)
        {
            if (song == null)
            {
                return false;
            }

            EnsureLoaded();
            string id = ResolveId(song);
            // Add returns false when the id is already present, so in that case the id is removed
            // and the song becomes a non-favorite.
            bool favorite = _chartIds.Add(id);
            if (!favorite)
            {
                _chartIds.Remove(id);
            }

            song.IsFavorite = favorite;
            // Saves on every toggle and returns the new favorite state.
            Save();
            return favorite;
        }

        internal bool ContainsChartId(string chartId)
        {
            EnsureLoaded();
            // Input is trimmed and lowercased to match the stored form, and a blank id is never a
            // favorite.
            return !string.IsNullOrWhiteSpace(chartId) &&
                   _chartIds.Contains(chartId.Trim().ToLowerInvariant());
        }

        private void EnsureLoaded()
        {
            if (_chartIds != null)
            {
                return;
            }

            // The set is created before loading, so a missing or rejected file means no favorites
            // until Reload.
            _chartIds = new HashSet<string>(StringComparer.Ordinal);
            if (!_file.TryLoad(out FavoriteChartsDocument document, out _))
            {
                return;
            }

            foreach (string id in document.ChartIds)
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    _chartIds.Add(id.Trim().ToLowerInvariant());
                }
            }
        }

        private void Save()
        {
            _file.Save(new FavoriteChartsDocument
            {
                ChartIds = _chartIds.OrderBy(id => id, StringComparer.Ordinal).ToList()
            });
        }

        private static string ResolveId(SongLibraryEntry song)
        {
            return ChartIdentityResolver.Resolve(song).Value;
        }
    }
}
