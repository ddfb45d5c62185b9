/*
 * Runs the play-side screens of the app: keyboard menus for pause, game over and course results,
 * pausing and resuming a session, drawing each gameplay frame, routing lane input, loading the
 * library thumbnail, and tearing everything down. Lane presses come from a native poller or, when
 * it cannot start, from per-lane Input System actions. Both paths end in HandleLanePressed and
 * HandleLaneReleased, which pass events to _gameplaySession only while _mode is Gameplay. Pause,
 * game over and exit paths share one teardown order: input is disabled first, then audio and BGA
 * stop, then flow or mode changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ProjectQuint.Audio;
using ProjectQuint.Core.Bms;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Core.Timing;
using ProjectQuint.Features.Flow;
using ProjectQuint.Features.Gameplay;
using ProjectQuint.Features.Results;
using ProjectQuint.Infrastructure.Images;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using ProjectQuint.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Unity.Profiling;

namespace ProjectQuint.Bootstrap
{
    public sealed partial class ProjectQuintApp : MonoBehaviour
    {
        void UpdateCourseResultsInput()
        {
            // Keyboard.current is null when no keyboard is connected, so the menu ignores the
            // frame.
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return;
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                ReturnToCourseSelect();
                return;
            }
            else if (keyboard.leftArrowKey.wasPressedThisFrame ||
                     keyboard.upArrowKey.wasPressedThisFrame ||
                     keyboard.rightArrowKey.wasPressedThisFrame ||
                     keyboard.downArrowKey.wasPressedThisFrame)
            {
                // The results menu has two entries, so any arrow key toggles the index (0 becomes
                // 1, 1 becomes 0). An Enter in the same frame activates the entry just selected.
                _courseResultSelection = 1 - _courseResultSelection;
            }
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                ActivateCourseResultAction((CourseResultMenuAction)_courseResultSelection);
        }

        void ActivateCourseResultAction(CourseResultMenuAction action)
        {
            switch (action)
            {
                case CourseResultMenuAction.Retry:
                    // Retry replays the whole course from StartCourse. If no course is active, it
                    // falls back to course select.
                    if (_activeCourse != null)
                        StartCourse(_activeCourse);
                    else
                        ReturnToCourseSelect();
                    break;
                case CourseResultMenuAction.ReturnToCourseSelect:
                    ReturnToCourseSelect();
                    break;
            }
        }

        void UpdatePauseInput()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return;
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                ResumeGameplay();
                return;
            }
            // The top-row and numpad digits 1 and 2 both adjust note speed while paused.
            bool decrease = keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame;
            bool increase = keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame;
            float delta = PauseNoteSpeedDelta(decrease, increase);
            // PauseNoteSpeedDelta returns exactly 0 when nothing should change; the small
            // threshold filters that case out. Changes made here are saved with persist: true.
            if (Math.Abs(delta) > 0.001f)
                ChangeNoteSpeed(delta, persist: true);
            if (keyboard.downArrowKey.wasPressedThisFrame)
                _pauseSelection = (_pauseSelection + 1) % 3;
            if (keyboard.upArrowKey.wasPressedThisFrame)
                _pauseSelection = (_pauseSelection + 2) % 3;
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                ActivatePauseAction((PauseMenuAction)_pauseSelection);
        }

        /// <summary>
        /// Returns 0 when neither key or both keys are pressed, so conflicting input does nothing.
        /// Otherwise it returns -0.1 for decrease and +0.1 for increase.
        /// </summary>
        internal static float PauseNoteSpeedDelta(bool decreasePressed, bool increasePressed)
        {
            if (decreasePressed == increasePressed)
                return 0f;
            return decreasePressed ? -0.1f : 0.1f;
        }

        /// <summary>
        /// Auto scratch applies only outside course stages. A course stage always plays scratch
        /// manually, whatever the setting.
        /// </summary>
        internal static bool ResolveAutoScratchForSession(bool autoScratchEnabled, bool isCourseStage)
        {
            return autoScratchEnabled && !isCourseStage;
        }

        void UpdateGameOverInput()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return;
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                ReturnToLibrary();
                return;
            }
            // The up and down arrows pass through NavigateGameOverSelection; left and right are
            // not read on this screen.
            _gameOverSelection = NavigateGameOverSelection(
                _gameOverSelection,
                keyboard.upArrowKey.wasPressedThisFrame,
                keyboard.downArrowKey.wasPressedThisFrame);
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                ActivateGameOverAction((GameOverMenuAction)_gameOverSelection);
        }

        /// <summary>
        /// Keeps the game over index in the two-entry range 0 to 1, then toggles it when exactly
        /// one direction is pressed.
        /// </summary>
        internal static int NavigateGameOverSelection(
            int currentSelection,
            bool upPressed,
            bool downPressed)
        {
            // Plain % keeps the sign in C#, so 2 is added before a second modulo. For -1: (-1 % 2)
            // is -1, plus 2 is 1, and 1 % 2 is 1. For 5 the result is also 1.
            int normalizedSelection = ((currentSelection % 2) + 2) % 2;
            if (upPressed == downPressed)
                return normalizedSelection;
            return 1 - normalizedSelection;
        }

        void PauseGameplay()
        {
            // The flow enters pause before the input poller is suspended, the BGA is paused and
            // the audio is paused. ResumeGameplay restarts audio first.
            _flow.BeginPause();
            _nativeInputPoller?.Suspend();
            if (DynamicBgaEnabled) _bga?.Pause();
            _audio?.Pause();
        }

        void ResumeGameplay()
        {
            _audio?.Resume();
            if (_gameplayDiagnosticsEnabled)
                _framePacingMonitor.Reset(Time.realtimeSinceStartupAsDouble, GC.GetAllocatedBytesForCurrentThread());
            if (DynamicBgaEnabled) _bga?.Resume(_frameSongTime);
            // heldLanes tells the session which lanes are already down at resume. It comes from
            // the native poller when running, otherwise from polling each lane's keys on the
            // keyboard. It stays null when neither source is available.
            bool[] heldLanes = null;
            if (_nativeInputPoller?.IsRunning == true)
            {
                heldLanes = _nativeInputPoller.ResumeAndCaptureHeldLanes();
            }
            else if (Keyboard.current != null && _laneHeld != null && _chart?.Metadata != null)
            {
                // One entry per lane in _laneHeld, filled by checking every key bound to that
                // lane.
                heldLanes = new bool[_laneHeld.Length];
                for (int i = 0; i < _laneHeld.Length; i++)
                {
                    heldLanes[i] = IsGameplayLanePhysicallyHeld(
                        Keyboard.current, _chart.Metadata.KeyCount, _chart.Metadata.HasScratch, i);
                }
            }
            // Mode is set to Gameplay only after the session has resumed, because lane handlers
            // drop input while the mode is not Gameplay.
            _gameplaySession.Resume(CaptureGameplayClock(), heldLanes);
            _mode = AppMode.Gameplay;
        }

        void ActivatePauseAction(PauseMenuAction action)
        {
            switch (action)
            {
                case PauseMenuAction.Resume:
                    ResumeGameplay();
                    break;
                case PauseMenuAction.Retry:
                    QuickRetryLoadedSong();
                    break;
                case PauseMenuAction.ExitToSelect:
                    // Audio is resumed from pause before leaving, as ClearLoadedSongState and
                    // SetError also do before their teardown.
                    _audio?.Resume();
                    if (_activeCourse != null)
                        ReturnToCourseSelect();
                    else
                        ReturnToLibrary();
                    break;
            }
        }

        void EnterGameOver()
        {
            LogInputDiagnostics("GAME OVER");
            // During a course, a failed gauge ends the whole run through FinishCourseFailure, and
            // none of the single-song game over steps below run.
            if (_activeCourse != null)
            {
                FinishCourseFailure();
                return;
            }
            // Lane input is disabled first so no press is judged after failure. Audio stops and
            // BGA pauses before the failed play (Failed lamp, not completed) is recorded and the
            // game over screen opens.
            DisableLaneInput();
            _audio?.Stop();
            if (DynamicBgaEnabled) _bga?.Pause();
            RecordCurrentPlay(completed: false, cleared: false, SongClearLamp.Failed);
            _resultSession.BeginGameOver();
            _flow.BeginGameOver();
        }

        void ActivateGameOverAction(GameOverMenuAction action)
        {
            switch (action)
            {
                case GameOverMenuAction.Retry:
                    QuickRetryLoadedSong();
                    break;
                case GameOverMenuAction.ExitToSelect:
                    ReturnToLibrary();
                    break;
            }
        }

        void QuickRetryLoadedSong()
        {
            // Retrying inside a course restarts the course from StartCourse rather than only the
            // current stage.
            if (_activeCourse != null)
            {
                StartCourse(_activeCourse);
                return;
            }
            if (_chart == null)
            {
                ReturnToLibrary();
                return;
            }
            // Playback restarts from the chart, audio and BGA already held in memory, without
            // loading them again.
            BeginLoadedSongPlayback();
            Debug.Log($"[ProjectQuint] Quick retry {_chart.Metadata.Title}; loaded audio, chart and BGA resources reused.");
        }

        void UpdateGameplayPresentation(bool advanceNoteWindow)
        {
            using var renderScope = GameplayRenderMarker.Auto();
            // Mesh timing from the previous build is consumed only when diagnostics are on;
            // otherwise it is left unread.
            if (_gameplayDiagnosticsEnabled && _gameplayPlayfieldPresenter.TryConsumeMeshTelemetry(
                    out double meshMilliseconds, out int vertexCount))
            {
                _workloadMonitor.RecordDuration(GameplayWorkloadPhase.PlayfieldMesh, meshMilliseconds);
                _workloadMonitor.RecordMeshVertices(vertexCount);
            }
            // The freshly sampled session time is used only when the note window advances and
            // audio has a DSP start time above 0. Otherwise the time already stored for the frame
            // in _frameSongTime is used.
            double renderSongTime = GameplaySessionController.ResolveGameplayRenderSongTime(
                advanceNoteWindow && _audio?.StartDspTime > 0d,
                _gameplaySession.SampleSongTime(CaptureGameplayClock()),
                _frameSongTime);
            long phaseStart = BeginGameplayPhaseTiming();
            // The visible note window moves only when asked. Its lookahead span comes from the
            // note speed, and 150 is the tempo used when the chart has no initial tempo.
            if (advanceNoteWindow)
                _gameplayNoteWindow.Update(
                    _judgement, renderSongTime,
                    ProjectQuintPresentation.CalculateApproachSeconds(_noteSpeed),
                    _chart?.ScrollMap, _chart?.Metadata?.InitialTempo ?? 150d);
            RecordGameplayPhase(GameplayWorkloadPhase.NoteWindow, phaseStart);
            if (_gameplayDiagnosticsEnabled)
                _workloadMonitor.RecordVisibleNotes(_gameplayNoteWindow.VisibleNotes.Count);
            // With dynamic BGA off, all three BGA textures are null and the mode is forced to Off,
            // whatever the user's display mode.
            Texture baseTexture = DynamicBgaEnabled ? _bga?.CurrentBaseTexture : null;
            Texture layerTexture = DynamicBgaEnabled ? _bga?.CurrentLayerTexture : null;
            Texture poorTexture = DynamicBgaEnabled ? _bga?.CurrentPoorTexture : null;
            BgaDisplayMode bgaMode = DynamicBgaEnabled ? _bgaDisplayMode : BgaDisplayMode.Off;
            phaseStart = BeginGameplayPhaseTiming();
            // The playfield receives the same renderSongTime as the note window, so notes and
            // judgement effects share one time per frame.
            _gameplayPlayfieldPresenter.Update(
                _gameplayNoteWindow.VisibleNotes, _judgement, renderSongTime, _laneHeld,
                _laneFlashTimes, StageBackgroundEnabled ? _stageTexture : null,
                baseTexture, layerTexture, poorTexture,
                GameSettings.BackgroundDimOpacity(_backgroundDimPercent),
                _noteSpeed, _gearPosition, _noteSkin, _longNoteStyle, bgaMode, _gameplaySkin,
                _laneSeparatorsEnabled, _chart?.Metadata?.HasScratch == true,
                _chart?.ScrollMap, _chart?.Metadata?.InitialTempo ?? 150d,
                _gameplaySession?.IsAutoScratch == true);
            RecordGameplayPhase(GameplayWorkloadPhase.PlayfieldSubmit, phaseStart);
            // The status line is built in layers. The base is the clock-fallback warning if
            // active, otherwise the BGA status. A course prefix "DAN name // STAGE n/count" is
            // added, with n one-based: stage index 1 of 4 shows 2/4. An auto play or auto scratch
            // notice is placed in front of all of that.
            string bgaStatus = _gameplaySession.IsClockFallbackActive
                ? "DSP CLOCK STALLED  //  REALTIME FALLBACK ACTIVE"
                : DynamicBgaEnabled
                    ? _bga?.Status ?? string.Empty
                    : string.Empty;
            if (_activeCourse != null)
            {
                string courseState = $"DAN {_activeCourse.DisplayName}  //  STAGE {_courseStageIndex + 1}/{_activeCourse.StageCount}";
                bgaStatus = string.IsNullOrWhiteSpace(bgaStatus)
                    ? courseState
                    : $"{courseState}  //  {bgaStatus}";
            }
            // Auto play takes precedence: when both flags are set, only the auto play notice is
            // shown.
            if (_gameplaySession.IsAutoPlay)
                bgaStatus = string.IsNullOrWhiteSpace(bgaStatus)
                    ? "AUTO PLAY  //  RECORD NOT SAVED"
                    : $"AUTO PLAY  //  RECORD NOT SAVED  //  {bgaStatus}";
            else if (_gameplaySession.IsAutoScratch)
                bgaStatus = string.IsNullOrWhiteSpace(bgaStatus)
                    ? "AUTO SCRATCH  //  SCRATCH NOTES COUNT AS MISS"
                    : $"AUTO SCRATCH  //  SCRATCH NOTES COUNT AS MISS  //  {bgaStatus}";
            phaseStart = BeginGameplayPhaseTiming();
            _gameplayHudPresenter.Update(_judgement, _gauge, renderSongTime,
                _gearPosition, _gameplaySkin, bgaStatus, _timingMeterEnabled,
                _activeCourse != null ? _courseProgress : null);
            if (_resultSession.GameplayOutroActive)
            {
                GameplayCompletionOutcome completion = _resultSession.GameplayCompletion;
                // Time since the outro began is measured on the realtime clock and clamped at 0,
                // so the completion banner never gets a negative elapsed time.
                _gameplayHudPresenter.UpdateCompletion(
                    completion.PrimaryLabel,
                    completion.SecondaryLabel,
                    Math.Max(0d, Time.realtimeSinceStartupAsDouble - _resultSession.GameplayOutroEnteredRealtime),
                    _gameplaySkin);
            }
            else
            {
                _gameplayHudPresenter.HideCompletion();
            }
            RecordGameplayPhase(GameplayWorkloadPhase.HudSubmit, phaseStart);
            // Visual feedback is committed only on frames that advanced the note window, matching
            // the feedback queued by judgement dispatch.
            if (_gameplayDiagnosticsEnabled && advanceNoteWindow)
                _inputMonitor.CommitVisualFeedback(GameplayWorkloadMonitor.Timestamp());
        }

        /// <summary>
        /// Returns true when lanes are live through either input path. It returns false when there
        /// is no chart metadata or no keyboard for the fallback.
        /// </summary>
        bool EnableLaneInput()
        {
            // Any previous poller or actions are torn down first, so calling this again never
            // leaves two input paths feeding the session.
            DisableLaneInput();
            if (_chart?.Metadata == null)
                return false;
            if (!_nativeInputPoller.TryStart(_settings, _chart.Metadata.KeyCount,
                    _chart.Metadata.HasScratch, _inputPollingRate,
                    Time.realtimeSinceStartupAsDouble, out string error))
            {
                // Without the native sampler the lanes are read through Input System actions;
                // only with no keyboard at all does gameplay stop with the error.
                if (Keyboard.current == null)
                {
                    SetError("NATIVE INPUT UNAVAILABLE", error);
                    return false;
                }
                EnableLaneActions(error);
                return true;
            }
            // The status line names the requested rate in Hz. DisableLaneInput later replaces it
            // with the measured figures.
            _inputPollingStatus =
                $"NATIVE macOS ACTIVE  //  TARGET {GameSettings.InputPollingRateHz(_inputPollingRate)} Hz";
            if (_gameplayDiagnosticsEnabled)
                _inputMonitor.Reset($"macOS NATIVE {GameSettings.InputPollingRateHz(_inputPollingRate)} Hz");
            return true;
        }

        /// <summary>
        /// Binds one Input System action per gameplay lane to that lane's keys, so presses and
        /// releases reach the session when the native sampler cannot start.
        /// </summary>
        void EnableLaneActions(string nativeError)
        {
            int keyCount = _chart.Metadata.KeyCount;
            bool hasScratch = _chart.Metadata.HasScratch;
            // One action per key lane, plus one for scratch when the chart has it: 7 keys with
            // scratch gives 8 actions.
            _laneActions = new InputAction[keyCount + (hasScratch ? 1 : 0)];
            for (int lane = 0; lane < _laneActions.Length; lane++)
            {
                // The for-loop variable is shared across iterations. Without this copy, every
                // callback would see the final value of lane.
                int actionLane = lane;
                var action = new InputAction("Lane " + lane, InputActionType.Button);
                foreach (Key key in _settings.GameplayKeysForLane(keyCount, hasScratch, lane))
                    action.AddBinding("<Keyboard>/" + Keyboard.current[key].name);
                // started and canceled on a button action correspond to press and release.
                // context.time is the event's own timestamp, not the frame time.
                action.started += context => OnLanePressed(actionLane, context.time);
                action.canceled += context => OnLaneReleased(actionLane, context.time);
                action.Enable();
                _laneActions[lane] = action;
            }
            // The native error text is kept in the status line so the fallback reason stays
            // visible.
            _inputPollingStatus = "UNITY INPUT SYSTEM  //  " + nativeError;
            if (_gameplayDiagnosticsEnabled)
                _inputMonitor.Reset("Unity Input System");
            Debug.LogWarning($"[ProjectQuint Input] {nativeError}; lanes are read through the Unity Input System.");
        }

        /// <summary>
        /// A lane counts as held if any one of its bound keys is pressed right now.
        /// </summary>
        bool IsGameplayLanePhysicallyHeld(
            Keyboard keyboard, int keyCount, bool hasScratch, int lane)
        {
            foreach (Key key in _settings.GameplayKeysForLane(keyCount, hasScratch, lane))
            {
                if (keyboard[key].isPressed)
                    return true;
            }
            return false;
        }

        void DisableLaneInput()
        {
            if (_nativeInputPoller?.IsRunning == true)
            {
                // Telemetry is read before Stop, so the status line keeps the last run's effective
                // rate, late wakeups and dropped events.
                var telemetry = _nativeInputPoller.CaptureSnapshot();
                _inputPollingStatus =
                    $"LAST {telemetry.EffectiveHz:0} Hz  //  TARGET {telemetry.TargetHz} Hz  //  " +
                    $"LATE {telemetry.LateWakeupCount:N0}  //  DROPPED {telemetry.DroppedEventCount:N0}";
                Debug.Log($"[ProjectQuint Input Polling] {_inputPollingStatus}");
                _nativeInputPoller.Stop();
            }
            // Fallback actions are disabled and disposed, and the array is cleared, so a later
            // EnableLaneInput starts from null.
            if (_laneActions == null)
                return;
            foreach (InputAction action in _laneActions)
            {
                action?.Disable();
                action?.Dispose();
            }
            _laneActions = null;
        }

        /// <summary>
        /// Callback for the native poller, which supplies both the event time and its own current
        /// input time.
        /// </summary>
        void OnNativeLaneTransition(
            int lane, bool pressed, double inputEventTime, double currentInputTime)
        {
            if (pressed) HandleLanePressed(lane, inputEventTime, currentInputTime);
            else HandleLaneReleased(lane, inputEventTime, currentInputTime);
        }

        void OnLanePressed(int lane, double inputEventTime)
        {
            // On the Input System path the current input time is InputState.currentTime.
            HandleLanePressed(lane, inputEventTime, InputState.currentTime);
        }

        void HandleLanePressed(int lane, double inputEventTime, double currentInputTime)
        {
            // Presses are dropped outside Gameplay mode, which is why ResumeGameplay sets the mode
            // only after the session resumes.
            if (_mode != AppMode.Gameplay)
                return;
            // The dispatch timestamp is taken only with diagnostics on; otherwise 0 stands in and
            // is never used.
            long dispatchStart = _gameplayDiagnosticsEnabled
                ? GameplayWorkloadMonitor.Timestamp()
                : 0L;
            // RecordInputTransition runs while the arguments are evaluated, before Press. It
            // returns currentInputTime unchanged.
            JudgementResult? result = _gameplaySession.Press(lane, inputEventTime,
                RecordInputTransition(lane, true, inputEventTime, currentInputTime),
                CaptureGameplayClock(), _judgementOffsetMilliseconds);
            if (result.HasValue && _gameplayDiagnosticsEnabled)
            {
                _inputMonitor.RecordJudgementDispatch(
                    dispatchStart, GameplayWorkloadMonitor.Timestamp());
                _inputMonitor.QueueVisualFeedback(dispatchStart);
            }
            // A key sound plays only with reactive key sounds on, a sound resolved by the session
            // for this lane and result, and audio loaded.
            if (_reactiveKeySoundsEnabled &&
                _gameplaySession.TryResolvePressedKeySound(lane, result, out string keySoundValue) &&
                _audio != null)
            {
                _audio.PlayKeySound(keySoundValue, lane);
                if (_gameplayDiagnosticsEnabled)
                    _inputMonitor.RecordReactiveAudioCommand(
                        dispatchStart, GameplayWorkloadMonitor.Timestamp());
            }
        }

        void OnLaneReleased(int lane, double inputEventTime)
        {
            HandleLaneReleased(lane, inputEventTime, InputState.currentTime);
        }

        void HandleLaneReleased(int lane, double inputEventTime, double currentInputTime)
        {
            // Releases follow the same mode gate as presses. No key sound is played on release.
            if (_mode != AppMode.Gameplay)
                return;
            long dispatchStart = _gameplayDiagnosticsEnabled
                ? GameplayWorkloadMonitor.Timestamp()
                : 0L;
            JudgementResult? result = _gameplaySession.Release(lane, inputEventTime,
                RecordInputTransition(lane, false, inputEventTime, currentInputTime),
                CaptureGameplayClock());
            if (result.HasValue && _gameplayDiagnosticsEnabled)
            {
                _inputMonitor.RecordJudgementDispatch(
                    dispatchStart, GameplayWorkloadMonitor.Timestamp());
                _inputMonitor.QueueVisualFeedback(dispatchStart);
            }
        }

        /// <summary>
        /// Logs the transition for diagnostics, then returns currentInputTime untouched so it can
        /// be used inline as a call argument.
        /// </summary>
        double RecordInputTransition(int lane, bool pressed, double inputEventTime, double currentInputTime)
        {
            if (_gameplayDiagnosticsEnabled)
            {
                _inputMonitor.RecordTransition(
                    lane, pressed, inputEventTime, Time.realtimeSinceStartupAsDouble,
                    Time.frameCount);
            }
            return currentInputTime;
        }

        void LogInputDiagnostics(string reason)
        {
            if (!_gameplayDiagnosticsEnabled)
                return;
            HighRateInputSnapshot snapshot = _inputMonitor.CaptureSnapshot();
            // Nothing is logged when diagnostics are off or no input events were seen.
            if (snapshot.EventCount <= 0)
                return;
            Debug.Log(
                $"[ProjectQuint Input] {reason}; device '{snapshot.DeviceName}', " +
                $"events {snapshot.EventCount} ({snapshot.PressCount} press / " +
                $"{snapshot.ReleaseCount} release), " +
                $"interval avg {snapshot.AverageIntervalMilliseconds:0.###} ms, " +
                $"p50 {snapshot.P50IntervalMilliseconds:0.###} ms, " +
                $"p95 {snapshot.P95IntervalMilliseconds:0.###} ms, " +
                $"p99 {snapshot.P99IntervalMilliseconds:0.###} ms, " +
                "input queue avg " +
                $"{snapshot.AverageQueueDelayMilliseconds:0.###} ms, " +
                "p50/p95/p99/max " +
                $"{snapshot.P50QueueDelayMilliseconds:0.###}/" +
                $"{snapshot.P95QueueDelayMilliseconds:0.###}/" +
                $"{snapshot.P99QueueDelayMilliseconds:0.###}/" +
                $"{snapshot.MaximumQueueDelayMilliseconds:0.###} ms, " +
                "pipeline p50/p95/p99/max ms: " +
                $"judge {FormatInputPhase(snapshot.JudgementDispatchLatency)}, " +
                $"reactive-audio {FormatInputPhase(snapshot.ReactiveAudioCommandLatency)}, " +
                $"visual {FormatInputPhase(snapshot.VisualFeedbackLatency)}, " +
                $"visual drops {snapshot.DroppedVisualFeedbackSamples}, " +
                $"max events/frame {snapshot.MaximumEventsPerFrame}, " +
                $"out-of-order {snapshot.OutOfOrderCount}, " +
                $"invalid transitions {snapshot.InvalidTransitionCount}. " +
                "This is observed event timing, not a hardware polling-rate setting.");
        }

        /// <summary>
        /// Uses the loaded song's audio clock when present, else _audioClock. With neither, the
        /// current time and DSP start time are 0, alongside realtime and the configured output
        /// latency.
        /// </summary>
        GameplayClockSample CaptureGameplayClock()
        {
            IAudioClock clock = _audio?.Clock ?? _audioClock;
            return new GameplayClockSample(
                clock?.CurrentTime ?? 0d,
                _audio?.StartDspTime ?? 0d,
                Time.realtimeSinceStartupAsDouble,
                _audioOutputLatencyMilliseconds);
        }

        void RefreshLibraryThumbnail()
        {
            SongLibraryEntry entry = _libraryController.State.SelectedSong;
            if (entry == null)
            {
                ClearLibraryThumbnail();
                return;
            }
            // Reselecting the same chart path (compared ordinally) keeps the current thumbnail and
            // any load in progress.
            if (string.Equals(_thumbnailChartPath, entry.ChartPath, StringComparison.Ordinal))
                return;

            _thumbnailChartPath = entry.ChartPath;
            // Incrementing the version makes any coroutine started for an earlier selection
            // discard its result.
            int loadVersion = ++_thumbnailLoadVersion;
            if (_libraryThumbnail != null)
            {
                Destroy(_libraryThumbnail);
                _libraryThumbnail = null;
            }
            // The image is chosen in this order: the entry's thumbnail file, then the chart's
            // StageFile, then its BackBmp.
            string configured = !string.IsNullOrWhiteSpace(entry.ThumbnailFile)
                ? entry.ThumbnailFile
                : !string.IsNullOrWhiteSpace(entry.Metadata.StageFile)
                    ? entry.Metadata.StageFile
                    : entry.Metadata.BackBmp;
            string texturePath = BmsResourceResolver.ResolveImage(entry.ChartPath, configured);
            // Nothing is loaded when the resolver returns no path, so the thumbnail stays empty.
            if (!string.IsNullOrEmpty(texturePath))
                StartCoroutine(LoadLibraryThumbnail(texturePath, loadVersion));
        }

        IEnumerator LoadLibraryThumbnail(string imagePath, int loadVersion)
        {
            Texture2D loadedTexture = null;
            yield return BmsImageLoader.Load(imagePath, texture => loadedTexture = texture);
            // If the selection changed while loading, the texture is destroyed here rather than
            // shown.
            if (loadVersion != _thumbnailLoadVersion)
            {
                BmsImageLoader.DestroyTexture(loadedTexture);
                yield break;
            }
            _libraryThumbnail = loadedTexture;
        }

        void ClearLibraryThumbnail()
        {
            // Bumping the version also cancels in-flight loads. The empty path makes the next
            // RefreshLibraryThumbnail load again, even for the same song.
            _thumbnailLoadVersion++;
            _thumbnailChartPath = string.Empty;
            if (_libraryThumbnail == null)
                return;
            Destroy(_libraryThumbnail);
            _libraryThumbnail = null;
        }

        void ClearLoadedSongState()
        {
            // The load generation is incremented before any song resources are released.
            _songLoadGeneration++;
            _audio?.Resume();
            // Input is disabled before the prepared song is disposed, so no lane event reaches the
            // session mid-teardown.
            DisableLaneInput();
            _preparedSong?.Dispose();
            _preparedSong = null;
            _audio = null;
            _bga = null;
            _stageTexture = null;
            _loadingEntry = null;
            _playingEntry = null;
            _gameplaySession.Clear();
            _resultSession.Clear();
            _gameplayNoteWindow.Reset(null);
            _gameplayPlayfieldPresenter?.SetVisible(false);
            _gameplayHudPresenter?.SetVisible(false);
        }

        void ReturnToLibrary()
        {
            // ReturnToLibrary and ReturnToCourseSelect share the same teardown and course reset.
            // Only the library path reloads the thumbnail.
            ClearLoadedSongState();
            _courseSession.ClearRun();
            _mode = AppMode.Library;
            RefreshLibraryThumbnail();
        }

        void ReturnToCourseSelect()
        {
            ClearLoadedSongState();
            _courseSession.ClearRun();
            _mode = AppMode.CourseSelect;
        }

        void SetError(string title, string detail)
        {
            // Audio is resumed, then stopped, after input is disabled; BGA is stopped before the
            // flow shows the error.
            _audio?.Resume();
            DisableLaneInput();
            _audio?.Stop();
            _bga?.Stop();
            _flow.ShowError(title, detail);
            Debug.LogError($"[ProjectQuint] {title}: {detail}");
        }

        void OnApplicationFocus(bool hasFocus)
        {
            // Focus changes matter only while the native poller runs; the Input System fallback is
            // left alone.
            if (_nativeInputPoller?.IsRunning != true)
                return;
            if (!hasFocus)
            {
                _nativeInputPoller.Suspend();
                return;
            }
            // On regaining focus during pause, the poller stays suspended until ResumeGameplay
            // resumes it and captures the held lanes.
            if (_mode != AppMode.Gameplay)
                return;
            bool[] heldLanes = _nativeInputPoller.ResumeAndCaptureHeldLanes();
            _gameplaySession?.Resume(CaptureGameplayClock(), heldLanes);
        }

        void OnDestroy()
        {
            CloseAudioSyncCalibration();
            FlushPendingLibraryViewState(force: true);
            _audio?.Resume();
            _scanCancellation?.Cancel();
            _scanCancellation?.Dispose();
            _packImportCancellation?.Cancel();
            _packImportCancellation?.Dispose();
            _pinnedPackCacheCancellation?.Cancel();
            _pinnedPackCacheCancellation?.Dispose();
            DisableLaneInput();
            if (_gameplaySession != null)
            {
                // Event handlers are removed before the session is disposed.
                _gameplaySession.Judged -= OnJudged;
                _gameplaySession.AutoPlayNotePressed -= OnAutoPlayNotePressed;
                _gameplaySession.Dispose();
            }
            _preparedSong?.Dispose();
            _preparedSong = null;
            _audio = null;
            if (_audioBackendFactory is IDisposable disposableAudioBackendFactory)
                disposableAudioBackendFactory.Dispose();
            _audioBackendFactory = null;
            _audioClock = null;
            _audioDspBufferController?.Dispose();
            _audioDspBufferController = null;
            _nativeInputPoller?.Dispose();
            _nativeInputPoller = null;
            _bga = null;
            _stageTexture = null;
            _homeScreenPresenter?.Dispose();
            _homeScreenPresenter = null;
            _updateNoticePresenter?.Dispose();
            _updateNoticePresenter = null;
            _packMusicScreenPresenter?.Dispose();
            _packMusicScreenPresenter = null;
            _optionsProfileCoursePresenter?.Dispose();
            _optionsProfileCoursePresenter = null;
            if (_profileImageTexture != null)
                Destroy(_profileImageTexture);
            _profileImageTexture = null;
            _sessionScreensPresenter?.Dispose();
            _sessionScreensPresenter = null;
            _fpsCounterPresenter?.Dispose();
            _fpsCounterPresenter = null;
            _gameplayHudPresenter?.Dispose();
            _gameplayHudPresenter = null;
            _gameplayPlayfieldPresenter?.Dispose();
            _gameplayPlayfieldPresenter = null;
            _startupBrandingPresenter?.Dispose();
            _startupBrandingPresenter = null;
            // Settings are saved only when both the repository and the settings object exist.
            if (_settingsRepository != null && _settings != null)
                PersistSettings();
            ClearLibraryThumbnail();
            // s_Created is reset last, after every presenter, texture and input resource has been
            // released.
            s_Created = false;
        }
    }
}
