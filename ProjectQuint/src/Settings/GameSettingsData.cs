/*
 * Defines the shape written to and read from the settings JSON: GameSettingsDocument wraps a
 * schema version around a flat GameSettingsData record of primitives. From copies a GameSettings
 * into that record, storing enums as ints and keys as their Key names. IntoSettings builds a
 * GameSettings back and parses the key names. It ends with Normalize, so out-of-range or unknown
 * stored values are repaired before anyone reads them.
 */
using System;
using UnityEngine.InputSystem;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Gauge;

namespace ProjectQuint.Settings
{
    /// <summary>
    /// Top-level JSON object. The repository compares SchemaVersion with CurrentSchemaVersion to
    /// decide whether to migrate or reject a file.
    /// </summary>
    [Serializable]
    internal sealed class GameSettingsDocument
    {
        /// <summary>
        /// Files below this number are migrated on load, and files above it are rejected as
        /// unsupported. A new document is stamped with this number, which is how a migrated file is
        /// marked current when it is saved.
        /// </summary>
        public const int CurrentSchemaVersion = 12;
        public int SchemaVersion = CurrentSchemaVersion;
        public GameSettingsData Settings = new();
    }

    /// <summary>
    /// JsonUtility serializes public fields by name, so these field names are the JSON keys and
    /// renaming one changes the file format. The initializers give the same defaults as
    /// GameSettings.
    /// </summary>
    [Serializable]
    internal sealed class GameSettingsData
    {
        public float noteSpeed = GameSettingsDefaults.NoteSpeed;
        public int judgementOffsetMilliseconds = GameSettingsDefaults.JudgementOffsetMilliseconds;
        public int audioOutputLatencyMilliseconds =
            GameSettingsDefaults.AudioOutputLatencyMilliseconds;
        public bool audioOutputCalibrationMigrationPending;
        public int masterVolumePercent = GameSettingsDefaults.MasterVolumePercent;
        /// <summary>
        /// Enums are stored as plain ints. IntoSettings casts most of them back without checking
        /// and relies on Normalize to replace undefined values.
        /// </summary>
        public int audioDspBufferProfile = (int)GameSettingsDefaults.AudioDspBuffer;
        /// <summary>
        /// Holds the polling enum's numeric value, which the settings code treats as hertz.
        /// </summary>
        public int inputPollingRateHz = (int)GameSettingsDefaults.InputPolling;
        public string audioOutputDeviceId = string.Empty;
        public string audioOutputDeviceName = string.Empty;
        public AudioOutputCalibrationProfile[] audioOutputCalibrationProfiles =
            Array.Empty<AudioOutputCalibrationProfile>();
        public int gameplayGearPosition = (int)GameplayGearPosition.Center;
        /// <summary>
        /// Keys are stored by name through Key.ToString, not by number, and are parsed back by name
        /// ignoring case.
        /// </summary>
        public string[] laneKeys = CloneKeyNames(GameSettingsDefaults.LaneKeys);
        public string[] fourKeyLaneKeys = CloneKeyNames(GameSettingsDefaults.FourKeyLaneKeys);
        public string[] sixKeyLaneKeys = CloneKeyNames(GameSettingsDefaults.SixKeyLaneKeys);
        public string[] sevenKeyLaneKeys = CloneKeyNames(GameSettingsDefaults.SevenKeyLaneKeys);
        public string centerAuxKey = GameSettingsDefaults.CenterAuxKey.ToString();
        public string scratchKey = GameSettingsDefaults.ScratchKey.ToString();
        public bool reactiveKeySoundsEnabled;
        public int laneModifier = (int)LaneModifier.Off;
        public int gaugeType = (int)GaugeMode.Normal;
        public bool gaugeFallbackEnabled = GameSettingsDefaults.GaugeFallbackEnabled;
        public int gameplaySkin = (int)GameplaySkin.IceBlue;
        public int noteSkin = (int)GameplayNoteSkin.Bar;
        public int longNoteStyle = (int)LongNoteVisualStyle.Full;
        public int frameLimitMode = (int)GameSettingsDefaults.FrameLimit;
        public int displayResolutionMode = (int)GameSettingsDefaults.DisplayResolution;
        public int displayMode = (int)GameSettingsDefaults.DisplayMode;
        public bool showFpsCounter = GameSettingsDefaults.ShowFpsCounter;
        public bool bgaEnabled = GameSettingsDefaults.BgaEnabled;
        public bool bgaStaticBackgroundEnabled;
        public int bgaPlaybackMode = (int)GameSettingsDefaults.BgaPlayback;
        public int bgaDisplayMode = (int)GameSettingsDefaults.BgaMode;
        public bool vSyncEnabled = GameSettingsDefaults.VSyncEnabled;
        public bool laneSeparatorsEnabled = GameSettingsDefaults.LaneSeparatorsEnabled;
        public bool timingMeterEnabled = GameSettingsDefaults.TimingMeterEnabled;
        public int backgroundDimPercent = GameSettingsDefaults.BackgroundDimPercent;
        public string skippedUpdateVersion = string.Empty;
        public int musicSelectCompanion = (int)MusicSelectCompanion.Lumen;
        public long lastUpdateCheckUtcTicks;
        public string bmsLibraryRoot = string.Empty;

        /// <summary>
        /// Copies without normalizing; the repository's Save runs Normalize first. CloneProfiles
        /// gives a new array holding the same profile objects, so editing a profile afterwards
        /// shows through both.
        /// </summary>
        public static GameSettingsData From(GameSettings settings) => new()
        {
            noteSpeed = settings.NoteSpeed,
            judgementOffsetMilliseconds = settings.JudgementOffsetMilliseconds,
            audioOutputLatencyMilliseconds = settings.AudioOutputLatencyMilliseconds,
            audioOutputCalibrationMigrationPending =
                settings.AudioOutputCalibrationMigrationPending,
            masterVolumePercent = settings.MasterVolumePercent,
            audioDspBufferProfile = (int)settings.AudioDspBufferProfile,
            inputPollingRateHz = (int)settings.InputPollingRate,
            audioOutputDeviceId = settings.AudioOutputDeviceId,
            audioOutputDeviceName = settings.AudioOutputDeviceName,
            audioOutputCalibrationProfiles = CloneProfiles(settings.AudioOutputCalibrationProfiles),
            gameplayGearPosition = (int)settings.GearPosition,
            laneKeys = CloneKeyNames(settings.LaneKeys),
            fourKeyLaneKeys = CloneKeyNames(settings.FourKeyLaneKeys),
            sixKeyLaneKeys = CloneKeyNames(settings.SixKeyLaneKeys),
            sevenKeyLaneKeys = CloneKeyNames(settings.SevenKeyLaneKeys),
            centerAuxKey = settings.CenterAuxKey.ToString(),
            scratchKey = settings.ScratchKey.ToString(),
            reactiveKeySoundsEnabled = settings.ReactiveKeySoundsEnabled,
            laneModifier = (int)settings.LaneModifier,
            gaugeType = (int)settings.GaugeType,
            gaugeFallbackEnabled = settings.GaugeFallbackEnabled,
            gameplaySkin = (int)settings.GameplaySkin,
            noteSkin = (int)settings.NoteSkin,
            longNoteStyle = (int)settings.LongNoteStyle,
            frameLimitMode = (int)settings.FrameLimitMode,
            displayResolutionMode = (int)settings.DisplayResolutionMode,
            displayMode = (int)settings.WindowMode,
            showFpsCounter = settings.ShowFpsCounter,
            bgaEnabled = settings.BgaEnabled,
            bgaStaticBackgroundEnabled = settings.BgaStaticBackgroundEnabled,
            bgaPlaybackMode = (int)settings.BgaPlayback,
            bgaDisplayMode = (int)settings.BgaDisplayMode,
            vSyncEnabled = settings.VSyncEnabled,
            laneSeparatorsEnabled = settings.LaneSeparatorsEnabled,
            timingMeterEnabled = settings.TimingMeterEnabled,
            backgroundDimPercent = settings.BackgroundDimPercent,
            skippedUpdateVersion = settings.SkippedUpdateVersion,
            musicSelectCompanion = (int)settings.MusicSelectCompanion,
            lastUpdateCheckUtcTicks = settings.LastUpdateCheckUtcTicks,
            bmsLibraryRoot = settings.BmsLibraryRoot ?? string.Empty
        };

        /// <summary>
        /// InputPollingRate and MusicSelectCompanion are checked inline, while the other enums are
        /// cast as stored and fixed later by Normalize. The center auxiliary and scratch keys fall
        /// back to their defaults when the stored name does not parse or is not assignable.
        /// </summary>
        public GameSettings IntoSettings()
        {
            var settings = new GameSettings
            {
                NoteSpeed = noteSpeed,
                JudgementOffsetMilliseconds = judgementOffsetMilliseconds,
                AudioOutputLatencyMilliseconds = audioOutputLatencyMilliseconds,
                AudioOutputCalibrationMigrationPending =
                    audioOutputCalibrationMigrationPending,
                MasterVolumePercent = masterVolumePercent,
                AudioDspBufferProfile = (AudioDspBufferProfile)audioDspBufferProfile,
                InputPollingRate = Enum.IsDefined(
                    typeof(InputPollingRate), inputPollingRateHz)
                    ? (InputPollingRate)inputPollingRateHz
                    : GameSettingsDefaults.InputPolling,
                AudioOutputDeviceId = audioOutputDeviceId,
                AudioOutputDeviceName = audioOutputDeviceName,
                AudioOutputCalibrationProfiles = CloneProfiles(audioOutputCalibrationProfiles),
                GearPosition = (GameplayGearPosition)gameplayGearPosition,
                CenterAuxKey = GameSettings.ParseLaneKey(
                    centerAuxKey,
                    GameSettingsDefaults.CenterAuxKey),
                ScratchKey = GameSettings.ParseLaneKey(
                    scratchKey,
                    GameSettingsDefaults.ScratchKey),
                ReactiveKeySoundsEnabled = reactiveKeySoundsEnabled,
                LaneModifier = (LaneModifier)laneModifier,
                GaugeType = (GaugeMode)gaugeType,
                GaugeFallbackEnabled = gaugeFallbackEnabled,
                GameplaySkin = (GameplaySkin)gameplaySkin,
                NoteSkin = (GameplayNoteSkin)noteSkin,
                LongNoteStyle = (LongNoteVisualStyle)longNoteStyle,
                FrameLimitMode = (FrameLimitMode)frameLimitMode,
                DisplayResolutionMode = (DisplayResolutionMode)displayResolutionMode,
                WindowMode = (WindowMode)displayMode,
                ShowFpsCounter = showFpsCounter,
                BgaEnabled = bgaEnabled,
                BgaStaticBackgroundEnabled = bgaStaticBackgroundEnabled,
                BgaDisplayMode = (BgaDisplayMode)bgaDisplayMode,
                VSyncEnabled = vSyncEnabled,
                LaneSeparatorsEnabled = laneSeparatorsEnabled,
                TimingMeterEnabled = timingMeterEnabled,
                BackgroundDimPercent = backgroundDimPercent,
                SkippedUpdateVersion = skippedUpdateVersion,
                MusicSelectCompanion = Enum.IsDefined(
                    typeof(MusicSelectCompanion), musicSelectCompanion)
                    ? (MusicSelectCompanion)musicSelectCompanion
                    : MusicSelectCompanion.Lumen,
                LastUpdateCheckUtcTicks = lastUpdateCheckUtcTicks,
                BmsLibraryRoot = bmsLibraryRoot ?? string.Empty
            };

            // Keys are copied into the arrays the new object already holds, and before Normalize,
            // so duplicate repair and the auxiliary-key check see the stored layout rather than
            // the defaults.
            CopyKeyNames(laneKeys, settings.LaneKeys);
            CopyKeyNames(fourKeyLaneKeys, settings.FourKeyLaneKeys);
            CopyKeyNames(sixKeyLaneKeys, settings.SixKeyLaneKeys);
            CopyKeyNames(sevenKeyLaneKeys, settings.SevenKeyLaneKeys);
            settings.Normalize();
            return settings;
        }

        private static string[] CloneKeyNames(Key[] keys)
        {
            var names = new string[keys.Length];
            for (var index = 0; index < keys.Length; index++)
            {
                names[index] = keys[index].ToString();
            }

            return names;
        }

        /// <summary>
        /// A null array leaves all the defaults. A shorter array fills only its leading slots,
        /// extra names are ignored, and an unparsable name keeps that slot's default. For example,
        /// stored ["A", "B"] in the five-key layout gives A B J K L.
        /// </summary>
        private static void CopyKeyNames(string[] storedNames, Key[] destination)
        {
            if (storedNames == null) return;
            var count = Math.Min(storedNames.Length, destination.Length);
            for (var index = 0; index < count; index++)
                destination[index] = GameSettings.ParseLaneKey(storedNames[index], destination[index]);
        }

        /// <summary>
        /// Null and empty input both give the shared empty array. Array.Copy copies references, so
        /// the elements are the caller's profile objects.
        /// </summary>
        private static AudioOutputCalibrationProfile[] CloneProfiles(
            AudioOutputCalibrationProfile[] profiles)
        {
            if (profiles == null || profiles.Length == 0)
                return Array.Empty<AudioOutputCalibrationProfile>();
            var copy = new AudioOutputCalibrationProfile[profiles.Length];
            Array.Copy(profiles, copy, profiles.Length);
            return copy;
        }
    }
}
