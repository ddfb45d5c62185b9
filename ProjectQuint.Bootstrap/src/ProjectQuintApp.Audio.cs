/*
 * Handles the options-screen actions for audio output, display timing, input bindings and cache
 * upkeep. ChangeSelectedOption routes each category and row to a per-setting method, and most of
 * those change a field, apply it to Unity or the audio backend, then call PersistSettings. Held
 * input instead goes through ChangeSelectedContinuousOption, which skips saving and marks
 * _continuousOptionsDirty until CommitContinuousOptionsIfNeeded saves once. ConfigureAudioBackend
 * at startup and RestartFmodCore later both replace _audioBackendFactory, _audioClock and
 * _songLoadCoordinator together, so all three come from the same backend. Slow cache work runs on
 * Task.Run and is polled once per frame by coroutines that write status strings for display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ProjectQuint.Audio;
using ProjectQuint.Features.Loading;
using ProjectQuint.Features.Flow;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using ProjectQuint.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ProjectQuint.Bootstrap
{
    public sealed partial class ProjectQuintApp
    {
        /// <summary>
        /// Moves the saved output device one place forward or back in the backend's device list,
        /// then restarts FMOD Core on it. It acts only in Options mode, only when no reset is under
        /// way, and only when the active factory is the FMOD Core one; with the Unity backend it
        /// does nothing.
        /// </summary>
        private void CycleAudioOutputDevice(int delta)
        {
            if (_mode != AppMode.Options || IsAudioSystemResetting ||
                _audioBackendFactory is not FmodCoreSongAudioBackendFactory backend) return;

            // The list is refreshed first so the index is taken from current devices; a refresh
            // failure is reported and no restart is attempted.
            try { backend.RefreshOutputDevices(); }
            catch (Exception error)
            {
                _audioDspStatus = "DEVICE LIST FAILED  //  " + error.Message;
                Debug.LogError("[ProjectQuint Audio] " + _audioDspStatus);
                return;
            }

            IReadOnlyList<AudioOutputDeviceInfo> devices = backend.OutputDevices;
            if (devices == null || devices.Count == 0)
            {
                _audioDspStatus = "NO COREAUDIO OUTPUT DEVICES FOUND";
                return;
            }

            // With no saved id, entry 0 counts as current, so the first forward press selects
            // entry 1 and the first backward press selects the last entry.
            int currentIndex = 0;
            if (!string.IsNullOrWhiteSpace(_settings.AudioOutputDeviceId))
            {
                currentIndex = -1;
                for (int i = 0; i < devices.Count; i++)
                {
                    if (string.Equals(devices[i].PersistentId, _settings.AudioOutputDeviceId,
                        StringComparison.Ordinal)) { currentIndex = i; break; }
                }
                // The saved output is no longer listed; advance from the first entry.
                if (currentIndex < 0) currentIndex = 0;
            }

            // Any delta size collapses to a single step, so one input never skips over devices.
            int direction = delta < 0 ? -1 : 1;
            // The double modulo keeps negative steps in range: with 3 devices, current 0 and
            // direction -1, (0 - 1) % 3 is -1, plus 3 is 2, and 2 % 3 is 2, the last entry. With a
            // single device the result is always 0.
            int selectedIndex = ((currentIndex + direction) % devices.Count + devices.Count) % devices.Count;
            AudioOutputDeviceInfo selected = devices[selectedIndex];
            // The buffer profile is kept as is. A system-default entry passes an empty name so no
            // device name is stored for it, and true makes the status report the applied device
            // rather than the buffer profile.
            RestartFmodCore(
                _audioDspBufferProfile,
                selected.PersistentId,
                selected.IsSystemDefault ? string.Empty : selected.Name,
                true);
        }

        /// <summary>
        /// Refreshes the CoreAudio device catalogue only when Audio settings are opened.
        /// The FMOD System remains the same; gameplay and judgements do not pause.
        /// </summary>
        private void RefreshAudioOutputDevices()
        {
            if (_audioBackendFactory is not FmodCoreSongAudioBackendFactory backend ||
                IsAudioSystemResetting) return;
            // A failure is written to the status and the log but not rethrown, so switching to the
            // Audio category still completes.
            try { backend.RefreshOutputDevices(); }
            catch (Exception error)
            {
                _audioDspStatus = "DEVICE LIST FAILED  //  " + error.Message;
                Debug.LogError("[ProjectQuint Audio] " + _audioDspStatus);
            }
        }

        /// <summary>
        /// Tears down and recreates only the concrete FMOD Core backend.
        /// </summary>
        private void RestartFmodCore(
            AudioDspBufferProfile profile,
            string requestedOutputDeviceId,
            string requestedOutputDeviceName,
            bool deviceSelectionChange)
        {
            // An enum value outside the defined set, such as an integer cast from stored data,
            // becomes Balanced before the buffer size is looked up.
            profile = Enum.IsDefined(typeof(AudioDspBufferProfile), profile)
                ? profile
                : AudioDspBufferProfile.Balanced;
            // When PrepareForAudioReset returns false, nothing is created or disposed and the
            // current backend stays in use.
            if (!PrepareForAudioReset())
            {
                _audioDspStatus = "RESET BLOCKED  //  RETURN TO HOME OR OPTIONS";
                return;
            }
            // The flag is cleared in finally, so every exit path releases it, including exceptions
            // and the normal path.
            _audioBackendResetting = true;
            FmodCoreSongAudioBackendFactory replacement = null;
            try
            {
                int bufferLength = GameSettings.RequestedDspBufferSamples(profile);
                // The replacement is built before anything is swapped, so if its constructor
                // throws, the old factory, clock and coordinator are still in place and the catch
                // only sets the status.
                replacement = new FmodCoreSongAudioBackendFactory(
                    (uint)bufferLength,
                    requestedOutputDeviceId);
                // The snapshot is read once here and reused below for both the status text and the
                // log line.
                AudioOutputConfigurationSnapshot replacementOutput = replacement.OutputConfiguration;

                // The old factory is held aside and disposed only after the replacement is wired
                // in and calibration is restored.
                ISongAudioBackendFactory previous = _audioBackendFactory;
                _audioBackendFactory = replacement;
                _audioClock = replacement.Clock;
                // The clock and load coordinator are rebuilt from the replacement so neither keeps
                // a reference to the factory about to be disposed.
                _songLoadCoordinator = new SongLoadCoordinator(gameObject, replacement);
                _audioBackendInitializationError = string.Empty;
                _audioDspBufferProfile = profile;
                if (replacement.DeviceSelectionFallback)
                {
                    // The selected output no longer exists; persist the
                    // fallback together with the new FMOD System.
                    _settings.AudioOutputDeviceId = string.Empty;
                    _settings.AudioOutputDeviceName = string.Empty;
                    _audioDspStatus = "SAVED DEVICE UNAVAILABLE  //  SYSTEM DEFAULT APPLIED";
                }
                else
                {
                    _settings.AudioOutputDeviceId = replacement.SelectedOutputDeviceId;
                    // A device name is saved only when a concrete device id was selected; a
                    // system-default selection leaves both fields empty.
                    _settings.AudioOutputDeviceName = string.IsNullOrWhiteSpace(replacement.SelectedOutputDeviceId)
                        ? string.Empty
                        : requestedOutputDeviceName ?? string.Empty;
                    // Device changes report the device name, while buffer-only restarts report how
                    // the requested buffer was applied.
                    _audioDspStatus = deviceSelectionChange
                        ? "OUTPUT DEVICE APPLIED  //  " + replacementOutput.DeviceName
                        : FormatAudioDspStatus(profile, replacementOutput);
                }
                // Clearing the local hands ownership to _audioBackendFactory, so an exception
                // after this point does not make the catch block dispose the backend now in use.
                replacement = null;
                // The new FMOD Core session is live; restore that device's
                // calibration before writing the settings.
                RestoreActiveDeviceAudioCalibration();

                // Errors while disposing the old backend are logged and swallowed so they cannot
                // skip PersistSettings or undo the switch already made.
                if (previous is IDisposable disposablePrevious)
                {
                    try { disposablePrevious.Dispose(); }
                    catch (Exception error) { Debug.LogException(error); }
                }
                PersistSettings();
                Debug.Log($"[ProjectQuint Audio] FMOD Core restarted; {replacementOutput.AppliedLabel}; " +
                    $"saved device '{_settings.AudioOutputDeviceName}'.");
            }
            catch (Exception error)
            {
                // This disposes only a replacement that was never installed; after the hand-off,
                // replacement is null and the live backend is kept.
                replacement?.Dispose();
                _audioDspStatus = $"FMOD RESET FAILED  //  {error.Message}";
                Debug.LogError("[ProjectQuint Audio] " + _audioDspStatus);
            }
            finally
            {
                _audioBackendResetting = false;
            }
        }

        /// <summary>
        /// Builds the buffer status line. If the backend used a different length than requested,
        /// for example 512 samples for a 256 request, both numbers are shown; otherwise it names
        /// the profile label and the backend id.
        /// </summary>
        private static string FormatAudioDspStatus(AudioDspBufferProfile profile,
            AudioOutputConfigurationSnapshot output)
        {
            int requestedSamples = GameSettings.RequestedDspBufferSamples(profile);
            if (output.BufferLength != requestedSamples)
            {
                return $"{output.BackendId} USED {output.BufferLength} SAMPLES FOR {requestedSamples} REQUEST";
            }
            return GameSettings.AudioDspBufferProfileLabel(profile) +
                " APPLIED TO " + output.BackendId;
        }

        /// <summary>
        /// Handles an external output device change from the main thread.
        /// Loaded song resources are discarded and the player returns to the
        /// song list or logo screen.
        /// </summary>
        private void HandleExternalAudioConfigurationChange()
        {
            // The comparison with true makes a null controller and a false result both return
            // early.
            if (_audioDspBufferController?.ConsumeExternalDeviceChange() != true) return;

            AudioDspConfigurationSnapshot output = _audioDspBufferController.Snapshot;
            // Song resources are dropped when a song is prepared or the mode is gameplay, paused,
            // game over or a results screen. Home, Library and Options keep their state.
            bool discardGeneratedResources = _preparedSong != null ||
                _mode == AppMode.Gameplay || _mode == AppMode.Paused ||
                _mode == AppMode.GameOver || _mode == AppMode.Results || _mode == AppMode.CourseResults;
            if (discardGeneratedResources)
            {
                ClearLoadedSongState();
                _courseSession.ClearRun();
                // Returns to the song list when the library is ready, otherwise to the home
                // screen, and then refreshes the library thumbnail.
                _mode = _libraryReady ? AppMode.Library : AppMode.Home;
                RefreshLibraryThumbnail();
            }

            _audioDspStatus = "AUDIO DEVICE CHANGED  //  GENERATED AUDIO RELOAD REQUIRED";
            // Force one system update so the device change is processed even
            // while nothing is playing.
            (_audioBackendFactory as FmodCoreSongAudioBackendFactory)?.UpdateAudioSystem();
            // Calibration is restored after the forced system update, for whichever device is now
            // active.
            RestoreActiveDeviceAudioCalibration();
            Debug.LogWarning("[ProjectQuint Audio] Output device configuration changed; " +
                output.AppliedLabel + ". " +
                $"Active generated song resources discarded: {discardGeneratedResources}.");
        }

        /// <summary>
        /// Applies the master volume. Continuous input passes persist = false so
        /// the value is saved once when the adjustment is committed.
        /// </summary>
        private void ChangeMasterVolume(int volumePercent, bool persist = true)
        {
            // The value is clamped before the comparison, so a push past either limit while
            // already at that limit returns early with no apply and no save.
            int clamped = Mathf.Clamp(volumePercent, GameSettings.MinimumMasterVolumePercent, GameSettings.MaximumMasterVolumePercent);
            if (_masterVolumePercent == clamped) return;
            _masterVolumePercent = clamped;
            ApplyMasterVolume();
            if (persist) PersistSettings();
        }

        private void ApplyMasterVolume()
        {
            // The percentage maps linearly to gain, so 80 becomes 0.8, and the same value goes to
            // both targets.
            float volume = _masterVolumePercent * 0.01f;
            // Drive both the Unity listener and the song audio master volume.
            AudioListener.volume = volume;
            // _audio may be null, for example before a song is loaded; the listener volume is
            // still set in that case.
            _audio?.SetMasterVolume(volume);
        }

        /// <summary>
        /// Chooses the song audio backend from command-line arguments at startup. A parse error or
        /// a constructor exception is kept in _audioBackendInitializationError. If no factory was
        /// assigned, the Unity backend is used, so the clock and load coordinator below always get
        /// a factory.
        /// </summary>
        private void ConfigureAudioBackend(string[] commandLineArguments)
        {
            _audioBackendInitializationError = string.Empty;
            if (!AudioBackendSelection.TryParse(commandLineArguments,
                    out SongAudioBackendKind selectedKind, out string parseError))
            {
                _audioBackendInitializationError = parseError;
            }
            // selectedKind is stored even when parsing failed; the error string is then non-empty,
            // so no factory is built from it.
            _audioBackendKind = selectedKind;
            if (string.IsNullOrWhiteSpace(_audioBackendInitializationError))
            {
                try
                {
                    // Only FmodCore selects the FMOD factory; every other kind maps to the Unity
                    // factory.
                    _audioBackendFactory = selectedKind switch
                    {
                        SongAudioBackendKind.FmodCore =>
                            new FmodCoreSongAudioBackendFactory(
                                (uint)GameSettings.RequestedDspBufferSamples(_audioDspBufferProfile),
                                _settings.AudioOutputDeviceId),
                        _ => new UnitySongAudioBackendFactory()
                    };
                }
                catch (Exception error)
                {
                    _audioBackendInitializationError = error.Message;
                }
            }
            // This fallback covers both a parse error and a failed FMOD Core constructor.
            if (_audioBackendFactory == null)
            {
                _audioBackendFactory = new UnitySongAudioBackendFactory();
                Debug.LogError("[ProjectQuint Audio] Requested backend is unavailable: " +
                    _audioBackendInitializationError);
            }
            _audioClock = _audioBackendFactory.Clock;
            _songLoadCoordinator = new SongLoadCoordinator(gameObject, _audioBackendFactory);
            // The status is set only when initialization succeeded; after an error the status
            // keeps its earlier value.
            if (string.IsNullOrWhiteSpace(_audioBackendInitializationError))
            {
                if (_audioBackendFactory is FmodCoreSongAudioBackendFactory appliedFmod &&
                    appliedFmod.DeviceSelectionFallback)
                {
                    // This matches the fallback in RestartFmodCore: the saved id and name are
                    // cleared when the requested device was not used.
                    _settings.AudioOutputDeviceId = string.Empty;
                    _settings.AudioOutputDeviceName = string.Empty;
                    _audioDspStatus = "SAVED DEVICE UNAVAILABLE  //  SYSTEM DEFAULT APPLIED";
                }
                else
                {
                    _audioDspStatus = FormatAudioDspStatus(_audioDspBufferProfile,
                        _audioBackendFactory.OutputConfiguration);
                }
            }

            Debug.Log("[ProjectQuint Audio] Selected backend " +
                $"{_audioBackendFactory.BackendId}/{_audioClock.ClockId}; " +
                $"{_audioBackendFactory.OutputConfiguration.AppliedLabel}.");
        }

        private void ToggleReactiveKeySounds()
        {
            _reactiveKeySoundsEnabled = !_reactiveKeySoundsEnabled;
            PersistSettings();
        }

        private void CycleFrameLimit(int delta)
        {
            // Wraps across four frame-limit modes.
            const int Count = 4;
            int index = ((int)_frameLimitMode + delta) % Count;
            // The % operator in C# keeps the sign of the dividend, so going back from 0 gives -1,
            // and adding 4 makes it 3, the last mode.
            if (index < 0) index += Count;
            _frameLimitMode = (FrameLimitMode)index;
            ApplyFrameLimit();
            PersistSettings();
        }

        private void ApplyFrameLimit()
        {
            // VSync must be chosen before frameRate.
            QualitySettings.vSyncCount = _vSyncEnabled ? 1 : 0;
            // The rate used for this policy is recorded so
            // ReapplyFrameLimitWhenDisplayRefreshRateChanges can tell when the display no longer
            // matches it.
            double displayRefreshRate = Screen.currentResolution.refreshRateRatio.value;
            _appliedDisplayRefreshRate = displayRefreshRate;
            // The effective rate depends on the mode, the display rate, VSync and display-linked
            // presentation, so it can differ from the requested rate; both are logged.
            _effectiveTargetFrameRate = GameSettings.EffectiveTargetFrameRate(
                _frameLimitMode, displayRefreshRate, _vSyncEnabled, UsesDisplayLinkedPresentation);
            Application.targetFrameRate = _effectiveTargetFrameRate;
            Debug.Log("[ProjectQuint Display] Frame policy: requested " +
                $"{FormatFrameRate(GameSettings.TargetFrameRate(_frameLimitMode))}, effective " +
                $"{FormatFrameRate(_effectiveTargetFrameRate)}, display {displayRefreshRate:0.##}Hz, " +
                $"VSync {(_vSyncEnabled ? "ON" : "OFF")}, DisplayLink {(UsesDisplayLinkedPresentation ? "ON" : "OFF")}.");
        }

        /// <summary>
        /// Re-applies the frame limit when the display refresh rate changes,
        /// checking at most every 0.25 seconds instead of on every frame.
        /// </summary>
        private void ReapplyFrameLimitWhenDisplayRefreshRateChanges()
        {
            if (!UsesDisplayLinkedPresentation) return;
            double now = Time.realtimeSinceStartupAsDouble;
            // The first call proceeds at once while the next-check time is still at its initial
            // value; after that, real time must pass 0.25 s between checks.
            if (now < _nextDisplayRefreshCheckRealtime) return;
            _nextDisplayRefreshCheckRealtime = now + 0.25d;
            double currentRefreshRate = Screen.currentResolution.refreshRateRatio.value;
            // The 0.5 Hz tolerance goes to DisplayRefreshRateChanged; when it reports no change,
            // the check waits for the next window.
            if (!GameSettings.DisplayRefreshRateChanged(
                    _appliedDisplayRefreshRate, currentRefreshRate, 0.5d))
            {
                return;
            }
            ApplyFrameLimit();
        }

        /// <summary>
        /// Zero or a negative value means no frame cap and is shown as UNLIMITED.
        /// </summary>
        private static string FormatFrameRate(int framesPerSecond) =>
            framesPerSecond <= 0 ? "UNLIMITED" : $"{framesPerSecond} FPS";

        private static bool UsesDisplayLinkedPresentation => true;

        private void ToggleVSync()
        {
            _vSyncEnabled = !_vSyncEnabled;
            // Re-apply VSync and its FPS clamp as an ordered pair.
            ApplyFrameLimit();
            PersistSettings();
        }

        private void CycleDisplayResolution(int delta)
        {
            // Wraps across four resolution modes with the same negative-index correction as
            // CycleFrameLimit.
            const int Count = 4;
            int index = ((int)_displayResolutionMode + delta) % Count;
            if (index < 0) index += Count;
            _displayResolutionMode = (DisplayResolutionMode)index;
            // Settings are saved before the resolution is applied here, the reverse of the order
            // used for the frame limit.
            PersistSettings();
            ApplyResolution();
        }

        private void ApplyResolution()
        {
            Vector2Int size = GameSettings.ResolutionSize(_displayResolutionMode);
            // Both the resolution mode and the window mode are applied together, so cycling either
            // one re-applies both.
            Screen.SetResolution(size.x, size.y, GameSettings.FullScreenModeFor(_windowMode));
        }

        private void CycleWindowMode(int delta)
        {
            // Two window modes: from 0 with delta -1, -1 % 2 is -1, plus 2 gives 1.
            const int Count = 2;
            int index = ((int)_windowMode + delta) % Count;
            if (index < 0) index += Count;
            _windowMode = (WindowMode)index;
            PersistSettings();
            ApplyResolution();
        }

        private void ToggleFpsCounter()
        {
            _showFpsCounter = !_showFpsCounter;
            // Resetting the accumulators starts a fresh window each time, so a stale partial
            // sample never carries into the next reading, and the display shows 0 until the first
            // window completes.
            _fpsSampleFrames = 0;
            _fpsSampleElapsed = 0f;
            _displayedFps = 0f;
            PersistSettings();
        }

        private void CycleBgaPlaybackMode(int delta)
        {
            const int Count = 3;
            int index = ((int)_bgaPlaybackMode + delta) % Count;
            if (index < 0) index += Count;
            _bgaPlaybackMode = (BgaPlaybackMode)index;
            // When DynamicBgaEnabled is false for the new mode, _bga is cleared if it exists.
            if (!DynamicBgaEnabled) _bga?.Clear();
            PersistSettings();
        }

        private void ChangeBackgroundDim(int deltaPercent, bool persist = true)
        {
            // Dim moves in the steps the callers pass (5 percent per press) and stops at the
            // bounds. It saves even when the clamped value did not change.
            _backgroundDimPercent = Mathf.Clamp(
                _backgroundDimPercent + deltaPercent,
                GameSettings.MinimumBackgroundDimPercent,
                GameSettings.MaximumBackgroundDimPercent);
            if (persist) PersistSettings();
        }

        private void UpdateFpsSample()
        {
            // Accumulate discrete frames plus real time, then publish a
            // value about every 0.35 seconds.
            if (!_showFpsCounter) return;
            // Unscaled delta time is used so time-scale changes do not distort the count.
            _fpsSampleFrames++;
            _fpsSampleElapsed += Time.unscaledDeltaTime;
            // Nothing is published until 0.35 s has built up; for example, 42 frames over 0.35 s
            // gives 120 FPS.
            if (_fpsSampleElapsed < 0.35f) return;
            _displayedFps = CalculateFrameRate(_fpsSampleFrames, _fpsSampleElapsed);
            _fpsSampleFrames = 0;
            _fpsSampleElapsed = 0f;
        }

        internal static float CalculateFrameRate(int frames, float elapsedSeconds)
        {
            // Zero frames or zero time give 0 instead of dividing by zero.
            return frames <= 0 || elapsedSeconds <= 0f ? 0f : frames / elapsedSeconds;
        }

        private void AssignInputBinding(int binding, Key key)
        {
            // The scratch index always goes to the scratch key. The center aux index is handled
            // separately only in the 5-key profile; in other profiles it falls through as an
            // ordinary profile key.
            bool assigned = binding switch
            {
                GameSettings.ScratchBindingIndex => _settings.AssignScratchKey(key),
                GameSettings.CenterAuxBindingIndex when _optionsInputKeyCount == 5 => _settings.AssignCenterAuxKey(key),
                _ => _settings.AssignProfileKey(_optionsInputKeyCount, binding, key)
            };
            // A rejected assignment skips both saving and the label refresh.
            if (!assigned) return;

            PersistSettings();
            RefreshLaneKeyLabels();
        }

        private void CycleInputProfile(int delta)
        {
            // The profile change is not saved here. The row is reset and any pending rebind is
            // cancelled so no key is assigned to a lane from the old layout.
            _optionsInputKeyCount = GameSettings.CycleInputKeyCount(_optionsInputKeyCount, delta);
            _optionsSelectedRow = 0;
            _rebindLane = -1;
            RefreshLaneKeyLabels();
        }

        private void CycleOptionsCategory(int delta)
        {
            SetOptionsCategory(ProjectQuintPresentation.CycleOptionsCategory(_optionsCategory, delta));
        }

        private void SetOptionsCategory(OptionsCategory category)
        {
            // A zero-step cycle normalizes the requested category. Choosing the same category
            // returns early, so its row, rebind and import confirmation state are kept.
            OptionsCategory normalized = ProjectQuintPresentation.CycleOptionsCategory(category, 0);
            if (_optionsCategory == normalized) return;
            _optionsCategory = normalized;
            _optionsSelectedRow = 0;
            _optionsValueKeyRepeat.Reset();
            _rebindLane = -1;
            _profileImportConfirmationPending = false;
            // The device list is refreshed only when entering Audio, not on every frame spent
            // there.
            if (_optionsCategory == OptionsCategory.Audio) RefreshAudioOutputDevices();
        }

        private void ChangeSelectedOption(int direction)
        {
            // Any input is reduced to -1 or +1. Rows without a case below do nothing.
            direction = direction < 0 ? -1 : 1;
            switch (_optionsCategory)
            {
                case OptionsCategory.Gameplay:
                    // Note speed moves 0.1 per press, and judgement offset moves one unit.
                    if (_optionsSelectedRow == 0) ChangeNoteSpeed(direction * 0.1f);
                    else ChangeJudgementOffset(direction);
                    break;
                case OptionsCategory.Input:
                    if (_optionsSelectedRow == 0) CycleInputProfile(direction);
                    else _rebindLane = ProjectQuintPresentation.InputBindingForRow(_optionsSelectedRow, _optionsInputKeyCount);
                    break;
                case OptionsCategory.Latency:
                    switch (_optionsSelectedRow)
                    {
                        case 0: CycleInputPollingRate(direction); break;
                        // The buffer profile appears in both the Latency and Audio categories, and
                        // so does output latency, at different row numbers.
                        case 1: CycleAudioDspBufferProfile(direction); break;
                        case 2: ChangeAudioOutputLatency(direction); break;
                        case 3: OpenAudioSyncCalibration(); break;
                    }
                    break;
                case OptionsCategory.Audio:
                    switch (_optionsSelectedRow)
                    {
                        case 0: ChangeMasterVolume(_masterVolumePercent + direction); break;
                        case 1: ToggleReactiveKeySounds(); break;
                        case 2: CycleAudioOutputDevice(direction); break;
                        case 3: CycleAudioDspBufferProfile(direction); break;
                        case 4: ChangeAudioOutputLatency(direction); break;
                        case 5: RequestClearPremixCache(); break;
                        case 6: OpenPackCacheManager(); break;
                    }
                    break;
                case OptionsCategory.Display:
                    switch (_optionsSelectedRow)
                    {
                        case 0: CycleFrameLimit(direction); break;
                        case 1: ToggleVSync(); break;
                        case 2: CycleDisplayResolution(direction); break;
                        case 3: CycleWindowMode(direction); break;
                        case 4: ToggleFpsCounter(); break;
                        case 5: CycleBgaPlaybackMode(direction); break;
                        case 6: CycleBgaDisplayMode(direction); break;
                        // Background dim moves 5 percent per press.
                        case 7: ChangeBackgroundDim(direction * 5); break;
                    }
                    break;
                case OptionsCategory.Data:
                    // Row 0 exports, row 1 imports, and any other row requests an update check.
                    if (_optionsSelectedRow == 0) ExportProfileArchive();
                    else if (_optionsSelectedRow == 1) RequestOrImportProfileArchive();
                    else RequestUpdateCheck(true);
                    break;
            }
        }

        private bool IsSelectedOptionContinuous()
        {
            // These row numbers must match those in ChangeSelectedContinuousOption and
            // CommitContinuousOptionsIfNeeded: Gameplay rows 0 and 1, Latency row 2, Audio rows 0
            // and 4, Display row 7.
            return _optionsCategory switch
            {
                OptionsCategory.Gameplay => _optionsSelectedRow is >= 0 and <= 1,
                OptionsCategory.Latency => _optionsSelectedRow == 2,
                OptionsCategory.Audio => _optionsSelectedRow is 0 or 4,
                OptionsCategory.Display => _optionsSelectedRow == 7,
                _ => false
            };
        }

        /// <summary>
        /// Continuous adjustment only mutates the runtime settings model.
        /// Saving is deferred to CommitContinuousOptionsIfNeeded so held input
        /// does not write the settings once per step.
        /// </summary>
        private void ChangeSelectedContinuousOption(int stepCount)
        {
            // A zero step returns before the dirty flag is set, so frames with no movement do not
            // lead to a save.
            if (stepCount == 0) return;
            switch (_optionsCategory)
            {
                case OptionsCategory.Gameplay:
                    if (_optionsSelectedRow == 0) ChangeNoteSpeed(stepCount * 0.1f, false);
                    else if (_optionsSelectedRow == 1) ChangeJudgementOffset(stepCount, false);
                    break;
                case OptionsCategory.Latency:
                    if (_optionsSelectedRow == 2) ChangeAudioOutputLatency(stepCount, false);
                    break;
                case OptionsCategory.Audio:
                    if (_optionsSelectedRow == 0) ChangeMasterVolume(_masterVolumePercent + stepCount, false);
                    else if (_optionsSelectedRow == 4) ChangeAudioOutputLatency(stepCount, false);
                    break;
                case OptionsCategory.Display:
                    if (_optionsSelectedRow == 7) ChangeBackgroundDim(stepCount * 5, false);
                    break;
            }
            // The flag is set even if a clamp kept the value the same, so the next commit still
            // saves once.
            _continuousOptionsDirty = true;
        }

        private void CommitContinuousOptionsIfNeeded()
        {
            if (!_continuousOptionsDirty) return;
            // The flag is cleared before saving, so each adjustment is committed at most once.
            _continuousOptionsDirty = false;
            // Latency rows also save the active device's calibration.
            if ((_optionsCategory == OptionsCategory.Latency &&
                    _optionsSelectedRow == 2) ||
                (_optionsCategory == OptionsCategory.Audio &&
                    _optionsSelectedRow == 4))
            {
                // The current output latency is stored for the active device before the general
                // settings are written.
                SaveActiveDeviceAudioCalibration(_audioOutputLatencyMilliseconds, 0, 0f);
            }
            PersistSettings();
        }

        private void ActivateSelectedOption()
        {
            // Activation is treated as a forward step, so toggles flip, cycles advance and action
            // rows run.
            ChangeSelectedOption(1);
        }

        private void CycleInputPollingRate(int direction)
        {
            ApplyInputPollingRate(GameSettings.CycleInputPollingRate(_inputPollingRate, direction), false);
        }

        private void ApplyInputPollingRate(InputPollingRate rate, bool startup)
        {
            // An undefined rate falls back to Hz1000 before the status text is built from it.
            _inputPollingRate = Enum.IsDefined(typeof(InputPollingRate), rate) ? rate : InputPollingRate.Hz1000;
            _inputPollingStatus = $"NATIVE macOS GAMEPLAY SAMPLER  //  TARGET {GameSettings.InputPollingRateHz(_inputPollingRate)} Hz";
            // At startup the rate was just read from settings, so it is not saved again.
            if (!startup) PersistSettings();
            Debug.Log($"[ProjectQuint Input] {_inputPollingStatus}");
        }


        /// <summary>
        /// The prefix is joined to the snapshot label with the same separator used elsewhere.
        /// Snapshot errors become status text instead of propagating to the options input.
        /// </summary>
        private void RefreshPremixCacheStatus(string prefix = null)
        {
            try
            {
                string label = PremixedSongCache.Shared.GetSnapshot().Label;
                _premixCacheStatus = string.IsNullOrWhiteSpace(prefix)
                    ? label
                    : prefix + "  //  " + label;
            }
            catch (Exception error)
            {
                _premixCacheStatus = "CACHE STATUS FAILED  //  " + error.Message;
            }
        }

        private void RequestClearPremixCache()
        {
            // This blocks a second clear while one is running, and any clear outside the options
            // screen.
            if (_mode != AppMode.Options || _premixCacheClearing) return;
            StartCoroutine(ClearPremixCache());
        }

        // Clears only the automatic premix cache; approved pinned packs are
        // preserved.
        private IEnumerator ClearPremixCache()
        {
            _premixCacheClearing = true;
            _premixCacheStatus = "CLEARING CACHE...";
            // The clear runs on a thread-pool thread while the coroutine polls each frame, so the
            // main thread keeps rendering.
            Task clearTask = Task.Run(() => PremixedSongCache.Shared.Clear());
            while (!clearTask.IsCompleted) yield return null;
            // The flag is cleared before the result is checked, so a failed clear can be retried.
            _premixCacheClearing = false;

            if (clearTask.IsFaulted)
            {
                // GetBaseException unwraps the task's aggregate exception so the status shows the
                // underlying message.
                _premixCacheStatus = "CACHE CLEAR FAILED  //  " + clearTask.Exception?.GetBaseException().Message;
                Debug.LogError("[ProjectQuint Audio] " + _premixCacheStatus);
                yield break;
            }

            RefreshPremixCacheStatus("CACHE CLEARED");
            Debug.Log("[ProjectQuint Audio] Automatic premix cache cleared; approved pinned packs preserved.");
        }

        private void RequestPinnedPackCacheEstimate()
        {
            // Requests are ignored while work is running or a plan awaits confirmation, so a
            // pending plan is never overwritten.
            if (_mode != AppMode.Options || _pinnedPackCacheWorking || _pinnedPackCacheConfirmationPending) return;
            BmsPackDefinition pack = SelectedPackCacheDefinition();
            if (pack == null || !pack.IsAvailable)
            {
                _pinnedPackCacheStatus = "SELECTED PACK SOURCE IS UNAVAILABLE";
                return;
            }

            StartCoroutine(AnalyzePinnedPackCache(pack));
        }

        private IEnumerator AnalyzePinnedPackCache(BmsPackDefinition pack)
        {
            _pinnedPackCacheWorking = true;
            _pinnedPackCacheStatus = "INDEXING " + pack.DisplayName + "...";
            // The previous token source is cancelled and disposed before a new one is created, so
            // an earlier scan or analysis sharing the field is told to stop.
            _pinnedPackCacheCancellation?.Cancel();
            _pinnedPackCacheCancellation?.Dispose();
            _pinnedPackCacheCancellation = new CancellationTokenSource();
            CancellationToken token = _pinnedPackCacheCancellation.Token;

            List<SongLibraryEntry> entries;
            if (_libraryReady && _activePack != null &&
                string.Equals(_activePack.Id, pack.Id, StringComparison.Ordinal))
            {
                // Reuse an already validated index. A different pack must not
                // disturb the current browse/session state.
                entries = _libraryController.State.AllSongs.ToList();
            }
            else
            {
                // Another pack is scanned with its own cache path, id and forced key count,
                // leaving the active library untouched.
                var scanner = new SongLibraryScanner(_packRegistry.CachePathFor(pack), null, pack.Id,
                    pack.ForcedKeyCount);
                Task<List<SongLibraryEntry>> scanTask = Task.Run(
                    () => scanner.Scan(pack.ContentRoot, token), token);
                while (!scanTask.IsCompleted)
                {
                    // Progress counters are read from the scanner each frame while the scan runs
                    // on another thread.
                    _pinnedPackCacheStatus = $"INDEXING {pack.DisplayName}  //  " +
                        $"{scanner.Completed:N0}/{scanner.Total:N0}";
                    yield return null;
                }
                if (scanTask.IsCanceled)
                {
                    // Every early exit clears the working flag so a new estimate can be requested.
                    _pinnedPackCacheWorking = false;
                    _pinnedPackCacheStatus = "PACK CACHE INDEX CANCELLED";
                    yield break;
                }
                if (scanTask.IsFaulted)
                {
                    _pinnedPackCacheWorking = false;
                    _pinnedPackCacheStatus = "PACK INDEX FAILED  //  " +
                        scanTask.Exception?.GetBaseException().Message;
                    yield break;
                }
                entries = scanTask.Result;
            }

            if (entries.Count == 0)
            {
                _pinnedPackCacheWorking = false;
                _pinnedPackCacheStatus = "SELECTED PACK CONTAINS NO PLAYABLE CHARTS";
                yield break;
            }

            _pinnedPackCacheStatus = $"ANALYZING {pack.DisplayName}  //  {entries.Count:N0} CHARTS...";
            // The analysis targets the active backend's sample rate; a missing backend or a rate
            // of 0 falls back to Unity's output rate.
            int targetRate = _audioBackendFactory?.OutputConfiguration.SampleRate ?? 0;
            if (targetRate <= 0) targetRate = AudioSettings.outputSampleRate;
            Task<PinnedPackCachePlan> analyzeTask = _pinnedPackCacheService.AnalyzeAsync(
                pack, entries, targetRate, token);
            while (!analyzeTask.IsCompleted) yield return null;

            // The working flag is cleared before the outcome checks, so cancellation and failure
            // both free the request guard.
            _pinnedPackCacheWorking = false;
            if (analyzeTask.IsCanceled)
            {
                _pinnedPackCacheStatus = "PINNED PACK ESTIMATE CANCELLED";
                yield break;
            }
            if (analyzeTask.IsFaulted)
            {
                _pinnedPackCacheStatus = "ESTIMATE FAILED  //  " +
                    analyzeTask.Exception?.GetBaseException().Message;
                yield break;
            }

            _pendingPinnedPackCachePlan = analyzeTask.Result;
            _pinnedPackCacheStatus = _pendingPinnedPackCachePlan.Summary;
            // A free-space value of 0 skips the comparison. Otherwise, for example, a 2 GB
            // estimate against 1 GB free appends the warning.
            if (_pendingPinnedPackCachePlan.AvailableBytes > 0 &&
                _pendingPinnedPackCachePlan.EstimatedAdditionalBytes >
                _pendingPinnedPackCachePlan.AvailableBytes)
            {
                _pinnedPackCacheStatus += "\nWARNING  //  ESTIMATE EXCEEDS CURRENT FREE SPACE";
            }
            // The plan is kept for confirmation, and the pending flag blocks new estimate requests
            // until it is resolved.
            _pinnedPackCacheConfirmationPending = true;
        }
    }
}
