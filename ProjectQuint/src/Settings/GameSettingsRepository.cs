/*
 * Loads and saves GameSettings as a versioned JSON document through a SettingsFileStore. When no
 * file exists or the file cannot be used, it falls back to an older PlayerPrefs layout with one
 * key per setting. Load reads the file, migrates documents from older schemas and writes them
 * back, and returns defaults when anything unexpected fails. Save normalizes the settings, removes
 * the legacy PlayerPrefs entries and writes the JSON, so a first launch with only legacy data
 * converts it to a file in one pass. Failures are logged as warnings and are not thrown to callers
 * of Load or Save.
 */
using System;
using System.IO;
using UnityEngine.InputSystem;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Gauge;
using UnityEngine;

namespace ProjectQuint.Settings
{
    /// <summary>
    /// Holds no settings itself; each Load builds a fresh GameSettings.
    /// </summary>
    internal sealed class GameSettingsRepository
    {
        private readonly SettingsFileStore store;
        private readonly ILegacySettingsStore legacyStore;

        /// <summary>
        /// The legacy source here is PlayerPrefs. The internal overload lets another
        /// ILegacySettingsStore be supplied.
        /// </summary>
        public GameSettingsRepository(SettingsFileStore store)
            : this(store, new PlayerPrefsSettingsStore())
        {
        }

        internal GameSettingsRepository(
            SettingsFileStore store,
            ILegacySettingsStore legacyStore)
        {
            // Both stores are required, and a null store throws at construction.
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.legacyStore = legacyStore ?? throw new ArgumentNullException(nameof(legacyStore));
        }

        /// <summary>
        /// Any exception that escapes LoadStructured, such as a read failure that is not an
        /// IOException, yields normalized defaults without quarantining the file, so the same file
        /// is tried again on the next Load.
        /// </summary>
        public GameSettings Load()
        {
            try
            {
                return LoadStructured();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Could not load settings: {exception.Message}");
                return CreateDefaultSettings();
            }
        }

        /// <summary>
        /// Normalize mutates the caller's object before it is copied into the document. Legacy
        /// prefs are deleted before the file is written. An exception from either step is logged
        /// and swallowed, so the caller cannot tell whether the save happened.
        /// </summary>
        public void Save(GameSettings settings)
        {
            try
            {
                settings.Normalize();
                var document = new GameSettingsDocument
                {
                    Settings = GameSettingsData.From(settings)
                };
                legacyStore.Delete();
                store.WriteAtomically(JsonUtility.ToJson(document, prettyPrint: true));
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Could not save settings: {exception.Message}");
            }
        }

        /// <summary>
        /// Removes only the JSON file; legacy PlayerPrefs entries are left alone.
        /// </summary>
        public void Delete() => store.Delete();

        private GameSettings LoadStructured()
        {
            // With no file yet, it reads the legacy prefs, or defaults if that fails, and saves
            // them at once. The save also clears the legacy keys, so later launches read the file.
            if (!store.Exists)
            {
                var legacySettings = TryLoadLegacy();
                Save(legacySettings);
                return legacySettings;
            }

            GameSettingsDocument document;
            try
            {
                // JsonUtility reports malformed JSON with an ArgumentException. That and IO errors
                // set the file aside and fall back to legacy data, while other exception types
                // propagate to Load.
                document = JsonUtility.FromJson<GameSettingsDocument>(store.ReadAllText());
            }
            catch (Exception exception) when (exception is ArgumentException or IOException)
            {
                return QuarantineAndLoadLegacy();
            }

            // A null document, or a version of 0 or below or above CurrentSchemaVersion, is
            // treated like a corrupt file. The fallback result here is not saved.
            if (document == null || !IsSupportedSchema(document.SchemaVersion))
            {
                return QuarantineAndLoadLegacy();
            }

            // A document with no Settings object yields defaults. Otherwise IntoSettings has
            // already normalized the result.
            var settings = document.Settings?.IntoSettings() ?? CreateDefaultSettings();
            // Speeds from files older than schema 12 are converted as travel speeds. This runs
            // after Normalize, and ConvertPreV12NoteSpeed clamps on its own, so a stored 6.02
            // becomes 4.3.
            if (document.SchemaVersion < 12) settings.NoteSpeed = GameSettings.ConvertPreV12NoteSpeed(settings.NoteSpeed);
            // Any older schema resets the frame limit, the timing offsets and the timing meter,
            // flags the calibration migration, and saves, which rewrites the file at the current
            // version. The note-speed check above is fixed at 12 while this one follows the
            // constant, so raising CurrentSchemaVersion would rerun these resets for version 12
            // files but not the speed conversion.
            if (document.SchemaVersion < GameSettingsDocument.CurrentSchemaVersion)
            {
                settings.FrameLimitMode = FrameLimitMode.Fps144;
                settings.JudgementOffsetMilliseconds = 0;
                settings.AudioOutputLatencyMilliseconds = 0;
                settings.AudioOutputCalibrationMigrationPending = true;
                settings.TimingMeterEnabled = false;
                Save(settings);
            }

            return settings;
        }

        /// <summary>
        /// If the legacy read fails, the load falls back to normalized defaults instead of failing.
        /// </summary>
        private GameSettings TryLoadLegacy()
        {
            try
            {
                return legacyStore.Load();
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    $"Could not read legacy PlayerPrefs settings, using defaults: "
                    + $"{exception.Message}");
                return CreateDefaultSettings();
            }
        }

        /// <summary>
        /// Sets the unusable file aside through the store, then loads legacy data.
        /// </summary>
        private GameSettings QuarantineAndLoadLegacy()
        {
            store.Quarantine();
            return TryLoadLegacy();
        }

        /// <summary>
        /// Defaults pass through the same Normalize step as loaded values.
        /// </summary>
        private static GameSettings CreateDefaultSettings()
        {
            var settings = new GameSettings();
            settings.Normalize();
            return settings;
        }

        private static bool IsSupportedSchema(int schemaVersion)
            => schemaVersion > 0 && schemaVersion <= GameSettingsDocument.CurrentSchemaVersion;

        /// <summary>
        /// Reads the pre-JSON layout, one PlayerPrefs key per setting, and removes those keys when
        /// Save calls Delete.
        /// </summary>
        private sealed class PlayerPrefsSettingsStore : ILegacySettingsStore
        {
            private const string NoteSpeedKey = "settings.noteSpeed";
            private const string ZeroScratchRegressionMigratedKey = "settings.zeroScratchRegressionMigrated";
            private const string JudgementOffsetKey = "settings.judgementOffsetMilliseconds";
            private const string AudioOutputLatencyKey = "settings.audioOutputLatencyMilliseconds";
            private const string MasterVolumeKey = "settings.masterVolumePercent";
            private const string AudioDspBufferKey = "settings.audioDspBufferProfile";
            private const string InputPollingKey = "settings.inputPollingRate";
            private const string AudioDeviceIdKey = "settings.audioOutputDeviceId";
            private const string AudioDeviceNameKey = "settings.audioOutputDeviceName";
            private const string AudioCalibrationKey = "settings.audioOutputCalibrationProfile";
            private const string GearPositionKey = "settings.gameplayGearPosition";
            private const string ReactiveKeySoundsKey = "settings.reactiveKeySoundsEnabled";
            private const string LaneModifierKey = "settings.laneModifier";
            private const string GaugeTypeKey = "settings.gaugeType";
            private const string GameplaySkinKey = "settings.gameplaySkin";
            private const string NoteSkinKey = "settings.noteSkin";
            private const string LongNoteStyleKey = "settings.longNoteStyle";
            private const string FrameLimitKey = "settings.frameLimitMode";
            private const string DisplayResolutionKey = "settings.displayResolutionMode";
            private const string BgaEnabledKey = "settings.bgaEnabled";
            private const string VSyncEnabledKey = "settings.vSyncEnabled";
            private const string LaneSeparatorsKey = "settings.laneSeparatorsEnabled";
            private const string BackgroundDimKey = "settings.backgroundDimPercent";
            private const string MigratedProcessingModeKey = "settings.migratedProcessingMode";

            /// <summary>
            /// Missing keys fall back to defaults through the default arguments of PlayerPrefs. The
            /// frame limit and timing meter take their defaults instead of stored values. Normalize
            /// at the end repairs ranges, enums and key clashes.
            /// </summary>
            public GameSettings Load()
            {
                // The calibration flag reads its own key; when that key is missing, it defaults to
                // pending only if no device ID was stored. The companion is Mira only for the
                // exact stored string "Mira". Update-check ticks are parsed from a string, and
                // negative or unparsable values give 0.
                var settings = new GameSettings
                {
                    NoteSpeed = PlayerPrefs.GetFloat(
                        NoteSpeedKey,
                        GameSettingsDefaults.NoteSpeed),
                    JudgementOffsetMilliseconds = PlayerPrefs.GetInt(
                        JudgementOffsetKey,
                        GameSettingsDefaults.JudgementOffsetMilliseconds),
                    AudioOutputLatencyMilliseconds = PlayerPrefs.GetInt(
                        AudioOutputLatencyKey,
                        GameSettingsDefaults.AudioOutputLatencyMilliseconds),
                    AudioOutputCalibrationMigrationPending = PlayerPrefs.GetInt(
                        AudioCalibrationKey,
                        string.IsNullOrWhiteSpace(
                            PlayerPrefs.GetString(AudioDeviceIdKey, string.Empty)) ? 1 : 0)
                    == 1,
                    MasterVolumePercent = PlayerPrefs.GetInt(
                        MasterVolumeKey,
                        GameSettingsDefaults.MasterVolumePercent),
                    AudioDspBufferProfile = (AudioDspBufferProfile)PlayerPrefs.GetInt(
                        AudioDspBufferKey,
                        (int)GameSettingsDefaults.AudioDspBuffer),
                    GearPosition = (GameplayGearPosition)PlayerPrefs.GetInt(
                        GearPositionKey,
                        (int)GameplayGearPosition.Center),
                    ReactiveKeySoundsEnabled = PlayerPrefs.GetInt(ReactiveKeySoundsKey, 0) == 1,
                    LaneModifier = (LaneModifier)PlayerPrefs.GetInt(
                        LaneModifierKey,
                        (int)LaneModifier.Off),
                    GaugeType = (GaugeMode)PlayerPrefs.GetInt(
                        GaugeTypeKey,
                        (int)GaugeMode.Normal),
                    GameplaySkin = (GameplaySkin)PlayerPrefs.GetInt(
                        GameplaySkinKey,
                        (int)GameplaySkin.IceBlue),
                    NoteSkin = (GameplayNoteSkin)PlayerPrefs.GetInt(
                        NoteSkinKey,
                        (int)GameplayNoteSkin.Bar),
                    LongNoteStyle = (LongNoteVisualStyle)PlayerPrefs.GetInt(
                        LongNoteStyleKey,
                        (int)LongNoteVisualStyle.Full),
                    FrameLimitMode = FrameLimitMode.Fps144,
                    DisplayResolutionMode = (DisplayResolutionMode)PlayerPrefs.GetInt(
                        DisplayResolutionKey,
                        (int)GameSettingsDefaults.DisplayResolution),
                    BgaEnabled = PlayerPrefs.GetInt(BgaEnabledKey, 1) == 1,
                    VSyncEnabled = PlayerPrefs.GetInt(
                        VSyncEnabledKey,
                        GameSettingsDefaults.VSyncEnabled ? 1 : 0)
                    == 1,
                    LaneSeparatorsEnabled = PlayerPrefs.GetInt(
                        LaneSeparatorsKey,
                        GameSettingsDefaults.LaneSeparatorsEnabled ? 1 : 0)
                    == 1,
                    BackgroundDimPercent = PlayerPrefs.GetInt(
                        BackgroundDimKey,
                        GameSettingsDefaults.BackgroundDimPercent),
                    TimingMeterEnabled = GameSettingsDefaults.TimingMeterEnabled,
                    SkippedUpdateVersion = PlayerPrefs.GetString(
                        UpdateCheckStore.SkippedVersionKey,
                        string.Empty),
                    MusicSelectCompanion = PlayerPrefs.GetString(
                        MusicSelectCompanionPrefs.Key,
                        MusicSelectCompanion.Lumen.ToString())
                    is nameof(MusicSelectCompanion.Mira)
                    ? MusicSelectCompanion.Mira
                    : MusicSelectCompanion.Lumen,
                    LastUpdateCheckUtcTicks = long.TryParse(
                        PlayerPrefs.GetString(
                            UpdateCheckStore.LastCheckTicksKey,
                            "0"),
                        out var ticks)
                        ? Math.Max(0L, ticks)
                        : 0L,
                    AudioOutputDeviceId = PlayerPrefs.GetString(
                        AudioDeviceIdKey,
                        string.Empty),
                    AudioOutputDeviceName = PlayerPrefs.GetString(
                        AudioDeviceNameKey,
                        string.Empty)
                };

                // The default string is the lane's default key name, so a missing pref gives the
                // default key. An unparsable or unassignable name keeps the slot's current key.
                for (var lane = 0; lane < GameSettings.LaneCount; lane++)
                {
                    settings.LaneKeys[lane] = GameSettings.ParseLaneKey(
                        PlayerPrefs.GetString(
                            $"settings.laneKey.{lane}",
                            GameSettings.DefaultLaneKeyNameAt(lane)),
                        fallback: settings.LaneKeys[lane]);
                }

                // The default strings here are display labels. "G" parses back, but "L SHIFT" does
                // not, so a missing scratch pref reaches LeftShift through the fallback instead.
                // The result is the current key either way.
                settings.CenterAuxKey = GameSettings.ParseLaneKey(
                    PlayerPrefs.GetString(
                        "settings.laneKey.center.aux",
                        GameSettings.FormatLaneKeyLabel(settings.CenterAuxKey)),
                    fallback: settings.CenterAuxKey);
                settings.ScratchKey = GameSettings.ParseLaneKey(
                    PlayerPrefs.GetString(
                        "settings.laneKey.scratch",
                        GameSettings.FormatLaneKeyLabel(settings.ScratchKey)),
                    fallback: settings.ScratchKey);
                // Unless the migration flag is 1, a scratch key of Backquote is reset to
                // LeftShift.
                if (PlayerPrefs.GetInt(ZeroScratchRegressionMigratedKey, 0) != 1
                    && settings.ScratchKey == Key.Backquote)
                {
                    settings.ScratchKey = GameSettingsDefaults.ScratchKey;
                }

                // Profile layouts use keys of the form settings.laneProfile.{count}.{index}, with
                // the same label-as-default behaviour.
                ReadProfileKeys(settings.FourKeyLaneKeys, 4);
                ReadProfileKeys(settings.SixKeyLaneKeys, 6);
                ReadProfileKeys(settings.SevenKeyLaneKeys, 7);

                // Runs after all keys are read, so duplicate repair and the auxiliary-key check
                // see the complete layout.
                settings.Normalize();
                return settings;
            }

            private static void ReadProfileKeys(Key[] keys, int keyCount)
            {
                for (var index = 0; index < keys.Length; index++)
                {
                    keys[index] = GameSettings.ParseLaneKey(
                        PlayerPrefs.GetString(
                            $"settings.laneProfile.{keyCount}.{index}",
                            GameSettings.FormatLaneKeyLabel(keys[index])),
                        keys[index]);
                }
            }

            /// <summary>
            /// Removes the per-setting keys, both update-check keys and the two migration flags,
            /// then the lane-key family.
            /// </summary>
            public void Delete()
            {
                PlayerPrefs.DeleteKey(NoteSpeedKey);
                PlayerPrefs.DeleteKey(JudgementOffsetKey);
                PlayerPrefs.DeleteKey(AudioOutputLatencyKey);
                PlayerPrefs.DeleteKey(MasterVolumeKey);
                PlayerPrefs.DeleteKey(AudioDspBufferKey);
                PlayerPrefs.DeleteKey(InputPollingKey);
                PlayerPrefs.DeleteKey(AudioDeviceIdKey);
                PlayerPrefs.DeleteKey(AudioDeviceNameKey);
                PlayerPrefs.DeleteKey(AudioCalibrationKey);
                PlayerPrefs.DeleteKey(GearPositionKey);
                PlayerPrefs.DeleteKey(ReactiveKeySoundsKey);
                PlayerPrefs.DeleteKey(LaneModifierKey);
                PlayerPrefs.DeleteKey(GaugeTypeKey);
                PlayerPrefs.DeleteKey(GameplaySkinKey);
                PlayerPrefs.DeleteKey(NoteSkinKey);
                PlayerPrefs.DeleteKey(LongNoteStyleKey);
                PlayerPrefs.DeleteKey(FrameLimitKey);
                PlayerPrefs.DeleteKey(DisplayResolutionKey);
                PlayerPrefs.DeleteKey(BgaEnabledKey);
                PlayerPrefs.DeleteKey(VSyncEnabledKey);
                PlayerPrefs.DeleteKey(LaneSeparatorsKey);
                PlayerPrefs.DeleteKey(BackgroundDimKey);
                PlayerPrefs.DeleteKey("settings.timingMeterEnabled");
                PlayerPrefs.DeleteKey(UpdateCheckStore.SkippedVersionKey);
                PlayerPrefs.DeleteKey(UpdateCheckStore.LastCheckTicksKey);
                PlayerPrefs.DeleteKey(ZeroScratchRegressionMigratedKey);
                PlayerPrefs.DeleteKey(MigratedProcessingModeKey);

                DeleteLaneKeyPrefs();
            }

            /// <summary>
            /// Uses the same key names Load reads: the five lane keys, the auxiliary and scratch
            /// keys, and each index of the 4-, 6- and 7-key profiles.
            /// </summary>
            private static void DeleteLaneKeyPrefs()
            {
                for (var lane = 0; lane < GameSettings.LaneCount; lane++)
                {
                    PlayerPrefs.DeleteKey($"settings.laneKey.{lane}");
                }

                PlayerPrefs.DeleteKey("settings.laneKey.center.aux");
                PlayerPrefs.DeleteKey("settings.laneKey.scratch");
                foreach (var keyCount in new[] { 4, 6, 7 })
                {
                    for (var index = 0; index < keyCount; index++)
                    {
                        PlayerPrefs.DeleteKey($"settings.laneProfile.{keyCount}.{index}");
                    }
                }
            }
        }
    }
}
