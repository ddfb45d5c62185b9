/*
 * Builds every storage path from Unity's persistentDataPath plus "ProjectQuint". Profile files
 * live under profiles/<id>, and the profile-scoped properties here all use "local-player". The
 * Legacy properties point at the same file names directly under the root. Each property rebuilds
 * its path on every access.
 */
using System;
using System.IO;
using UnityEngine;

namespace ProjectQuint.Persistence
{
    internal static class PersistencePaths
    {
        /// <summary>
        /// This id passes NormalizeProfileId unchanged, so the profile-scoped properties never
        /// throw.
        /// </summary>
        public const string DefaultProfileId = "local-player";

        public static string Root => Path.Combine(Application.persistentDataPath, "ProjectQuint");
        public static string Settings => Path.Combine(Root, "settings.json");
        public static string ProfilesRoot => Path.Combine(Root, "profiles");
        public static string DefaultProfileRoot => ProfileRoot(DefaultProfileId);
        public static string SongRecords => ProfileFile(DefaultProfileId, "records.json");
        public static string CourseRecords => ProfileFile(DefaultProfileId, "courses.json");
        public static string Favorites => ProfileFile(DefaultProfileId, "favorites.json");
        public static string PlayerProfile => ProfileFile(DefaultProfileId, "profile.json");
        public static string ProfileImage => ProfileFile(DefaultProfileId, "avatar.png");
        public static string PendingPlayCommit => ProfileFile(DefaultProfileId, "pending-play-commit.json");
        public static string ProfileMigrationMarker => ProfileFile(DefaultProfileId, "profile-storage-migration.json");
        /// <summary>
        /// These are the root-level paths of records, courses and favorites, alongside the
        /// per-profile copies above.
        /// </summary>
        public static string LegacyGlobalSongRecords => Path.Combine(Root, "records.json");
        public static string LegacyGlobalCourseRecords => Path.Combine(Root, "courses.json");
        public static string LegacyGlobalFavorites => Path.Combine(Root, "favorites.json");
        public static string SearchAliases => Path.Combine(Root, "search-aliases.json");
        public static string PackRegistry => Path.Combine(Root, "packs.json");
        public static string PackIndexRoot => Path.Combine(Root, "pack-indexes");
        public static string ImportedPackRoot => Path.Combine(Root, "imported-packs");
        public static string DifficultyTableRoot => Path.Combine(Root, "difficulty-tables");
        public static string DifficultyTableRegistry =>
            Path.Combine(DifficultyTableRoot, "registry.json");
        public static string BgaVideoCache => Path.Combine(Root, "bga-video-cache");
        public static string PremixCache => Path.Combine(Root, "premix-cache");
        public static string PinnedPremixCache => Path.Combine(Root, "premix-cache-pinned");
        public static string PinnedPremixManifestRoot => Path.Combine(PinnedPremixCache, "manifests");

        /// <summary>
        /// Throws ArgumentException for an empty or invalid profile id.
        /// </summary>
        public static string ProfileRoot(string profileId)
        {
            return ProfileRootFor(Root, profileId);
        }

        public static string ProfileFile(string profileId, string fileName)
        {
            return Path.Combine(ProfileRoot(profileId), fileName);
        }

        /// <summary>
        /// Takes the root explicitly, so other base directories can use the same layout. Example:
        /// root "/data" with id " p1 " gives "/data/profiles/p1".
        /// </summary>
        internal static string ProfileRootFor(string root, string profileId)
        {
            string normalized = NormalizeProfileId(profileId);
            return Path.Combine(root, "profiles", normalized);
        }

        /// <summary>
        /// Trims but keeps case. Any character other than a letter, a digit, '-' or '_' is
        /// rejected, so an id cannot contain path separators or dots.
        /// </summary>
        private static string NormalizeProfileId(string profileId)
        {
            string value = (profileId ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                throw new ArgumentException("A profile ID is required.", nameof(profileId));
            }

            foreach (char character in value)
            {
                if (!char.IsLetterOrDigit(character) && character != '-' && character != '_')
                {
                    // The message shows the raw argument, before trimming.
                    throw new ArgumentException("Invalid profile ID '" + profileId + "'.", nameof(profileId));
                }
            }

            return value;
        }
    }
}
