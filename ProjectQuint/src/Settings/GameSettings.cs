/*
 * Keeps the player's options in memory as a GameSettings object, with starting values from
 * GameSettingsDefaults and legal ranges held as constants. Normalize is the repair step: it clamps
 * numbers, replaces undefined enum values with defaults, trims strings and untangles key bindings.
 * The loading and saving code elsewhere in this document runs it before values are used or
 * written. The Assign methods edit bindings mostly by swapping keys between lanes, the center
 * auxiliary key and scratch, so one key does not land on two bindings. The static helpers turn
 * settings into runtime numbers and labels, cycle menu choices with wraparound, and convert note
 * speeds from older files.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Gauge;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ProjectQuint.Settings
{
    /// <summary>
    /// One measured output-latency result, tied to an audio backend and a device by their
    /// identifiers. Arrays of these are kept on GameSettings and stored in the JSON document as
    /// nested objects.
    /// </summary>
    [Serializable]
    public sealed class AudioOutputCalibrationProfile
    {
        public const int CurrentAlgorithmVersion = 2;

        public int AlgorithmVersion;
        public string BackendId = string.Empty;
        public string DevicePersistentId = string.Empty;
        public string DeviceName = string.Empty;
        public int OutputLatencyMilliseconds;
        public int AcceptedSampleCount;
        public float MedianMilliseconds;
        public float MedianAbsoluteDeviationMilliseconds;
        public long CalibratedUtcTicks;

        /// <summary>
        /// A profile with a blank persistent ID never matches, even when the caller also passes a
        /// blank ID. Otherwise the backend ID and the device ID must both be equal, ignoring case,
        /// so "abc" and "ABC" count as the same backend.
        /// </summary>
        public bool Matches(string backendId, string devicePersistentId) =>
            !string.IsNullOrWhiteSpace(DevicePersistentId) &&
            string.Equals(BackendId, backendId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(DevicePersistentId, devicePersistentId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shared defaults used by GameSettings initializers, GameSettingsData field initializers and
    /// the fallbacks in normalization. The key arrays are static readonly but their elements can
    /// still be written, so GameSettings clones them instead of holding them.
    /// </summary>
    internal static class GameSettingsDefaults
    {
        public const float NoteSpeed = 4.3f;
        public const int JudgementOffsetMilliseconds = 0;
        public const int AudioOutputLatencyMilliseconds = 0;
        public const int MasterVolumePercent = 100;
        public const AudioDspBufferProfile AudioDspBuffer = AudioDspBufferProfile.Balanced;
        public const InputPollingRate InputPolling = InputPollingRate.Hz1000;
        public const FrameLimitMode FrameLimit = FrameLimitMode.Fps144;
        public const DisplayResolutionMode DisplayResolution = DisplayResolutionMode.FullHd;
        public const WindowMode DisplayMode = WindowMode.Fullscreen;
        public const bool ShowFpsCounter = false;
        public const bool BgaEnabled = true;
        public const BgaPlaybackMode BgaPlayback = BgaPlaybackMode.Full;
        public const BgaDisplayMode BgaMode = BgaDisplayMode.Full;
        public const bool VSyncEnabled = true;
        public const bool LaneSeparatorsEnabled = true;
        public const bool TimingMeterEnabled = false;
        public const bool GaugeFallbackEnabled = false;
        public const GameplayNoteSkin NoteSkin = GameplayNoteSkin.Bar;
        public const LongNoteVisualStyle LongNoteStyle = LongNoteVisualStyle.Full;
        public const int BackgroundDimPercent = 40;
        public const Key CenterAuxKey = Key.G;
        public const Key ScratchKey = Key.LeftShift;

        /// <summary>
        /// The five-key layout. Index 2 (J) is the lane that also accepts CenterAuxKey.
        /// NormalizeLaneKeys uses this array as its replacement pool when no other defaults are
        /// given.
        /// </summary>
        public static readonly Key[] LaneKeys =
        {
            Key.D,
            Key.F,
            Key.J,
            Key.K,
            Key.L
        };

        public static readonly Key[] FourKeyLaneKeys =
        {
            Key.D,
            Key.F,
            Key.J,
            Key.K
        };

        public static readonly Key[] SixKeyLaneKeys =
        {
            Key.D,
            Key.F,
            Key.G,
            Key.J,
            Key.K,
            Key.L
        };

        public static readonly Key[] SevenKeyLaneKeys =
        {
            Key.D,
            Key.F,
            Key.G,
            Key.Space,
            Key.J,
            Key.K,
            Key.L
        };
    }

    /// <summary>
    /// Setters accept any value. Ranges and enum validity are enforced only when Normalize runs, so
    /// code that reads a freshly assigned property can see an out-of-range number.
    /// </summary>
    internal sealed class GameSettings
    {
        /// <summary>
        /// LaneCount is the width of the five-key layout. It is also the keyCount value that
        /// enables the center auxiliary key in the profile methods.
        /// </summary>
        public const int LaneCount = 5;
        public const int CenterLaneIndex = 2;
        public const int MaximumKeyCount = 7;
        /// <summary>
        /// Binding slots after the seven lane positions: scratch is slot 7 and the center auxiliary
        /// key is slot 8, which makes BindingCount 9.
        /// </summary>
        public const int ScratchBindingIndex = MaximumKeyCount;
        public const int CenterAuxBindingIndex = MaximumKeyCount + 1;
        public const int BindingCount = CenterAuxBindingIndex + 1;
        public const float MinimumNoteSpeed = 0.5f;
        public const float MaximumNoteSpeed = 10f;
        /// <summary>
        /// Multiplier from the speed the player sees to the speed notes travel: the default 4.3
        /// becomes 6.02. ConvertPreV12NoteSpeed divides by it to go the other way.
        /// </summary>
        public const float NoteSpeedTravelScale = 1.4f;
        /// <summary>
        /// These are inclusive limits applied by Normalize. Calibration profiles are clamped to the
        /// same 0 to 500 ms latency range as the global setting.
        /// </summary>
        public const int MinimumJudgementOffsetMilliseconds = -200;
        public const int MaximumJudgementOffsetMilliseconds = 200;
        public const int MinimumAudioOutputLatencyMilliseconds = 0;
        public const int MaximumAudioOutputLatencyMilliseconds = 500;
        public const int MinimumMasterVolumePercent = 0;
        public const int MaximumMasterVolumePercent = 100;
        public const int MinimumBackgroundDimPercent = 0;
        public const int MaximumBackgroundDimPercent = 90;

        public float NoteSpeed { get; set; } = GameSettingsDefaults.NoteSpeed;
        public int JudgementOffsetMilliseconds { get; set; }
        public int AudioOutputLatencyMilliseconds { get; set; }
        /// <summary>
        /// The repository sets this to true when it upgrades an older document, and the legacy
        /// loader can also set it. Nothing in this class reads or clears it.
        /// </summary>
        public bool AudioOutputCalibrationMigrationPending { get; set; }
        public int MasterVolumePercent { get; set; } = GameSettingsDefaults.MasterVolumePercent;
        public AudioDspBufferProfile AudioDspBufferProfile { get; set; } = GameSettingsDefaults.AudioDspBuffer;
        public InputPollingRate InputPollingRate { get; set; } = GameSettingsDefaults.InputPolling;
        public string AudioOutputDeviceId { get; set; } = string.Empty;
        public string AudioOutputDeviceName { get; set; } = string.Empty;
        /// <summary>
        /// Normalize replaces a null array with an empty one but leaves null elements in place, so
        /// code that reads this array must skip nulls.
        /// </summary>
        public AudioOutputCalibrationProfile[] AudioOutputCalibrationProfiles { get; set; } =
            Array.Empty<AudioOutputCalibrationProfile>();
        public GameplayGearPosition GearPosition { get; set; } = GameplayGearPosition.Center;
        public bool ReactiveKeySoundsEnabled { get; set; }
        public LaneModifier LaneModifier { get; set; } = LaneModifier.Off;
        public GaugeMode GaugeType { get; set; } = GaugeMode.Normal;
        public bool GaugeFallbackEnabled { get; set; } = GameSettingsDefaults.GaugeFallbackEnabled;
        public GameplaySkin GameplaySkin { get; set; } = GameplaySkin.IceBlue;
        public GameplayNoteSkin NoteSkin { get; set; } = GameplayNoteSkin.Bar;
        public LongNoteVisualStyle LongNoteStyle { get; set; } = LongNoteVisualStyle.Full;
        public FrameLimitMode FrameLimitMode { get; set; } = GameSettingsDefaults.FrameLimit;
        public DisplayResolutionMode DisplayResolutionMode { get; set; } = GameSettingsDefaults.DisplayResolution;
        public WindowMode WindowMode { get; set; } = GameSettingsDefaults.DisplayMode;
        public bool ShowFpsCounter { get; set; } = GameSettingsDefaults.ShowFpsCounter;
        public bool BgaEnabled { get; set; } = GameSettingsDefaults.BgaEnabled;
        public bool BgaStaticBackgroundEnabled { get; set; }
        /// <summary>
        /// Stored as two flags so the JSON form keeps both. The getter ranks BgaEnabled first: Full
        /// if it is set, otherwise Static if the static flag is set, otherwise Black. Setting Full
        /// gives (true, false), Static gives (false, true), and Black or any undefined value gives
        /// (false, false).
        /// </summary>
        public BgaPlaybackMode BgaPlayback
        {
            get => BgaEnabled
                ? BgaPlaybackMode.Full
                : BgaStaticBackgroundEnabled ? BgaPlaybackMode.Static : BgaPlaybackMode.Black;
            set
            {
                BgaEnabled = value == BgaPlaybackMode.Full;
                BgaStaticBackgroundEnabled = value == BgaPlaybackMode.Static;
            }
        }
        public BgaDisplayMode BgaDisplayMode { get; set; } = GameSettingsDefaults.BgaMode;
        public bool VSyncEnabled { get; set; } = GameSettingsDefaults.VSyncEnabled;
        public bool LaneSeparatorsEnabled { get; set; } = GameSettingsDefaults.LaneSeparatorsEnabled;
        public bool TimingMeterEnabled { get; set; } = GameSettingsDefaults.TimingMeterEnabled;
        public int BackgroundDimPercent { get; set; } = GameSettingsDefaults.BackgroundDimPercent;
        public string SkippedUpdateVersion { get; set; } = string.Empty;
        public MusicSelectCompanion MusicSelectCompanion { get; set; } = MusicSelectCompanion.Lumen;
        public long LastUpdateCheckUtcTicks { get; set; }
        public string BmsLibraryRoot { get; set; } = string.Empty;
        /// <summary>
        /// These arrays are fixed at construction and edited in place. KeysFor and the Assign
        /// methods return and mutate these same instances, and the loading code copies into them
        /// instead of replacing them.
        /// </summary>
        public Key[] LaneKeys { get; } = (Key[])GameSettingsDefaults.LaneKeys.Clone();
        public Key[] FourKeyLaneKeys { get; } = (Key[])GameSettingsDefaults.FourKeyLaneKeys.Clone();
        public Key[] SixKeyLaneKeys { get; } = (Key[])GameSettingsDefaults.SixKeyLaneKeys.Clone();
        public Key[] SevenKeyLaneKeys { get; } = (Key[])GameSettingsDefaults.SevenKeyLaneKeys.Clone();
        public Key CenterAuxKey { get; set; } = GameSettingsDefaults.CenterAuxKey;
        public Key ScratchKey { get; set; } = GameSettingsDefaults.ScratchKey;

        /// <summary>
        /// Called by the loaders and by the repository's Save before serialization.
        /// </summary>
        public void Normalize()
        {
            // NoteSpeed uses float bounds of 0.5 to 10. The integer fields go through
            // Mathf.Clamp's int overload, so a 250 ms offset becomes 200 and -300 becomes -200.
            NoteSpeed = Mathf.Clamp(NoteSpeed, MinimumNoteSpeed, MaximumNoteSpeed);
            JudgementOffsetMilliseconds = Mathf.Clamp(
                JudgementOffsetMilliseconds,
                MinimumJudgementOffsetMilliseconds,
                MaximumJudgementOffsetMilliseconds);
            AudioOutputLatencyMilliseconds = Mathf.Clamp(
                AudioOutputLatencyMilliseconds,
                MinimumAudioOutputLatencyMilliseconds,
                MaximumAudioOutputLatencyMilliseconds);
            MasterVolumePercent = Mathf.Clamp(
                MasterVolumePercent,
                MinimumMasterVolumePercent,
                MaximumMasterVolumePercent);
            AudioDspBufferProfile = DefinedOrDefault(
                AudioDspBufferProfile,
                GameSettingsDefaults.AudioDspBuffer);
            InputPollingRate = DefinedOrDefault(
                InputPollingRate,
                GameSettingsDefaults.InputPolling);
            // Null strings become empty and surrounding whitespace is removed, so later
            // comparisons such as AudioOutputCalibrationProfile.Matches see trimmed IDs.
            AudioOutputDeviceId = AudioOutputDeviceId?.Trim() ?? string.Empty;
            AudioOutputDeviceName = AudioOutputDeviceName?.Trim() ?? string.Empty;
            AudioOutputCalibrationProfiles ??= Array.Empty<AudioOutputCalibrationProfile>();
            for (var index = 0; index < AudioOutputCalibrationProfiles.Length; index++)
            {
                var profile = AudioOutputCalibrationProfiles[index];
                // Null slots are skipped, not removed, so the array keeps its loaded length.
                if (profile == null) continue;
                profile.BackendId = profile.BackendId?.Trim() ?? string.Empty;
                profile.DevicePersistentId = profile.DevicePersistentId?.Trim() ?? string.Empty;
                profile.DeviceName = profile.DeviceName?.Trim() ?? string.Empty;
                profile.OutputLatencyMilliseconds = Mathf.Clamp(
                    profile.OutputLatencyMilliseconds,
                    MinimumAudioOutputLatencyMilliseconds,
                    MaximumAudioOutputLatencyMilliseconds);
                // A negative sample count becomes 0 and a negative deviation becomes 0.
                // MedianMilliseconds is left as stored.
                profile.AcceptedSampleCount = Math.Max(0, profile.AcceptedSampleCount);
                profile.MedianAbsoluteDeviationMilliseconds = Mathf.Max(
                    0f,
                    profile.MedianAbsoluteDeviationMilliseconds);
            }
            BackgroundDimPercent = Mathf.Clamp(
                BackgroundDimPercent,
                MinimumBackgroundDimPercent,
                MaximumBackgroundDimPercent);
            MusicSelectCompanion = DefinedOrDefault(
                MusicSelectCompanion,
                MusicSelectCompanion.Lumen);
            SkippedUpdateVersion = SkippedUpdateVersion?.Trim() ?? string.Empty;
            // Negative tick counts become 0.
            LastUpdateCheckUtcTicks = Math.Max(0L, LastUpdateCheckUtcTicks);
            BmsLibraryRoot ??= string.Empty;
            GearPosition = DefinedOrDefault(GearPosition, GameplayGearPosition.Center);
            LaneModifier = DefinedOrDefault(LaneModifier, LaneModifier.Off);
            GaugeType = DefinedOrDefault(GaugeType, GaugeMode.Normal);
            GameplaySkin = DefinedOrDefault(GameplaySkin, GameplaySkin.IceBlue);
            NoteSkin = DefinedOrDefault(NoteSkin, GameplayNoteSkin.Bar);
            LongNoteStyle = DefinedOrDefault(LongNoteStyle, LongNoteVisualStyle.Full);
            FrameLimitMode = DefinedOrDefault(FrameLimitMode, GameSettingsDefaults.FrameLimit);
            DisplayResolutionMode = DefinedOrDefault(
                DisplayResolutionMode,
                GameSettingsDefaults.DisplayResolution);
            WindowMode = DefinedOrDefault(WindowMode, GameSettingsDefaults.DisplayMode);
            BgaDisplayMode = DefinedOrDefault(BgaDisplayMode, GameSettingsDefaults.BgaMode);
            // Stops both BGA flags from being set at once. The getter would report Full either
            // way, but clearing the flag keeps the saved bgaStaticBackgroundEnabled in agreement
            // with BgaPlayback.
            if (BgaEnabled) BgaStaticBackgroundEnabled = false;

            // Order matters: the five-key lanes are repaired before the auxiliary key is checked
            // against them, so the auxiliary key is chosen against the final five-key keys.
            // Scratch is checked only for being assignable, not against any layout.
            NormalizeLaneKeys(LaneKeys);
            NormalizeLaneKeys(FourKeyLaneKeys, GameSettingsDefaults.FourKeyLaneKeys);
            NormalizeLaneKeys(SixKeyLaneKeys, GameSettingsDefaults.SixKeyLaneKeys);
            NormalizeLaneKeys(SevenKeyLaneKeys, GameSettingsDefaults.SevenKeyLaneKeys);
            CenterAuxKey = NormalizeCenterAuxKey(CenterAuxKey, LaneKeys);
            ScratchKey = NormalizeScratchKey(ScratchKey);
        }

        /// <summary>
        /// Clamps before scaling. A displayed 12 is treated as 10 and yields 14, and 0.2 yields 0.5
        /// × 1.4 = 0.7.
        /// </summary>
        public static float EffectiveNoteTravelSpeed(float displayedSpeed)
            => Mathf.Clamp(displayedSpeed, MinimumNoteSpeed, MaximumNoteSpeed)
                * NoteSpeedTravelScale;

        /// <summary>
        /// Inverse of EffectiveNoteTravelSpeed for values saved before schema 12. It divides by
        /// 1.4, clamps to 0.5–10, then multiplies by 10, rounds and divides by 10 so the result
        /// lands on a 0.1 step; MaximumNoteSpeed (10) serves as that factor. A stored 6.02 gives
        /// 4.3, 7 gives 5.0, and 20 gives 14.29, which clamps to 10.
        /// </summary>
        public static float ConvertPreV12NoteSpeed(float previousSpeed)
            => Mathf.Round(
                Mathf.Clamp(previousSpeed / NoteSpeedTravelScale, MinimumNoteSpeed, MaximumNoteSpeed)
                    * MaximumNoteSpeed) / MaximumNoteSpeed;

        /// <summary>
        /// Assigning a key already used by another lane swaps the two lanes. Taking the auxiliary
        /// or scratch key hands the lane's old key to that binding; the scratch key is refused
        /// while another lane still uses the old key. Returns false if nothing changed.
        /// </summary>
        public bool AssignLaneKey(int lane, Key key)
        {
            // An out-of-range lane or an unassignable key returns false before any binding is
            // touched.
            if (lane < 0 || lane >= LaneKeys.Length || !IsAssignableLaneKey(key))
            {
                return false;
            }

            // This is -1 when no five-key lane has the key; only the five-key layout is searched
            // here.
            var existingLane = Array.IndexOf(LaneKeys, key);
            if (existingLane == lane)
            {
                return false;
            }

            var previousKey = LaneKeys[lane];
            // When the lane takes the scratch key, IsKeyUsedByOtherLane looks for the lane's old
            // key in all four layouts, leaving out this slot. With default bindings, lane 0's old
            // key D also sits in the four-, six- and seven-key layouts, so the request is refused
            // and nothing changes.
            if (key == ScratchKey)
            {
                if (IsKeyUsedByOtherLane(LaneKeys, lane))
                {
                    return false;
                }

                ScratchKey = previousKey;
            }

            // Taking the auxiliary key hands it the lane's old key; otherwise a key already on
            // another lane is swapped. With defaults, assigning G to lane 0 leaves lanes G F J K L
            // and auxiliary D, and assigning F to lane 0 gives F D J K L.
            if (key == CenterAuxKey)
            {
                CenterAuxKey = previousKey;
            }
            else if (existingLane >= 0)
            {
                LaneKeys[existingLane] = previousKey;
            }

            LaneKeys[lane] = key;
            return true;
        }

        /// <summary>
        /// Only the five-key lanes are checked. A lane that holds the new key receives the old
        /// auxiliary key: with auxiliary G, taking J puts G on lane 2. Scratch and the other
        /// layouts are not consulted.
        /// </summary>
        public bool AssignCenterAuxKey(Key key)
        {
            if (!IsAssignableLaneKey(key) || key == CenterAuxKey)
            {
                return false;
            }

            var previousAuxiliaryKey = CenterAuxKey;
            var existingLane = Array.IndexOf(LaneKeys, key);
            if (existingLane >= 0)
            {
                LaneKeys[existingLane] = previousAuxiliaryKey;
            }

            CenterAuxKey = key;
            return true;
        }

        /// <summary>
        /// Five-key layout only. Lane 2 also answers to CenterAuxKey, so with defaults both J and G
        /// report as bound to lane 2.
        /// </summary>
        public bool IsKeyBoundToLane(int lane, Key key)
            => lane >= 0 && lane < LaneKeys.Length
                && (LaneKeys[lane] == key || (lane == CenterLaneIndex && CenterAuxKey == key));

        /// <summary>
        /// Returns the live array, so writes through it change the settings. Counts other than 4, 6
        /// and 7, including 5 and out-of-range values, all map to the five-key layout.
        /// </summary>
        public Key[] KeysFor(int keyCount) => keyCount switch
        {
            4 => FourKeyLaneKeys,
            6 => SixKeyLaneKeys,
            7 => SevenKeyLaneKeys,
            _ => LaneKeys
        };

        /// <summary>
        /// Swaps within one layout. It also hands the old key to scratch or, in five-key mode, to
        /// the auxiliary key when the new key was theirs, so no binding ends up shared. The scratch
        /// key is refused while a lane of any layout still uses the old key.
        /// </summary>
        public bool AssignProfileKey(int keyCount, int keyIndex, Key key)
        {
            // Every refusal happens before the first write, so a false result leaves all bindings
            // as they were.
            var keys = KeysFor(keyCount);
            if (keyIndex < 0 || keyIndex >= keys.Length || !IsAssignableLaneKey(key)) return false;
            var existing = Array.IndexOf(keys, key);
            if (existing == keyIndex) return false;
            var previous = keys[keyIndex];
            // Default example: giving the scratch key to four-key index 1 is refused, because the
            // old key F is still on the five-, six- and seven-key layouts.
            if (key == ScratchKey && IsKeyUsedByOtherLane(keys, keyIndex)) return false;
            // Swaps inside this layout only. The same key may still appear in other layouts.
            if (existing >= 0) keys[existing] = previous;
            keys[keyIndex] = key;
            if (key == ScratchKey) ScratchKey = previous;
            // The auxiliary key belongs only to the five-key layout, so it is handed the old key
            // only when keyCount is 5.
            if (keyCount == LaneCount && key == CenterAuxKey) CenterAuxKey = previous;
            return true;
        }

        /// <summary>
        /// Refused when any lane of any layout holds the key.
        /// </summary>
        public bool AssignScratchKey(Key key)
        {
            if (!IsAssignableLaneKey(key) || key == ScratchKey)
            {
                return false;
            }

            if (ContainsProfileKey(key))
            {
                return false;
            }

            ScratchKey = key;
            return true;
        }

        /// <summary>
        /// Clamps to the supported 4–7 range: 3 becomes 4 and 9 becomes 7.
        /// </summary>
        public static int NormalizeInputKeyCount(int keyCount)
            => Mathf.Clamp(keyCount, 4, 7);

        /// <summary>
        /// Wraps through the three profile values 0, 1 and 2. C#'s % keeps the sign of the left
        /// operand, so adding count and taking % again turns selected 0 with delta -1 into 2. An
        /// undefined current value starts from the default profile.
        /// </summary>
        public static AudioDspBufferProfile CycleAudioDspBufferProfile(
            AudioDspBufferProfile current, int delta)
        {
            var selected = Enum.IsDefined(typeof(AudioDspBufferProfile), current)
                ? (int)current
                : (int)GameSettingsDefaults.AudioDspBuffer;
            const int count = 3;
            return (AudioDspBufferProfile)(((selected + delta) % count + count) % count);
        }

        /// <summary>
        /// Balanced and any undefined value fall through to 256 samples.
        /// </summary>
        public static int RequestedDspBufferSamples(AudioDspBufferProfile profile) => profile switch
        {
            AudioDspBufferProfile.LowLatency => 128,
            AudioDspBufferProfile.Safe => 512,
            _ => 256
        };

        public static string AudioDspBufferProfileLabel(AudioDspBufferProfile profile) => profile switch
        {
            AudioDspBufferProfile.LowLatency => "LOW LATENCY",
            AudioDspBufferProfile.Safe => "SAFE",
            _ => "BALANCED"
        };

        /// <summary>
        /// Maps 4–7 onto 0–3, wraps, and maps back. 7 with delta +1 gives 4, and 4 with delta -1
        /// gives 7.
        /// </summary>
        public static int CycleInputKeyCount(int keyCount, int delta)
        {
            var selected = NormalizeInputKeyCount(keyCount) - 4;
            const int count = 4;
            return 4 + (((selected + delta) % count) + count) % count;
        }

        /// <summary>
        /// Cycles in the listed order. An unknown current value is treated as Hz1000, and Hz8000
        /// plus 1 wraps to Hz1000.
        /// </summary>
        public static InputPollingRate CycleInputPollingRate(InputPollingRate current, int delta)
        {
            var rates = new[]
            {
                InputPollingRate.Hz1000,
                InputPollingRate.Hz2000,
                InputPollingRate.Hz4000,
                InputPollingRate.Hz8000
            };
            var selected = Array.IndexOf(rates, current);
            if (selected < 0) selected = 0;
            return rates[((selected + delta) % rates.Length + rates.Length) % rates.Length];
        }

        /// <summary>
        /// The code treats each member's numeric value as its rate in hertz; undefined values
        /// report 1000.
        /// </summary>
        public static int InputPollingRateHz(InputPollingRate rate) =>
            !Enum.IsDefined(typeof(InputPollingRate), rate) ? 1000 : (int)rate;

        /// <summary>
        /// A stored number that is a defined member wins. Otherwise a legacy mode of 1 maps to
        /// Hz4000 and anything else to Hz1000, so 1500 with mode 0 gives Hz1000.
        /// </summary>
        public static InputPollingRate ParseInputPollingRate(int storedHz, int legacyProcessingMode = 0)
        {
            if (Enum.IsDefined(typeof(InputPollingRate), storedHz)) return (InputPollingRate)storedHz;
            return legacyProcessingMode == 1 ? InputPollingRate.Hz4000 : InputPollingRate.Hz1000;
        }

        /// <summary>
        /// When scratch is present it counts as gameplay lane 0, which shifts key indices by one.
        /// With seven keys and scratch, gameplay lane 4 reads key index 3, which is Space by
        /// default. Only the five-key layout lets CenterAuxKey also hit the center index.
        /// </summary>
        public bool IsKeyBoundToGameplayLane(
            int keyCount, bool hasScratch, int gameplayLane, Key key)
        {
            if (hasScratch && gameplayLane == 0)
            {
                return ScratchKey == key;
            }

            var keyIndex = gameplayLane - (hasScratch ? 1 : 0);
            var keys = KeysFor(keyCount);
            return keyIndex >= 0 && keyIndex < keys.Length
                && (keys[keyIndex] == key || (keyCount == LaneCount && keyIndex == CenterLaneIndex && CenterAuxKey == key));
        }

        /// <summary>
        /// An iterator, so the bindings are read when the sequence is enumerated, not when the
        /// method is called. It yields one key, or two for the five-key center lane, and skips the
        /// auxiliary key when it equals the lane key. An out-of-range lane yields nothing.
        /// </summary>
        public IEnumerable<Key> GameplayKeysForLane(int keyCount, bool hasScratch, int gameplayLane)
        {
            if (hasScratch && gameplayLane == 0)
            {
                yield return ScratchKey;
                yield break;
            }

            var keyIndex = gameplayLane - (hasScratch ? 1 : 0);
            var keys = KeysFor(keyCount);
            if (keyIndex < 0 || keyIndex >= keys.Length) yield break;
            yield return keys[keyIndex];
            if (keyCount == LaneCount && keyIndex == CenterLaneIndex && CenterAuxKey != keys[keyIndex])
            {
                yield return CenterAuxKey;
            }
        }

        /// <summary>
        /// lane must be 0 to 4; other values throw from the array index.
        /// </summary>
        public static string DefaultLaneKeyNameAt(int lane)
            => GameSettingsDefaults.LaneKeys[lane].ToString();

        /// <summary>
        /// An unparsable fallback name becomes Key.None, so a bad stored name paired with a bad
        /// fallback comes back as "None".
        /// </summary>
        public static string NormalizeLaneKeyPreferenceName(string storedName, string fallbackName)
        {
            var fallback = Enum.TryParse(
                fallbackName, ignoreCase: true, out Key parsedFallback)
                ? parsedFallback
                : Key.None;
            return ParseLaneKey(storedName, fallback).ToString();
        }

        /// <summary>
        /// Parses a key name ignoring case and accepts it only if IsAssignableLaneKey allows it.
        /// Anything else, including null, returns the fallback.
        /// </summary>
        public static Key ParseLaneKey(string storedName, Key fallback)
        {
            return Enum.TryParse(
                storedName,
                ignoreCase: true,
                out Key key)
                && IsAssignableLaneKey(key)
                ? key
                : fallback;
        }

        /// <summary>
        /// Key.None, values outside the Key enum, Escape, and the 1 and 2 keys on both the digit
        /// row and the numpad can never be bound.
        /// </summary>
        public static bool IsAssignableLaneKey(Key key) =>
            key != Key.None
            && Enum.IsDefined(typeof(Key), key)
            && key != Key.Escape
            && key != Key.Digit1
            && key != Key.Digit2
            && key != Key.Numpad1
            && key != Key.Numpad2;

        /// <summary>
        /// Display text only. Several labels, such as "L SHIFT", do not parse back through
        /// ParseLaneKey.
        /// </summary>
        public static string FormatLaneKeyLabel(Key key) => key switch
        {
            Key.Semicolon => ";",
            Key.Quote => "'",
            Key.Comma => ",",
            Key.Period => ".",
            Key.Slash => "/",
            Key.Backslash => "\\",
            Key.LeftBracket => "[",
            Key.RightBracket => "]",
            Key.Minus => "-",
            Key.Equals => "=",
            Key.Backquote => "`",
            Key.LeftShift => "L SHIFT",
            Key.RightShift => "R SHIFT",
            Key.LeftCtrl => "L CTRL",
            Key.RightCtrl => "R CTRL",
            Key.LeftAlt => "L ALT",
            Key.RightAlt => "R ALT",
            Key.LeftMeta => "L CMD",
            Key.RightMeta => "R CMD",
            Key.CapsLock => "CAPS",
            Key.Backspace => "DELETE",
            Key.Enter or Key.NumpadEnter => "ENTER",
            _ => NormalizeKeyLabel(key.ToString())
        };

        /// <summary>
        /// "Digit5" becomes "5". "Numpad5" becomes "NUM 5", with the suffix not upper-cased, so
        /// "NumpadPlus" becomes "NUM Plus". Other names are upper-cased, such as "Space" to
        /// "SPACE". The length checks stop a bare prefix from becoming an empty label.
        /// </summary>
        private static string NormalizeKeyLabel(string label)
        {
            if (label.StartsWith("Digit", StringComparison.Ordinal)
                && label.Length > "Digit".Length)
            {
                return label["Digit".Length..];
            }

            if (label.StartsWith("Numpad", StringComparison.Ordinal)
                && label.Length > "Numpad".Length)
            {
                return $"NUM {label["Numpad".Length..]}";
            }

            return label.ToUpperInvariant();
        }

        /// <summary>
        /// Unlimited maps to -1, which EffectiveTargetFrameRate treats as no cap. Undefined modes
        /// fall back to 144.
        /// </summary>
        public static int TargetFrameRate(FrameLimitMode mode) => mode switch
        {
            FrameLimitMode.Fps60 => 60,
            FrameLimitMode.Fps144 => 144,
            FrameLimitMode.Fps240 => 240,
            FrameLimitMode.Unlimited => -1,
            _ => 144,
        };

        /// <summary>
        /// A refresh rate that is NaN, infinite or below 1 leaves the requested rate unchanged.
        /// Otherwise vsync uses the rounded refresh rate, free presentation uses the request, and
        /// display-linked presentation caps the request at the refresh rate, with unlimited taking
        /// the refresh rate. Example: Fps240 on a 143.9 Hz display, with vsync off and
        /// display-linked presentation, rounds to 144 and then takes min(240, 144) = 144.
        /// </summary>
        public static int EffectiveTargetFrameRate(
            FrameLimitMode mode,
            double displayRefreshRate,
            bool vSyncEnabled,
            bool displayLinkedPresentation)
        {
            var requested = TargetFrameRate(mode);
            if (double.IsNaN(displayRefreshRate)
                || double.IsInfinity(displayRefreshRate)
                || displayRefreshRate < 1d)
                return requested;
            var refreshRate = Math.Max(1, (int)Math.Round(displayRefreshRate));
            if (vSyncEnabled) return refreshRate;
            if (!displayLinkedPresentation) return requested;
            if (requested <= 0) return refreshRate;
            return Math.Min(requested, refreshRate);
        }

        /// <summary>
        /// An unusable current rate never reports a change, while an unusable applied rate always
        /// does. Otherwise the difference must reach the tolerance: 59.94 against 60 differs by
        /// 0.06, under the default 0.5, so no change is reported.
        /// </summary>
        public static bool DisplayRefreshRateChanged(
            double appliedRefreshRate,
            double currentRefreshRate,
            double tolerance = 0.5d)
        {
            if (double.IsNaN(currentRefreshRate)
                || double.IsInfinity(currentRefreshRate)
                || currentRefreshRate < 1d)
                return false;

            if (double.IsNaN(appliedRefreshRate)
                || double.IsInfinity(appliedRefreshRate)
                || appliedRefreshRate < 1d)
                return true;

            return Math.Abs(currentRefreshRate - appliedRefreshRate) >= tolerance;
        }

        /// <summary>
        /// Undefined modes fall back to 1920×1080, the same as FullHd.
        /// </summary>
        public static Vector2Int ResolutionSize(DisplayResolutionMode mode) => mode switch
        {
            DisplayResolutionMode.Hd => new Vector2Int(1280, 720),
            DisplayResolutionMode.FullHd => new Vector2Int(1920, 1080),
            DisplayResolutionMode.QuadHd => new Vector2Int(2560, 1440),
            DisplayResolutionMode.UltraHd4K => new Vector2Int(3840, 2160),
            _ => new Vector2Int(1920, 1080)
        };

        /// <summary>
        /// Only Windowed maps to a window. Every other value, including undefined ones, maps to
        /// FullScreenWindow.
        /// </summary>
        public static FullScreenMode FullScreenModeFor(WindowMode mode) => mode switch
        {
            WindowMode.Windowed => FullScreenMode.Windowed,
            _ => FullScreenMode.FullScreenWindow
        };

        /// <summary>
        /// Clamps to 0–90 and then scales to 0–0.9: 40 gives 0.4 and 95 gives 0.9.
        /// </summary>
        public static float BackgroundDimOpacity(int percent)
            => Mathf.Clamp(percent, MinimumBackgroundDimPercent, MaximumBackgroundDimPercent) * 0.01f;

        /// <summary>
        /// Keeps the first occurrence of each assignable key and replaces invalid or repeated keys
        /// with the first default not yet taken. Replacement keys count as taken: [None, D, J, K,
        /// L] puts D on lane 0, then lane 1's D is a repeat and becomes F, giving D F J K L. If no
        /// default is free, the lane keeps its bad key.
        /// </summary>
        private static void NormalizeLaneKeys(Key[] laneKeys, Key[] defaults = null)
        {
            defaults ??= GameSettingsDefaults.LaneKeys;
            var usedKeys = new HashSet<Key>();
            for (var lane = 0; lane < laneKeys.Length; lane++)
            {
                var key = laneKeys[lane];
                if (IsAssignableLaneKey(key) && usedKeys.Add(key))
                {
                    continue;
                }

                for (var fallbackIndex = 0; fallbackIndex < defaults.Length; fallbackIndex++)
                {
                    var fallbackKey = defaults[fallbackIndex];
                    // HashSet.Add returns false for a key already taken, so the loop moves on to
                    // the next default.
                    if (!usedKeys.Add(fallbackKey))
                    {
                        continue;
                    }

                    laneKeys[lane] = fallbackKey;
                    break;
                }
            }
        }

        /// <summary>
        /// Keeps the key if it is assignable and not on a five-key lane. Otherwise it tries G, H,
        /// Space, S and A in that order, then each Key value in enum order. Only after that does it
        /// return the default G, even if a lane holds it.
        /// </summary>
        private static Key NormalizeCenterAuxKey(Key key, Key[] laneKeys)
        {
            if (IsAssignableLaneKey(key) && Array.IndexOf(laneKeys, key) < 0)
            {
                return key;
            }

            foreach (var fallbackKey in new[] { Key.G, Key.H, Key.Space, Key.S, Key.A })
            {
                if (IsAssignableLaneKey(fallbackKey) && Array.IndexOf(laneKeys, fallbackKey) < 0)
                {
                    return fallbackKey;
                }
            }

            foreach (var fallbackKey in Enum.GetValues(typeof(Key)))
            {
                var candidate = (Key)fallbackKey;
                if (IsAssignableLaneKey(candidate) && Array.IndexOf(laneKeys, candidate) < 0)
                {
                    return candidate;
                }
            }

            return GameSettingsDefaults.CenterAuxKey;
        }

        /// <summary>
        /// Only assignability is checked here; clashes with lane keys are not resolved.
        /// </summary>
        private static Key NormalizeScratchKey(Key key)
            => IsAssignableLaneKey(key) ? key : GameSettingsDefaults.ScratchKey;

        /// <summary>
        /// Searches all four layouts, so a key counts as used if any layout binds it.
        /// </summary>
        private bool ContainsProfileKey(Key key)
            => Array.IndexOf(FourKeyLaneKeys, key) >= 0
                || Array.IndexOf(LaneKeys, key) >= 0
                || Array.IndexOf(SixKeyLaneKeys, key) >= 0
                || Array.IndexOf(SevenKeyLaneKeys, key) >= 0;

        /// <summary>
        /// Blanks the slot with Key.None while ContainsProfileKey runs, so this exact position is
        /// ignored. The same key elsewhere in this layout or in any other layout still counts, and
        /// the slot is restored before returning.
        /// </summary>
        private bool IsKeyUsedByOtherLane(Key[] keys, int keyIndex)
        {
            var current = keys[keyIndex];
            keys[keyIndex] = Key.None;
            var used = ContainsProfileKey(current);
            keys[keyIndex] = current;
            return used;
        }

        /// <summary>
        /// Any value that is not a named member of TEnum, such as a stray stored int cast to the
        /// enum, becomes the fallback.
        /// </summary>
        private static TEnum DefinedOrDefault<TEnum>(
            TEnum value, TEnum fallback) where TEnum : struct, Enum
            => Enum.IsDefined(typeof(TEnum), value) ? value : fallback;
    }
}
