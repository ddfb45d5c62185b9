using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ProjectQuint.Persistence;

namespace ProjectQuint.Library
{
    [Serializable]
    internal sealed class BmsDifficultyTableRegistryDocument
    {
        public int SchemaVersion = 1;
        public string ActiveTableId = string.Empty;
        public List<BmsDifficultyTableDefinition> Tables = new List<BmsDifficultyTableDefinition>();
    }

    /// <summary>
    /// The global difficulty tables (registry.json under the difficulty table root), shared by
    /// every pack. Each table caches its header and data in a folder named by its id. Every change
    /// is saved at once.
    /// </summary>
    internal sealed class BmsDifficultyTableRegistry
    {
        private readonly AtomicJsonFile<BmsDifficultyTableRegistryDocument> _file;
        private readonly List<BmsDifficultyTableDefinition> _tables = new List<BmsDifficultyTableDefinition>();
        private readonly string _root;
        private string _activeTableId = string.Empty;

        public BmsDifficultyTableRegistry(string path = null, Action<string> logWarning = null)
        {
            string registryPath = Path.GetFullPath(path ?? PersistencePaths.DifficultyTableRegistry);
            _root = Path.GetDirectoryName(registryPath) ?? PersistencePaths.DifficultyTableRoot;
            _file = new AtomicJsonFile<BmsDifficultyTableRegistryDocument>(
                registryPath,
                document => document != null && document.SchemaVersion == 1 && document.Tables != null,
                logWarning ?? (message => UnityEngine.Debug.LogWarning(message)));
            Load();
        }

        public IReadOnlyList<BmsDifficultyTableDefinition> Tables => _tables;
        public BmsDifficultyTableDefinition ActiveTable => Find(_activeTableId);

        public BmsDifficultyTableDefinition Find(string tableId)
        {
            string normalized = (tableId ?? string.Empty).Trim();
            return normalized.Length == 0
                ? null
                : _tables.Find(table => string.Equals(table.Id, normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// URLs compare trimmed, without a trailing slash, ignoring case.
        /// </summary>
        public BmsDifficultyTableDefinition FindByUrl(string headerUrl)
        {
            string normalized = BmsDifficultyTableIndex.NormalizeUrl(headerUrl);
            return normalized.Length == 0
                ? null
                : _tables.Find(table => string.Equals(
                    BmsDifficultyTableIndex.NormalizeUrl(table.HeaderUrl), normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Registering a URL that is already registered returns that table (taking a new display
        /// name if one is given). A new table takes the id of the preset with that URL, else the
        /// code name, else one derived from the URL; its display name falls back to the preset's
        /// name, then to the URL's host.
        /// </summary>
        public BmsDifficultyTableDefinition Register(string headerUrl, string displayName = null, string codeName = null, bool activate = false)
        {
            string url = (headerUrl ?? string.Empty).Trim();
            if (url.Length == 0)
            {
                throw new ArgumentException("A difficulty table URL is required.", nameof(headerUrl));
            }

            BmsDifficultyTableDefinition table = FindByUrl(url);
            if (table == null)
            {
                BmsDifficultyTablePreset? preset = BmsDifficultyTableIndex.FindPreset(null, url);
                string id = NormalizeId(preset?.Id ?? codeName);
                if (id.Length == 0 || Find(id) != null)
                {
                    id = BuildUrlId(url);
                }
                table = new BmsDifficultyTableDefinition
                {
                    Id = id,
                    DisplayName = !string.IsNullOrWhiteSpace(displayName)
                        ? displayName.Trim()
                        : preset?.DisplayName ?? HostOf(url),
                    HeaderUrl = url
                };
                _tables.Add(table);
            }
            else if (!string.IsNullOrWhiteSpace(displayName))
            {
                table.DisplayName = displayName.Trim();
            }

            if (activate)
            {
                _activeTableId = table.Id;
            }
            Save();
            return table;
        }

        public bool Remove(string tableId)
        {
            BmsDifficultyTableDefinition table = Find(tableId);
            if (table == null)
            {
                return false;
            }
            _tables.Remove(table);
            if (string.Equals(_activeTableId, table.Id, StringComparison.OrdinalIgnoreCase))
            {
                _activeTableId = string.Empty;
            }
            Save();
            return true;
        }

        /// <summary>
        /// Takes the name read from a table's header; a blank name or an unknown id changes
        /// nothing.
        /// </summary>
        public void UpdateDisplayName(string tableId, string displayName)
        {
            BmsDifficultyTableDefinition table = Find(tableId);
            string name = (displayName ?? string.Empty).Trim();
            if (table == null || name.Length == 0 || string.Equals(table.DisplayName, name, StringComparison.Ordinal))
            {
                return;
            }
            table.DisplayName = name;
            Save();
        }

        public void ClearSelection()
        {
            if (_activeTableId.Length == 0)
            {
                return;
            }
            _activeTableId = string.Empty;
            Save();
        }

        /// <summary>
        /// Turns the table URLs that older builds kept on each pack into global tables, and
        /// remembers each pack's id as a legacy provider id of its table. The active pack's table
        /// becomes the active table. Returns how many tables were created.
        /// </summary>
        public int MigrateLegacyPackTables(IReadOnlyList<BmsPackDefinition> packs, string activePackId)
        {
            int created = 0;
            bool changed = false;
            foreach (BmsPackDefinition pack in packs ?? Array.Empty<BmsPackDefinition>())
            {
                if (pack == null || string.IsNullOrWhiteSpace(pack.DifficultyTableUrl))
                {
                    continue;
                }

                BmsDifficultyTableDefinition table = FindByUrl(pack.DifficultyTableUrl);
                if (table == null)
                {
                    table = Register(pack.DifficultyTableUrl);
                    created++;
                }

                table.LegacyProviderIds ??= new List<string>();
                if (!string.IsNullOrWhiteSpace(pack.Id)
                    && !table.LegacyProviderIds.Exists(id => string.Equals(id, pack.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    table.LegacyProviderIds.Add(pack.Id);
                    changed = true;
                }

                if (string.Equals(pack.Id, activePackId, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(_activeTableId, table.Id, StringComparison.OrdinalIgnoreCase))
                {
                    _activeTableId = table.Id;
                    changed = true;
                }
            }

            if (changed)
            {
                Save();
            }
            return created;
        }

        /// <summary>
        /// Maps every legacy provider id (ignoring case) to the table that now stands for it.
        /// </summary>
        public IReadOnlyDictionary<string, BmsDifficultyTableDefinition> BuildLegacyProviderMap()
        {
            var map = new Dictionary<string, BmsDifficultyTableDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (BmsDifficultyTableDefinition table in _tables)
            {
                foreach (string legacyId in table.LegacyProviderIds ?? new List<string>())
                {
                    if (!string.IsNullOrWhiteSpace(legacyId))
                    {
                        map[legacyId.Trim()] = table;
                    }
                }
            }
            return map;
        }

        public string HeaderCachePathFor(BmsDifficultyTableDefinition table)
        {
            return Path.Combine(CacheDirectoryFor(table), "header.json");
        }

        public string DataCachePathFor(BmsDifficultyTableDefinition table)
        {
            return Path.Combine(CacheDirectoryFor(table), "data.json");
        }

        private string CacheDirectoryFor(BmsDifficultyTableDefinition table)
        {
            string id = NormalizeId(table?.Id);
            if (id.Length == 0)
            {
                throw new ArgumentNullException(nameof(table));
            }
            return Path.Combine(_root, id);
        }

        /// <summary>
        /// Tables without an id or URL are dropped; ids are normalized as Register makes them.
        /// </summary>
        private void Load()
        {
            _tables.Clear();
            if (!_file.TryLoad(out BmsDifficultyTableRegistryDocument document, out _))
            {
                return;
            }

            foreach (BmsDifficultyTableDefinition table in document.Tables)
            {
                string id = NormalizeId(table?.Id);
                if (id.Length == 0 || string.IsNullOrWhiteSpace(table.HeaderUrl) || Find(id) != null)
                {
                    continue;
                }
                table.Id = id;
                table.DisplayName = string.IsNullOrWhiteSpace(table.DisplayName) ? id : table.DisplayName.Trim();
                table.LegacyProviderIds ??= new List<string>();
                _tables.Add(table);
            }
            _activeTableId = Find(document.ActiveTableId)?.Id ?? string.Empty;
        }

        private void Save()
        {
            _file.Save(new BmsDifficultyTableRegistryDocument
            {
                ActiveTableId = _activeTableId,
                Tables = new List<BmsDifficultyTableDefinition>(_tables)
            });
        }

        /// <summary>
        /// Lower case letters, digits, '-' and '_' only, so an id is always a safe folder name.
        /// </summary>
        private static string NormalizeId(string id)
        {
            var builder = new StringBuilder();
            foreach (char character in (id ?? string.Empty).Trim().ToLowerInvariant())
            {
                if ((character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') || character == '-' || character == '_')
                {
                    builder.Append(character);
                }
            }
            return builder.ToString();
        }

        private static string BuildUrlId(string url)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(BmsDifficultyTableIndex.NormalizeUrl(url).ToLowerInvariant()));
            return "table-" + Convert.ToHexString(hash, 0, 6).ToLowerInvariant();
        }

        private static string HostOf(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && !string.IsNullOrWhiteSpace(uri.Host)
                ? uri.Host
                : url;
        }
    }
}
