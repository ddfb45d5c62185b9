/*
 * Keeps the persistent list of registered BMS packs and the active pack in a JSON document,
 * loading and normalizing it on construction and rewriting it after changes. Registration paths
 * (folder, extracted ZIP, legacy folder) build a candidate, derive its id by hashing the source
 * path, and upsert it through Register, which also makes it active. Mutators change the in-memory
 * pack objects and then Save, and most of them roll the change back when saving throws. Each pack
 * also owns a cached song index directory under the index root. Unregistering an extracted ZIP
 * pack moves its managed content aside first, so the removal can be undone if saving fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ProjectQuint.Persistence;

namespace ProjectQuint.Library
{
    internal sealed class BmsPackRegistry
    {
        /// <summary>
        /// Backing store written by Save; each save writes the whole pack list and the active id
        /// together.
        /// </summary>
        private readonly AtomicJsonFile<BmsPackRegistryDocument> _file;
        /// <summary>
        /// In-memory packs in registration order. This order is written to the file and decides
        /// which neighbour becomes active when the active pack is unregistered.
        /// </summary>
        private readonly List<BmsPackDefinition> _packs = new List<BmsPackDefinition>();
        /// <summary>
        /// Absolute root under which each pack's index directory is named by its id.
        /// </summary>
        private readonly string _packIndexRoot;
        /// <summary>
        /// Extracted content under this absolute root counts as managed, so unregistering such a
        /// pack deletes its files.
        /// </summary>
        private readonly string _legacyImportedPackRoot;
        /// <summary>
        /// Optional sink for non-fatal warnings; it may be null, so every call goes through
        /// ?.Invoke.
        /// </summary>
        private readonly Action<string> _logWarning;

        /// <summary>
        /// Each null argument falls back to its PersistencePaths default. Roots are made absolute
        /// once here, so later containment checks compare full paths.
        /// </summary>
        public BmsPackRegistry(
            string path = null,
            Action<string> logWarning = null,
            string packIndexRoot = null,
            string importedPackRoot = null)
        {
            _packIndexRoot = System.IO.Path.GetFullPath(packIndexRoot ?? PersistencePaths.PackIndexRoot);
            _legacyImportedPackRoot = System.IO.Path.GetFullPath(importedPackRoot ?? PersistencePaths.ImportedPackRoot);
            _logWarning = logWarning;
            // Validator: a loaded document is accepted only with schema version 1, 2 or 3 and a
            // non-null Packs list.
            _file = new AtomicJsonFile<BmsPackRegistryDocument>(
                path ?? PersistencePaths.PackRegistry,
                document => document != null &&
                    document.SchemaVersion >= 1 &&
                    document.SchemaVersion <= 3 &&
                    document.Packs != null,
                logWarning);
            // Loading here means Packs and ActivePackId are ready as soon as the object exists,
            // and a legacy-schema file may already be rewritten during construction.
            Load();
        }

        /// <summary>
        /// Live view of the internal list; its entries are the same objects the mutators change.
        /// </summary>
        public IReadOnlyList<BmsPackDefinition> Packs => _packs;
        public string ActivePackId { get; private set; } = string.Empty;
        /// <summary>
        /// Null when no pack is active, because Find returns null for an empty id.
        /// </summary>
        public BmsPackDefinition ActivePack => Find(ActivePackId);
        /// <summary>
        /// Cleared at the start of each Unregister of a known pack and set only when staged content
        /// could not be deleted, so it describes the most recent removal.
        /// </summary>
        public string LastRemovalWarning { get; private set; } = string.Empty;

        /// <summary>
        /// Validates the folder, then upserts a Folder pack whose id is the hash of the full folder
        /// path, so registering the same folder again updates the existing entry instead of adding
        /// one. chartPresenceVerified lets a caller that already scanned the folder skip the
        /// ContainsChart scan. The pack becomes active and the registry is saved; a key count
        /// outside 4 to 7 is stored as 0.
        /// </summary>
        public BmsPackDefinition RegisterFolder(
            string folderPath,
            string displayName = null,
            int forcedKeyCount = 0,
            bool chartPresenceVerified = false)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                throw new ArgumentException("A BMS pack folder is required.", nameof(folderPath));
            }

            var fullPath = System.IO.Path.GetFullPath(folderPath);
            if (!Directory.Exists(fullPath))
            {
                throw new DirectoryNotFoundException("BMS pack folder not found: " + fullPath);
            }
            if (!chartPresenceVerified && !BmsLibraryLocator.ContainsChart(fullPath))
            {
                throw new InvalidDataException("The selected folder does not contain BMS/BME/BML charts.");
            }

            return Register(new BmsPackDefinition
            {
                Id = BuildStableId(fullPath),
                DisplayName = ResolveDisplayName(displayName, fullPath),
                ContentRoot = fullPath,
                SourcePath = fullPath,
                SourceKind = BmsPackSourceKind.Folder,
                ForcedKeyCount = NormalizeForcedKeyCount(forcedKeyCount),
                AddedUtcTicks = DateTime.UtcNow.Ticks
            });
        }

        /// <summary>
        /// Registers content that was already extracted from a ZIP. The id is hashed from the ZIP
        /// path, not the extraction root, so re-registering the same archive updates one entry even
        /// when it was extracted elsewhere. The display name falls back to the ZIP file name
        /// without its extension. The extracted root is checked only by the chart scan, and the ZIP
        /// file itself must still exist.
        /// </summary>
        public BmsPackDefinition RegisterExtractedZip(
            string zipPath,
            string extractedRoot,
            string displayName = null,
            int forcedKeyCount = 0)
        {
            if (string.IsNullOrWhiteSpace(zipPath) || string.IsNullOrWhiteSpace(extractedRoot))
            {
                throw new ArgumentException("ZIP source and extracted content root are required.");
            }

            var fullZipPath = System.IO.Path.GetFullPath(zipPath);
            var fullContentRoot = System.IO.Path.GetFullPath(extractedRoot);
            if (!File.Exists(fullZipPath))
            {
                throw new FileNotFoundException("BMS pack ZIP not found.", fullZipPath);
            }
            if (!BmsLibraryLocator.ContainsChart(fullContentRoot))
            {
                throw new InvalidDataException("The extracted ZIP does not contain BMS/BME/BML charts.");
            }

            return Register(new BmsPackDefinition
            {
                Id = BuildStableId(fullZipPath),
                DisplayName = ResolveDisplayName(
                    displayName,
                    System.IO.Path.GetFileNameWithoutExtension(fullZipPath)),
                ContentRoot = fullContentRoot,
                SourcePath = fullZipPath,
                SourceKind = BmsPackSourceKind.ExtractedZip,
                ForcedKeyCount = NormalizeForcedKeyCount(forcedKeyCount),
                AddedUtcTicks = DateTime.UtcNow.Ticks
            });
        }

        /// <summary>
        /// Returns null for a blank or missing folder. A folder that is already registered is
        /// returned as is, without changing its data or the active pack. Otherwise it goes through
        /// RegisterFolder, which scans for charts, may throw, and makes the pack active.
        /// </summary>
        public BmsPackDefinition MigrateLegacyFolder(string legacyRoot)
        {
            if (string.IsNullOrWhiteSpace(legacyRoot) || !Directory.Exists(legacyRoot))
            {
                return null;
            }

            var id = BuildStableId(System.IO.Path.GetFullPath(legacyRoot));
            return Find(id) ?? RegisterFolder(legacyRoot);
        }

        /// <summary>
        /// Stores the pack's own id rather than the caller's spelling, since Find matches ids
        /// ignoring case.
        /// </summary>
        public void Select(string packId)
        {
            var pack = Find(packId);
            if (pack == null)
            {
                throw new ArgumentException("Unknown BMS pack.", nameof(packId));
            }

            ActivePackId = pack.Id;
            Save();
        }

        /// <summary>
        /// Returns false for an unknown id. Managed ZIP content is staged first, because that step
        /// may refuse and throw before anything in memory changes. The entry is then removed and,
        /// if it was active, the pack now at its index becomes active. If Save throws, the list,
        /// the active id and the staged content are restored and the exception is rethrown.
        /// </summary>
        public bool Unregister(string packId)
        {
            var pack = Find(packId);
            if (pack == null)
            {
                return false;
            }
            LastRemovalWarning = string.Empty;
            var stagedContentPath = StageOwnedExtractedContentForRemoval(pack);

            var removedIndex = _packs.IndexOf(pack);
            var previousActivePackId = ActivePackId;
            _packs.RemoveAt(removedIndex);
            if (string.Equals(previousActivePackId, pack.Id, StringComparison.OrdinalIgnoreCase))
            {
                // Example: with packs A, B, C, removing active B (index 1) activates C; removing
                // active C (index 2) leaves A, B and Math.Min(2, 1) activates B; removing the only
                // pack leaves no active pack.
                ActivePackId = _packs.Count == 0
                    ? string.Empty
                    : _packs[Math.Min(removedIndex, _packs.Count - 1)].Id;
            }

            try
            {
                Save();
            }
            catch
            {
                _packs.Insert(removedIndex, pack);
                ActivePackId = previousActivePackId;
                RestoreStagedOwnedContent(stagedContentPath, pack.ContentRoot);
                throw;
            }
            // Both deletions run only after the save has succeeded. They report failures as
            // warnings instead of throwing, so the removal stays committed even when files remain
            // on disk.
            TryDeletePackIndex(pack);
            DeleteStagedOwnedContent(stagedContentPath, pack);
            return true;
        }

        /// <summary>
        /// Trims the name and requires 1 to 80 characters after trimming; for example "  Insane
        /// Pack  " is stored as "Insane Pack". The old name is restored if saving fails.
        /// </summary>
        public BmsPackDefinition Rename(string packId, string displayName)
        {
            var pack = Find(packId);
            if (pack == null)
            {
                throw new ArgumentException("Unknown BMS pack.", nameof(packId));
            }

            var normalizedName = (displayName ?? string.Empty).Trim();
            if (normalizedName.Length == 0)
            {
                throw new ArgumentException("A pack display name is required.", nameof(displayName));
            }
            if (normalizedName.Length > 80)
            {
                throw new ArgumentException("A pack display name cannot exceed 80 characters.", nameof(displayName));
            }

            var oldName = pack.DisplayName;
            pack.DisplayName = normalizedName;
            try
            {
                Save();
            }
            catch
            {
                pack.DisplayName = oldName;
                throw;
            }
            return pack;
        }

        /// <summary>
        /// Points an existing pack at a new folder while keeping its id, so afterwards the id need
        /// not match the hash of the current path. The cached index is deleted before the roots
        /// change, and that deletion is not undone if saving fails. For ExtractedZip packs only
        /// ContentRoot changes, and SourcePath still names the ZIP.
        /// </summary>
        public BmsPackDefinition RelinkFolder(string packId, string folderPath)
        {
            var pack = Find(packId);
            if (pack == null)
            {
                throw new ArgumentException("Unknown BMS pack.", nameof(packId));
            }
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                throw new ArgumentException("A BMS pack folder is required.", nameof(folderPath));
            }
            var fullPath = System.IO.Path.GetFullPath(folderPath);
            if (!Directory.Exists(fullPath))
            {
                throw new DirectoryNotFoundException("BMS pack folder not found: " + fullPath);
            }
            if (!BmsLibraryLocator.ContainsChart(fullPath))
            {
                throw new InvalidDataException("The selected folder does not contain BMS/BME/BML charts.");
            }

            InvalidateIndex(pack.Id);
            var previousRoot = pack.ContentRoot;
            var previousSource = pack.SourcePath;
            pack.ContentRoot = fullPath;
            if (pack.SourceKind == BmsPackSourceKind.Folder)
            {
                pack.SourcePath = fullPath;
            }
            try
            {
                Save();
            }
            catch
            {
                pack.ContentRoot = previousRoot;
                pack.SourcePath = previousSource;
                throw;
            }
            return pack;
        }

        /// <summary>
        /// Throws for an unknown pack. Otherwise it removes the pack's whole index directory if
        /// present, so no cached index remains at the CachePathFor location.
        /// </summary>
        public void InvalidateIndex(string packId)
        {
            var pack = Find(packId);
            if (pack == null)
            {
                throw new ArgumentException("Unknown BMS pack.", nameof(packId));
            }
            var directory = ResolvePackIndexDirectory(pack);
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }

        /// <summary>
        /// Blanks every non-empty legacy table URL and returns how many packs changed. It saves
        /// only when that count is above zero.
        /// </summary>
        public int ClearLegacyDifficultyTableUrls()
        {
            var changed = 0;
            foreach (var pack in _packs)
            {
                if (!string.IsNullOrWhiteSpace(pack.DifficultyTableUrl))
                {
                    pack.DifficultyTableUrl = string.Empty;
                    changed++;
                }
            }
            if (changed > 0)
            {
                Save();
            }
            return changed;
        }

        /// <summary>
        /// The id is trimmed, and an empty id clears the assignment. An id equal to the current one
        /// ignoring case returns without saving. The old id is restored if saving fails.
        /// </summary>
        public BmsPackDefinition AssignDifficultyTable(string packId, string tableId)
        {
            var pack = Find(packId);
            if (pack == null)
            {
                throw new ArgumentException("Unknown BMS pack.", nameof(packId));
            }

            var normalizedId = (tableId ?? string.Empty).Trim();
            if (string.Equals(pack.DifficultyTableId, normalizedId, StringComparison.OrdinalIgnoreCase))
            {
                return pack;
            }

            var oldTableId = pack.DifficultyTableId;
            pack.DifficultyTableId = normalizedId;
            try
            {
                Save();
            }
            catch
            {
                pack.DifficultyTableId = oldTableId;
                throw;
            }
            return pack;
        }

        /// <summary>
        /// Out-of-range counts normalize to 0, so for example 9 clears a forced count. An unchanged
        /// value returns without saving. After the save succeeds, the pack's cached index is
        /// deleted.
        /// </summary>
        public BmsPackDefinition SetForcedKeyCount(string packId, int keyCount)
        {
            var pack = Find(packId);
            if (pack == null)
            {
                throw new ArgumentException("Unknown BMS pack.", nameof(packId));
            }

            var normalized = NormalizeForcedKeyCount(keyCount);
            if (pack.ForcedKeyCount == normalized)
            {
                return pack;
            }

            var previous = pack.ForcedKeyCount;
            pack.ForcedKeyCount = normalized;
            try
            {
                Save();
                InvalidateIndex(pack.Id);
            }
            catch
            {
                pack.ForcedKeyCount = previous;
                Save();
                throw;
            }
            return pack;
        }

        /// <summary>
        /// Fills missing table ids in two passes and saves once if anything changed. In the first
        /// pass, a pack with no table id but a legacy URL takes the id of the table registered for
        /// that URL. In the second pass, each table's LegacyProviderIds are looked up as pack ids
        /// and fill only packs whose table id is still blank.
        /// </summary>
        public int PromoteLegacyDifficultyTableAssignments(
            BmsDifficultyTableRegistry tableRegistry)
        {
            if (tableRegistry == null)
            {
                throw new ArgumentNullException(nameof(tableRegistry));
            }

            var changed = 0;
            foreach (var pack in _packs)
            {
                if (string.IsNullOrWhiteSpace(pack.DifficultyTableId) &&
                    !string.IsNullOrWhiteSpace(pack.DifficultyTableUrl))
                {
                    var table = tableRegistry.FindByUrl(pack.DifficultyTableUrl);
                    if (table != null)
                    {
                        pack.DifficultyTableId = table.Id;
                        changed++;
                    }
                }
            }
            foreach (var table in tableRegistry.Tables)
            {
                foreach (var legacyProviderId in
                         table.LegacyProviderIds ?? new List<string>())
                {
                    var pack = Find(legacyProviderId);
                    if (pack != null && string.IsNullOrWhiteSpace(pack.DifficultyTableId))
                    {
                        pack.DifficultyTableId = table.Id;
                        changed++;
                    }
                }
            }
            if (changed > 0)
            {
                Save();
            }
            return changed;
        }

        /// <summary>
        /// Unassigns the table from every pack whose id matches the trimmed argument ignoring case.
        /// A blank argument changes nothing and returns 0, and the registry is saved once only if
        /// something changed.
        /// </summary>
        public int ClearDifficultyTableAssignments(string tableId)
        {
            if (string.IsNullOrWhiteSpace(tableId))
            {
                return 0;
            }
            var changed = 0;
            foreach (var pack in _packs)
            {
                if (string.Equals(pack.DifficultyTableId, tableId.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    pack.DifficultyTableId = string.Empty;
                    changed++;
                }
            }
            if (changed > 0)
            {
                Save();
            }
            return changed;
        }

        /// <summary>
        /// Updates a pack's library view settings in memory only and returns whether anything
        /// changed. Nothing is written until FlushStagedChanges or any other saving call. Inputs
        /// are normalized the same way Load normalizes stored values, so an unchanged view compares
        /// equal and returns false. Filter order counts in the comparison.
        /// </summary>
        public bool StageLibraryViewState(
            string packId,
            IReadOnlyCollection<string> selectedLevelFilters,
            SongSortMode sortMode,
            bool favoritesOnly,
            string selectedChartMd5)
        {
            var pack = Find(packId);
            if (pack == null)
            {
                throw new ArgumentException("Unknown BMS pack.", nameof(packId));
            }
            var normalizedFilters = NormalizeLevelFilters(selectedLevelFilters);
            // Enum.IsDefined catches out-of-range integers cast to SongSortMode; those fall back
            // to DifficultyAscending.
            var normalizedSortMode = Enum.IsDefined(typeof(SongSortMode), sortMode)
                ? sortMode
                : SongSortMode.DifficultyAscending;
            var normalizedMd5 = (selectedChartMd5 ?? string.Empty).Trim().ToLowerInvariant();
            if (LevelFiltersEqual(pack.SelectedLevelFilters, normalizedFilters) &&
                pack.LibrarySortMode == (int)normalizedSortMode &&
                pack.LibraryFavoritesOnly == favoritesOnly &&
                string.Equals(pack.LastSelectedChartMd5, normalizedMd5,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            pack.SelectedLevelFilters = normalizedFilters;
            pack.LibrarySortMode = (int)normalizedSortMode;
            pack.LibraryFavoritesOnly = favoritesOnly;
            pack.LastSelectedChartMd5 = normalizedMd5;
            return true;
        }

        /// <summary>
        /// Writes everything held in memory, including state staged by StageLibraryViewState.
        /// </summary>
        public void FlushStagedChanges()
        {
            Save();
        }

        /// <summary>
        /// Returns null for a blank id; otherwise returns the first pack whose id matches ignoring
        /// case.
        /// </summary>
        public BmsPackDefinition Find(string packId)
        {
            if (string.IsNullOrWhiteSpace(packId))
            {
                return null;
            }
            return _packs.Find(pack =>
                string.Equals(pack.Id, packId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Also throws ArgumentNullException for a pack with a blank id. The result is
        /// song-index.json inside the pack's index directory, and InvalidDataException is thrown if
        /// that directory would leave the index root.
        /// </summary>
        public string CachePathFor(BmsPackDefinition pack)
        {
            if (pack == null || string.IsNullOrWhiteSpace(pack.Id))
            {
                throw new ArgumentNullException(nameof(pack));
            }

            return System.IO.Path.Combine(ResolvePackIndexDirectory(pack), "song-index.json");
        }

        /// <summary>
        /// Produces a 20-character lowercase hex id from the first 10 bytes of a SHA-256 hash of
        /// the normalized path. Normalization makes the path absolute, strips trailing separators
        /// and upper-cases it, so "C:\Packs\Foo\" and "c:\packs\foo" give the same id.
        /// </summary>
        public static string BuildStableId(string sourcePath)
        {
            var normalized = System.IO.Path.GetFullPath(sourcePath ?? string.Empty)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar,
                         System.IO.Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                var builder = new StringBuilder(20);
                for (var i = 0; i < 10; i++)
                {
                    builder.Append(hash[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Upserts by id. A new pack is appended. For an existing one, only the display name,
        /// roots, source kind and forced key count are replaced, so its AddedUtcTicks, table
        /// assignment and view state survive re-registration. Either way the pack becomes active
        /// and the registry is saved.
        /// </summary>
        private BmsPackDefinition Register(BmsPackDefinition candidate)
        {
            var existing = Find(candidate.Id);
            if (existing == null)
            {
                _packs.Add(candidate);
                existing = candidate;
            }
            else
            {
                existing.DisplayName = candidate.DisplayName;
                existing.ContentRoot = candidate.ContentRoot;
                existing.SourcePath = candidate.SourcePath;
                existing.SourceKind = candidate.SourceKind;
                existing.ForcedKeyCount = candidate.ForcedKeyCount;
            }

            ActivePackId = existing.Id;
            Save();
            return existing;
        }

        /// <summary>
        /// Starts from an empty list, so a file that cannot be loaded leaves no packs and no active
        /// pack. Entries without an id or content root are dropped, and the rest are normalized in
        /// place. An active id that matches no kept pack is cleared.
        /// </summary>
        private void Load()
        {
            _packs.Clear();
            if (!_file.TryLoad(out var document, out var source))
            {
                return;
            }
            // Documents from schema 1 or 2 are saved back once loading finishes, so the stored
            // file reflects the normalized packs.
            var migratedLegacySchema = document.SchemaVersion < 3;

            foreach (var pack in document.Packs)
            {
                if (pack != null && !string.IsNullOrWhiteSpace(pack.Id) &&
                    !string.IsNullOrWhiteSpace(pack.ContentRoot))
                {
                    pack.ForcedKeyCount = NormalizeForcedKeyCount(pack.ForcedKeyCount);
                    // A stored blank name is rebuilt from the last segment of the content root.
                    pack.DisplayName = ResolveDisplayName(pack.DisplayName, pack.ContentRoot);
                    pack.DifficultyTableId = (pack.DifficultyTableId ?? string.Empty).Trim();
                    pack.SelectedLevelFilters = NormalizeLevelFilters(pack.SelectedLevelFilters);
                    pack.LastSelectedChartMd5 = (pack.LastSelectedChartMd5 ?? string.Empty)
                        .Trim().ToLowerInvariant();
                    if (!Enum.IsDefined(typeof(SongSortMode), pack.LibrarySortMode))
                    {
                        pack.LibrarySortMode = (int)SongSortMode.DifficultyAscending;
                    }
                    _packs.Add(pack);
                }
            }

            ActivePackId = document.ActivePackId ?? string.Empty;
            if (Find(ActivePackId) == null)
            {
                ActivePackId = string.Empty;
            }

            if (migratedLegacySchema)
            {
                Save();
            }
        }

        /// <summary>
        /// Hands the store a new list holding the same pack objects, so later adds and removes on
        /// _packs do not change the document being written.
        /// </summary>
        private void Save()
        {
            _file.Save(new BmsPackRegistryDocument
            {
                ActivePackId = ActivePackId,
                Packs = new List<BmsPackDefinition>(_packs)
            });
        }

        /// <summary>
        /// Combines the root with the pack id, resolves the result, and requires it to lie strictly
        /// inside the root. For example, an id of ".." resolves to the root's parent and an empty
        /// id resolves to the root itself; neither starts with the root plus a separator, so both
        /// throw. The prefix check is case-sensitive.
        /// </summary>
        private string ResolvePackIndexDirectory(BmsPackDefinition pack)
        {
            var root = _packIndexRoot.TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar);
            var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, pack.Id));
            var rootWithSeparator = root + System.IO.Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(rootWithSeparator, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The pack index path escapes the cache root.");
            }
            return fullPath;
        }

        /// <summary>
        /// Any failure here, including an index path that escapes the root, is logged as a warning
        /// instead of thrown, so Unregister still returns true.
        /// </summary>
        private void TryDeletePackIndex(BmsPackDefinition pack)
        {
            try
            {
                var directory = ResolvePackIndexDirectory(pack);
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
            catch (Exception ex)
            {
                _logWarning?.Invoke(
                    "BMS pack '" + pack.DisplayName +
                    "' was unregistered, but its derived song index could not be removed: " +
                    ex.Message);
            }
        }

        /// <summary>
        /// Returns an empty string when there is nothing to stage, such as a non-ZIP pack or
        /// missing content. Content counts as managed when it lies under the legacy import root. It
        /// also counts as managed when it equals the adjacent extraction path that
        /// BmsPackImportService derives from the ZIP path and holds the import-complete marker
        /// file. Unmanaged content makes this method throw and stays in place. Managed content is
        /// renamed to a sibling with a ".removing-" and GUID suffix, which keeps removal reversible
        /// until the registry is saved.
        /// </summary>
        private string StageOwnedExtractedContentForRemoval(BmsPackDefinition pack)
        {
            if (pack == null
                || pack.SourceKind != BmsPackSourceKind.ExtractedZip
                || string.IsNullOrWhiteSpace(pack.ContentRoot)
                || !Directory.Exists(pack.ContentRoot))
            {
                return string.Empty;
            }

            var fullContentRoot = System.IO.Path.GetFullPath(pack.ContentRoot);
            var managedByLegacyLayout = IsPathWithinRoot(fullContentRoot, _legacyImportedPackRoot);
            var managedByAdjacentContract = false;
            if (!string.IsNullOrWhiteSpace(pack.SourcePath))
            {
                try
                {
                    managedByAdjacentContract = PathsEqual(
                        fullContentRoot,
                        BmsPackImportService.BuildAdjacentExtractionPath(pack.SourcePath)) &&
                        File.Exists(System.IO.Path.Combine(
                            fullContentRoot,
                            ".projectquint-import-complete"));
                }
                catch (Exception)
                {
                    managedByAdjacentContract = false;
                }
            }
            if (!managedByLegacyLayout && !managedByAdjacentContract)
            {
                throw new InvalidDataException(
                    "Refusing to delete an extracted pack outside its managed location: " +
                    fullContentRoot);
            }
            var stagedPath = fullContentRoot + ".removing-" +
                Guid.NewGuid().ToString("N");
            Directory.Move(fullContentRoot, stagedPath);
            return stagedPath;
        }

        /// <summary>
        /// Does nothing when nothing was staged. It will not move the content back over an existing
        /// directory at the original path and throws IOException instead.
        /// </summary>
        private static void RestoreStagedOwnedContent(string stagedPath, string originalPath)
        {
            if (string.IsNullOrWhiteSpace(stagedPath) || !Directory.Exists(stagedPath))
            {
                return;
            }
            if (Directory.Exists(originalPath))
            {
                throw new IOException(
                    "Could not restore removed pack content because the original path exists: " +
                    originalPath);
            }
            Directory.Move(stagedPath, originalPath);
        }

        /// <summary>
        /// Failures are recorded in LastRemovalWarning and logged but not thrown, because the
        /// registration has already been saved as removed.
        /// </summary>
        private void DeleteStagedOwnedContent(string stagedPath, BmsPackDefinition pack)
        {
            if (string.IsNullOrWhiteSpace(stagedPath) || !Directory.Exists(stagedPath))
            {
                return;
            }
            try
            {
                Directory.Delete(stagedPath, true);
            }
            catch (Exception ex)
            {
                LastRemovalWarning =
                    "Pack registration was removed, but managed song files could not be deleted: " +
                    ex.Message;
                _logWarning?.Invoke(
                    "BMS pack '" + pack.DisplayName +
                    "' was unregistered, but its managed song files could not be removed: " +
                    ex.Message);
            }
        }

        /// <summary>
        /// True only for paths strictly below the root, ignoring case. The separator appended to
        /// the root keeps siblings out: with root "C:\Imports", "C:\Imports\Pack" is inside, but
        /// "C:\ImportsOld\Pack" and "C:\Imports" itself are not.
        /// </summary>
        private static bool IsPathWithinRoot(string path, string root)
        {
            var fullPath = System.IO.Path.GetFullPath(path).TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar);
            var fullRoot = System.IO.Path.GetFullPath(root).TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar);
            return fullPath.StartsWith(fullRoot + System.IO.Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares absolute paths with trailing separators removed and case ignored, so
        /// "C:\Lib\Pack\" equals "c:\lib\pack".
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            return string.Equals(
                System.IO.Path.GetFullPath(left ?? string.Empty).TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar),
                System.IO.Path.GetFullPath(right ?? string.Empty).TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A non-blank preferred name wins, trimmed. Otherwise the last segment of the source,
        /// after trailing separators are removed, is used, so "D:\Songs\Insane\" yields "Insane".
        /// If that segment is blank, the name is "BMS PACK".
        /// </summary>
        private static string ResolveDisplayName(string preferred, string source)
        {
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                return preferred.Trim();
            }
            var normalizedSource = (source ?? string.Empty).TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar);
            var fileName = System.IO.Path.GetFileName(normalizedSource);
            return string.IsNullOrWhiteSpace(fileName) ? "BMS PACK" : fileName;
        }

        /// <summary>
        /// Keeps 4 to 7 and maps every other value to 0; for example 7 stays 7, while 8 and -1
        /// become 0.
        /// </summary>
        private static int NormalizeForcedKeyCount(int keyCount)
        {
            return keyCount >= 4 && keyCount <= 7 ? keyCount : 0;
        }

        /// <summary>
        /// Trims each filter, drops blanks and keeps only the first of any values equal ignoring
        /// case, preserving order, so ["12 ", "12", null, "SP"] becomes ["12", "SP"]. A null input
        /// gives an empty list.
        /// </summary>
        private static List<string> NormalizeLevelFilters(
            IReadOnlyCollection<string> selectedLevelFilters)
        {
            var normalized = new List<string>();
            foreach (var filter in selectedLevelFilters ?? Array.Empty<string>())
            {
                var value = (filter ?? string.Empty).Trim();
                if (value.Length != 0 && !normalized.Exists(existing =>
                        string.Equals(existing, value, StringComparison.OrdinalIgnoreCase)))
                {
                    normalized.Add(value);
                }
            }
            return normalized;
        }

        /// <summary>
        /// Null counts as empty. Lists are equal only when they have the same length and their
        /// entries match position by position ignoring case, so ["1", "2"] and ["2", "1"] differ.
        /// </summary>
        private static bool LevelFiltersEqual(
            IReadOnlyList<string> left,
            IReadOnlyList<string> right)
        {
            if ((left?.Count ?? 0) != (right?.Count ?? 0))
            {
                return false;
            }
            for (var index = 0; index < (left?.Count ?? 0); index++)
            {
                if (!string.Equals(left[index], right[index], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
