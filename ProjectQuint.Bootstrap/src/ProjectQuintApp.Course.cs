/*
 * Runs the path from picking a course or song through loading, playing and finishing it, along
 * with the quick-options menu and gameplay profiling logs. Course starts, library picks and random
 * picks all end in LoadSong. LoadSong tags each load with an incremented generation number and
 * checks it through SongLoadCoordinator.ShouldCancel. A load that survives is committed into
 * shared fields (_preparedSong, _audio, _bga, _stageTexture, _playingEntry), with rollback to the
 * previous song if the commit throws. BeginLoadedSongPlayback then starts the gameplay session.
 * UpdateGameplay runs each frame and acts on session signals, and FinishSong either records a
 * single play or hands off to course stage chaining.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Core.Timing;
using ProjectQuint.Features.Flow;
using ProjectQuint.Features.Gameplay;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using ProjectQuint.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ProjectQuint.Bootstrap;

public sealed partial class ProjectQuintApp
{
    private void StartSelectedCourse()
    {
        // The pattern binds courses only when the index exists and holds at least one course;
        // otherwise nothing happens.
        if (_courseIndex?.Courses is not { Count: > 0 } courses) return;
        // Clamping keeps a stale selection in range: an index of 7 with 3 courses picks the course
        // at index 2.
        AeryCourseDefinition course = courses[Mathf.Clamp(_courseSelectedIndex, 0, courses.Count - 1)];
        if (!course.IsPlayable)
        {
            // An unplayable course is not started; its reason is shown in the course status line
            // instead.
            _courseStatus = course.DisplayName + ": " + course.UnavailableReason;
            return;
        }
        StartCourse(course);
    }

    private void StartCourse(AeryCourseDefinition course)
    {
        // Playability is checked again here because StartCourse can be called without going
        // through StartSelectedCourse.
        if (course == null || !course.IsPlayable) return;
        ClearLoadedSongState();
        // Auto play is switched off for course runs, and BeginLoadedSongPlayback also ignores it
        // whenever a course is active.
        _autoPlayEnabled = false;
        // The session must begin the course before LoadCourseStage asks it for stage 0.
        _courseSession.Begin(course);
        StartCoroutine(LoadCourseStage(0));
    }

    private void UpdateQuickOptionsInput()
    {
        Keyboard keyboard = Keyboard.current;
        // Without a keyboard device, the menu takes no input this frame.
        if (keyboard == null) return;

        // Space or Escape closes the menu back to Library, and the early return ignores every
        // other key that frame.
        if (keyboard.spaceKey.wasPressedThisFrame || keyboard.escapeKey.wasPressedThisFrame)
        {
            _mode = AppMode.Library;
            return;
        }

        // The 1 and 2 keys change note speed by 0.1 whichever row is selected.
        if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame)
            ChangeNoteSpeed(-0.1f, persist: true);
        if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame)
            ChangeNoteSpeed(0.1f, persist: true);

        // Up and down move through rows in QuickOptionsVisualOrder rather than in numeric row
        // order.
        if (keyboard.downArrowKey.wasPressedThisFrame)
            _quickOptionsSelectedRow = MoveQuickOptionsSelection(
                _quickOptionsSelectedRow,
                1);
        if (keyboard.upArrowKey.wasPressedThisFrame)
            _quickOptionsSelectedRow = MoveQuickOptionsSelection(
                _quickOptionsSelectedRow,
                -1);

        // Left wins if both arrows are pressed. Enter counts as +1 only when no arrow was pressed.
        int direction = keyboard.leftArrowKey.wasPressedThisFrame
            ? -1
            : keyboard.rightArrowKey.wasPressedThisFrame ? 1 : 0;
        if (direction == 0 && (keyboard.enterKey.wasPressedThisFrame
                || keyboard.numpadEnterKey.wasPressedThisFrame))
            direction = 1;
        if (direction == 0) return;
        // Row numbers are fixed ids, and toggles ignore the direction. Row 12 is auto scratch, and
        // any row not matched above, including 11, toggles the timing meter.
        if (_quickOptionsSelectedRow == 0)
            ToggleAutoPlay();
        else if (_quickOptionsSelectedRow == 12)
            ToggleAutoScratch();
        else if (_quickOptionsSelectedRow == 1) CycleGearPosition(direction);
        else if (_quickOptionsSelectedRow == 2)
            ChangeNoteSpeed(direction * 0.1f, persist: true);
        else if (_quickOptionsSelectedRow == 3) CycleGaugeType(direction);
        else if (_quickOptionsSelectedRow == 4) ToggleGaugeFallback();
        else if (_quickOptionsSelectedRow == 5) CycleLaneModifier(direction);
        else if (_quickOptionsSelectedRow == 6) CycleGameplaySkin(direction);
        else if (_quickOptionsSelectedRow == 7) CycleNoteSkin(direction);
        else if (_quickOptionsSelectedRow == 8) CycleLongNoteStyle(direction);
        else if (_quickOptionsSelectedRow == 9) CycleBgaDisplayMode(direction);
        else if (_quickOptionsSelectedRow == 10) ToggleLaneSeparators();
        else ToggleTimingMeter();
    }

    internal static int MoveQuickOptionsSelection(int currentRow, int direction)
    {
        // A row missing from the visual order is treated as the first position.
        int visualIndex = System.Array.IndexOf(QuickOptionsVisualOrder, currentRow);
        if (visualIndex < 0) visualIndex = 0;
        // Sign limits each move to one step, and adding Length before the modulo keeps the index
        // non-negative. With 5 entries, stepping back from position 0 gives (0 - 1 + 5) % 5 = 4,
        // which wraps to the last row.
        int nextIndex = (visualIndex + System.Math.Sign(direction)
            + QuickOptionsVisualOrder.Length) % QuickOptionsVisualOrder.Length;
        return QuickOptionsVisualOrder[nextIndex];
    }

    /// <summary>
    /// Applies every action the UI reported this frame in a fixed order, so several changes can
    /// take effect together.
    /// </summary>
    private void HandleQuickOptionsUi(QuickOptionsUiResult result)
    {
        if (result.ToggleAutoPlay) ToggleAutoPlay();
        if (result.ToggleAutoScratch) ToggleAutoScratch();
        if (result.GearPositionDelta != 0) CycleGearPosition(result.GearPositionDelta);
        // Speed deltas of 0.001 or less in magnitude count as no change, so float noise does not
        // trigger a persisted speed change.
        if (System.Math.Abs(result.SpeedDelta) > 0.001f)
            ChangeNoteSpeed(result.SpeedDelta, persist: true);
        if (result.GaugeTypeDelta != 0) CycleGaugeType(result.GaugeTypeDelta);
        if (result.ToggleGaugeFallback) ToggleGaugeFallback();
        if (result.LaneModifierDelta != 0) CycleLaneModifier(result.LaneModifierDelta);
        if (result.SkinDelta != 0) CycleGameplaySkin(result.SkinDelta);
        if (result.NoteSkinDelta != 0) CycleNoteSkin(result.NoteSkinDelta);
        if (result.LongNoteStyleDelta != 0) CycleLongNoteStyle(result.LongNoteStyleDelta);
        if (result.BgaDisplayModeDelta != 0) CycleBgaDisplayMode(result.BgaDisplayModeDelta);
        if (result.ToggleLaneSeparators) ToggleLaneSeparators();
        if (result.ToggleTimingMeter) ToggleTimingMeter();
        // Close is handled last so the other changes reported in the same frame still apply.
        if (result.Close) _mode = AppMode.Library;
    }

    private void ToggleAutoPlay()
    {
        // Auto play and auto scratch exclude each other: turning one on turns the other off, while
        // turning one off leaves the other as it was.
        _autoPlayEnabled = !_autoPlayEnabled;
        if (_autoPlayEnabled) _autoScratchEnabled = false;
    }

    private void ToggleAutoScratch()
    {
        _autoScratchEnabled = !_autoScratchEnabled;
        if (_autoScratchEnabled) _autoPlayEnabled = false;
    }

    private void ToggleGaugeFallback()
    {
        // Only this toggle persists settings; the auto play and auto scratch toggles do not.
        _gaugeFallbackEnabled = !_gaugeFallbackEnabled;
        PersistSettings();
    }

    private IEnumerator LoadSelectedSong()
    {
        SongLibraryEntry selected = _libraryController.State.SelectedSong;
        // Loads only from Library mode with a selected song. The course session's run is cleared
        // before a single song loads.
        if (_mode != AppMode.Library || selected == null) yield break;
        _courseSession.ClearRun();
        yield return LoadSong(selected);
    }

    private IEnumerator LoadRandomSong()
    {
        IReadOnlyList<SongLibraryEntry> candidates =
            _libraryController.State.VisibleSongs;
        // Picks from the currently visible songs; an empty list leaves the mode unchanged.
        if (_mode != AppMode.Library || candidates.Count == 0) yield break;

        SongLibraryEntry random = ResolveRandomSong(
            candidates,
            UnityEngine.Random.Range(0, candidates.Count));
        if (random == null) yield break;

        _status = "RANDOM SELECT  //  " + random.DisplayTitle;
        _courseSession.ClearRun();
        yield return LoadSong(random);
    }

    internal static SongLibraryEntry ResolveRandomSong(
        IReadOnlyList<SongLibraryEntry> candidates,
        int randomIndex)
    {
        // A null or empty list gives null. An out-of-range index throws instead of being clamped,
        // so callers must pass a value in [0, Count).
        if (candidates == null || candidates.Count == 0) return null;
        if (randomIndex < 0 || randomIndex >= candidates.Count)
            throw new ArgumentOutOfRangeException(nameof(randomIndex));
        return candidates[randomIndex];
    }

    private IEnumerator LoadCourseStage(int stageIndex)
    {
        // If the session cannot begin the requested stage, the player goes back to course select
        // instead of loading.
        if (!_courseSession.TryBeginStage(stageIndex, out SongLibraryEntry stage))
        {
            ReturnToCourseSelect();
            yield break;
        }
        yield return LoadSong(stage);
    }

    private IEnumerator LoadSong(SongLibraryEntry entry)
    {
        // A failed audio backend initialisation blocks every load and shows that error.
        if (!string.IsNullOrWhiteSpace(_audioBackendInitializationError))
        {
            SetError("AUDIO BACKEND UNAVAILABLE", _audioBackendInitializationError);
            yield break;
        }
        // A null entry does nothing. While the audio system resets, the player is asked to retry
        // and no load starts.
        if (entry == null || IsAudioSystemResetting)
        {
            if (entry != null) _status = "AUDIO SYSTEM IS RESTARTING  //  TRY AGAIN";
            yield break;
        }
        // The captured generation identifies this load in every cancellation check: the request
        // callback, progress reports and completion.
        int loadGeneration = ++_songLoadGeneration;
        _loadingEntry = entry;
        // The course headline is 1-based, so _courseStageIndex 0 in a 3-stage course shows "STAGE
        // 1/3".
        string headline = _activeCourse == null
            ? entry.DisplayTitle
            : $"{_activeCourse.DisplayName}  //  STAGE {_courseStageIndex + 1}/{_activeCourse.StageCount}";
        _flow.BeginLoading(headline, "Parsing BMS timeline", Time.realtimeSinceStartupAsDouble);
        // In a course, EffectiveCourseModifier replaces the player's own lane modifier.
        ProjectQuint.Core.Charts.LaneModifier effectiveModifier = _activeCourse == null
            ? _laneModifier
            : EffectiveCourseModifier;
        var request = new ProjectQuint.Features.Loading.SongLoadRequest
        {
            Entry = entry,
            LaneModifier = effectiveModifier,
            LaneRandomSeed = _activeCourse == null
                ? (int)System.DateTime.UtcNow.Ticks
                : 0,
            ReactiveKeySoundsEnabled = _reactiveKeySoundsEnabled,
            BgaPlaybackMode = _bgaPlaybackMode,
            CancellationRequested = () => IsSongLoadCancelled(loadGeneration)
        };
        ProjectQuint.Features.Loading.SongLoadResult result = null;
        yield return _songLoadCoordinator.Load(
            request,
            progress =>
            {
                // Progress from a cancelled load is dropped so it no longer updates the loading
                // screen.
                if (IsSongLoadCancelled(loadGeneration)) return;
                _flow.ReportLoading(
                    progress.Detail,
                    progress.Current,
                    progress.Total);
            },
            completed => result = completed);
        // Once the load is judged cancelled, whatever result arrived is disposed and no state is
        // changed.
        if (IsSongLoadCancelled(loadGeneration))
        {
            result?.Dispose();
            yield break;
        }
        if (result == null || !result.IsSuccess)
        {
            // A result flagged as cancelled exits silently. Other failures use the result's error
            // text, or a generic title and the chart path when there is no result.
            if (result?.IsCancelled == true)
            {
                result.Dispose();
                yield break;
            }
            string title = result?.ErrorTitle ?? "SONG LOAD FAILED";
            string detail = result?.ErrorDetail ?? entry.ChartPath;
            result?.Dispose();
            _loadingEntry = null;
            SetError(title, detail);
            yield break;
        }
        // The prepared song is taken out of the result before the result is disposed.
        var preparedSong = result.TakePreparedSong();
        result.Dispose();
        // When the commit fails, the loading entry is cleared and an error is shown instead of
        // starting playback.
        if (!CommitPreparedSong(preparedSong))
        {
            preparedSong?.Dispose();
            _loadingEntry = null;
            SetError(
                "SONG LOAD FAILED",
                "The prepared song could not be committed.");
            yield break;
        }
        // Diagnostics are logged after playback starts, so they report the committed _preparedSong
        // and the gauge mode and TOTAL as the session set them.
        BeginLoadedSongPlayback();
        Debug.Log(_songLoadCoordinator.BuildDiagnostics(
            _preparedSong,
            request,
            $"{_gauge.Mode}, TOTAL {_gauge.Total:0.###}"));
    }

    private bool CommitPreparedSong(ProjectQuint.Features.Loading.PreparedSong candidate)
    {
        // TryCommit must succeed first; a false return leaves every field untouched.
        if (candidate == null || !candidate.TryCommit()) return false;
        ProjectQuint.Features.Loading.PreparedSong previous = _preparedSong;
        try
        {
            _preparedSong = candidate;
            _audio = candidate.Audio;
            _audio.SetMasterVolume(_masterVolumePercent * 0.01f);
            _bga = candidate.Bga;
            _stageTexture = candidate.StageTexture;
            _playingEntry = candidate.Entry;
            _loadingEntry = null;
            _gameplaySession.LoadChart(candidate.Chart, candidate.NotesById);
        }
        catch (System.Exception exception)
        {
            // If any step throws, the previous song's fields and chart are restored, or the
            // session is cleared when there was none. The candidate is then disposed and the
            // exception logged.
            _preparedSong = previous;
            _audio = previous?.Audio;
            _bga = previous?.Bga;
            _stageTexture = previous?.StageTexture;
            _playingEntry = previous?.Entry;
            if (previous != null)
                _gameplaySession.LoadChart(previous.Chart, previous.NotesById);
            else
                _gameplaySession.Clear();
            candidate.Dispose();
            Debug.LogException(exception);
            return false;
        }
        // The previous song is disposed only after a successful swap. A dispose failure is logged
        // and does not undo the commit.
        try { previous?.Dispose(); }
        catch (System.Exception exception) { Debug.LogException(exception); }
        return true;
    }

    private bool IsSongLoadCancelled(int loadGeneration)
    {
        // Passes this load's generation, the current counter and whether the app is still in
        // Loading mode to the coordinator, which makes the decision.
        return ProjectQuint.Features.Loading.SongLoadCoordinator.ShouldCancel(
            loadGeneration,
            _songLoadGeneration,
            _mode == AppMode.Loading);
    }

    private void BeginLoadedSongPlayback()
    {
        // Playback needs a chart, audio and BGA; if any is missing, the mode stays as it is.
        if (_chart == null || _audio == null || _bga == null) return;
        _audio.Resume();
        // Lane input stays disabled while the note window, results and audio are reset and
        // started. It is enabled again only at the end.
        DisableLaneInput();
        _resultSession.BeginPlayback();
        _gameplayNoteWindow.Reset(_chart.Notes);
        _audio.BeginPlayback(_reactiveKeySoundsEnabled, 0.35);
        if (DynamicBgaEnabled) _bga.BeginPlayback();
        bool courseMode = _activeCourse != null;
        // Course mode forces the Class gauge, the carried gauge value, the course's combo and max
        // combo, and the course gauge profile, with auto play and gauge fallback off. Single songs
        // use the player's gauge type, no carried gauge, zero combos and the Lr2 profile.
        _gameplaySession.Start(
            new ProjectQuint.Features.Gameplay.GameplaySessionStartRequest(
                courseMode ? GaugeMode.Class : _gaugeType,
                courseMode ? _courseGaugeValue : null,
                courseMode && _courseProgress != null ? _courseProgress.CurrentCombo : 0,
                courseMode && _courseProgress != null ? _courseProgress.MaxCombo : 0,
                courseMode
                    ? _activeCourse.ResolvedGaugeProfile
                    : ProjectQuint.Core.Gauge.CourseGaugeProfile.Lr2,
                !courseMode && _autoPlayEnabled,
                !courseMode && _gaugeFallbackEnabled,
                ResolveAutoScratchForSession(_autoScratchEnabled, courseMode)),
            CaptureGameplayClock());
        double now = Time.realtimeSinceStartupAsDouble;
        _gameplayPlayfieldPresenter.SetTelemetryEnabled(
            _gameplayDiagnosticsEnabled);
        if (_gameplayDiagnosticsEnabled)
        {
            _framePacingMonitor.Reset(now, GC.GetAllocatedBytesForCurrentThread());
            _unityFrameTimingMonitor.Reset();
            _inputMonitor.Reset(Keyboard.current?.displayName);
        }
        // The note window is primed before the first gameplay frame using the approach time
        // derived from the current note speed.
        _gameplayNoteWindow.Update(
            _judgement,
            _frameSongTime,
            ProjectQuintPresentation.CalculateApproachSeconds(_noteSpeed),
            _chart.ScrollMap,
            _chart.Metadata.InitialTempo);
        // Gameplay mode is entered only when the session is auto play or EnableLaneInput succeeds.
        if (!_gameplaySession.IsAutoPlay && !EnableLaneInput()) return;
        _mode = AppMode.Gameplay;
    }

    private void OnJudged(ProjectQuint.Core.Judgement.JudgementResult result)
    {
        // The BGA poor image is shown only for real misses, not for ones whose gameplay penalty is
        // suppressed.
        if (DynamicBgaEnabled
            && result.Grade == ProjectQuint.Core.Judgement.JudgementGrade.Miss
            && !result.SuppressGameplayPenalty)
            _bga?.TriggerPoor(_frameSongTime);
    }

    private void OnAutoPlayNotePressed(PlayableNote note)
    {
        // Key sounds for auto-played notes are played only when reactive key sounds are enabled.
        if (_reactiveKeySoundsEnabled && note != null)
            _audio?.PlayKeySound(note.SoundId, note.Lane);
    }

    private void UpdateGameplay()
    {
        // While the outro runs, only its timing is checked each frame; Results mode begins once it
        // completes.
        if (_resultSession.GameplayOutroActive)
        {
            double outroNow = Time.realtimeSinceStartupAsDouble;
            if (_resultSession.GameplayOutroComplete(outroNow))
            {
                _resultSession.CompleteGameplayOutro(outroNow);
                _mode = AppMode.Results;
            }
            return;
        }

        using var updateSample = GameplayUpdateMarker.Auto();
        if (_gameplayDiagnosticsEnabled) TrackGameplayFramePacing();
        double inputNow = Time.realtimeSinceStartupAsDouble;
        // Queued native lane transitions are drained at a time captured before audio, clock and
        // judgement work for this frame.
        _nativeInputPoller?.Drain(OnNativeLaneTransition, inputNow);
        // The timestamp is 0 when diagnostics are off, and RecordGameplayPhase then records
        // nothing.
        long updateStartedTimestamp = BeginGameplayPhaseTiming();
        _audio?.Update();
        RecordGameplayPhase(GameplayWorkloadPhase.Audio, updateStartedTimestamp);
        GameplaySessionSignal signals = _gameplaySession.AdvanceClock(CaptureGameplayClock());
        // The warning includes the DSP buffer label, which uses a default snapshot when no buffer
        // controller exists.
        if ((signals & GameplaySessionSignal.ClockFallbackActivated) != 0)
        {
            var dsp = _audioDspBufferController?.Snapshot
                ?? default(ProjectQuint.Audio.AudioDspConfigurationSnapshot);
            Debug.LogWarning(
                "[ProjectQuint Audio] DSP clock stalled for at least 250 ms; " +
                "possible output-device interruption or buffer underrun " +
                $"({dsp.AppliedLabel}). Gameplay is continuing on the " +
                "monotonic realtime fallback clock. Frame-pacing hitches are " +
                "measured and logged independently.");
        }
        if (DynamicBgaEnabled)
        {
            updateStartedTimestamp = BeginGameplayPhaseTiming();
            using (BgaUpdateMarker.Auto()) _bga?.Update(_frameSongTime);
            RecordGameplayPhase(GameplayWorkloadPhase.Bga, updateStartedTimestamp);
        }
        updateStartedTimestamp = BeginGameplayPhaseTiming();
        using (JudgementUpdateMarker.Auto())
            signals |= _gameplaySession.EvaluateFrame(_judgementOffsetMilliseconds);
        RecordGameplayPhase(GameplayWorkloadPhase.Judgement, updateStartedTimestamp);
        if ((signals & GameplaySessionSignal.GaugeShifted) != 0)
            _gameplayHudPresenter?.NotifyGaugeShift(
                _gameplaySession.LastGaugeShiftFrom, _gameplaySession.LastGaugeShiftTo,
                _frameSongTime);
        // A failed gauge leads to game over and skips speed keys, pause and finish handling for
        // this frame.
        if ((signals & GameplaySessionSignal.GaugeFailed) != 0) { EnterGameOver(); return; }

        Keyboard keyboard = Keyboard.current;
        if (keyboard?.digit1Key.wasPressedThisFrame == true
            || keyboard?.numpad1Key.wasPressedThisFrame == true)
            ChangeNoteSpeed(-0.1f, persist: true);
        if (keyboard?.digit2Key.wasPressedThisFrame == true
            || keyboard?.numpad2Key.wasPressedThisFrame == true)
            ChangeNoteSpeed(0.1f, persist: true);
        // Escape pauses and returns before the SongFinished signal is checked.
        if (keyboard?.escapeKey.wasPressedThisFrame == true) { PauseGameplay(); return; }
        if ((signals & GameplaySessionSignal.SongFinished) != 0) FinishSong();
    }

    private void TrackGameplayFramePacing()
    {
        double now = Time.realtimeSinceStartupAsDouble;
        int effectiveTargetRate = _effectiveTargetFrameRate;
        // Unity frame timing is captured every frame. The unity, input and workload snapshots are
        // taken only when AddSample reports a finished pacing snapshot.
        _unityFrameTimingMonitor.CaptureLatest();
        if (!_framePacingMonitor.AddSample(
            now,
            GC.GetAllocatedBytesForCurrentThread(),
            effectiveTargetRate,
            out GameplayFramePacingSnapshot snapshot))
            return;
        UnityFrameTimingSnapshot unityTiming =
            _unityFrameTimingMonitor.CaptureAndReset();
        HighRateInputSnapshot input = _inputMonitor.CaptureSnapshot();
        GameplayWorkloadSnapshot workload = _workloadMonitor.CaptureAndReset();
        // The missed-refresh percentage is guarded against zero samples; 3 missed frames out of
        // 600 samples prints 0.500%.
        string message =
            $"[ProjectQuint Profile] {(snapshot.IsUnstable ? "UNSTABLE" : "STABLE")} " +
            $"at song {_frameSongTime:0.000}s: " +
            $"avg {snapshot.AverageMilliseconds:0.00} ms, " +
            $"p50 {snapshot.P50Milliseconds:0.00} ms, " +
            $"p95 {snapshot.P95Milliseconds:0.00} ms, " +
            $"p99 {snapshot.P99Milliseconds:0.00} ms, " +
            $"max {snapshot.MaximumMilliseconds:0.00} ms, " +
            $"budget {snapshot.FrameBudgetMilliseconds:0.00} ms, " +
            $"max main-thread GC {snapshot.MaximumAllocatedBytes / 1024d:0.0} KiB, " +
            $"missed-refresh frames " +
            $"{snapshot.MissedRefreshFrameCount}/{snapshot.SampleCount} " +
            $"({(snapshot.SampleCount <= 0 ? 0d : snapshot.MissedRefreshFrameCount * 100d / snapshot.SampleCount):0.000}%), " +
            $"estimated missed refreshes {snapshot.EstimatedMissedRefreshCount}; " +
            "Unity timing " +
            (unityTiming.FeatureEnabled ? "ON" : "OFF") +
            $", samples {unityTiming.CpuFrame.SampleCount}" +
            ", VSync source " +
            FormatUnityVSyncSource(unityTiming) +
            ", CPU total " +
            FormatInputPhase(unityTiming.CpuFrame) +
            ", main " +
            FormatInputPhase(unityTiming.CpuMainThread) +
            ", present-wait " +
            FormatInputPhase(unityTiming.CpuPresentWait) +
            ", GPU " +
            FormatInputPhase(unityTiming.GpuFrame) +
            "; phase avg/p99/max ms: audio " +
            FormatPhase(workload.Audio) + ", judge " +
            FormatPhase(workload.Judgement) + ", BGA " +
            FormatPhase(workload.Bga) + ", note-window " +
            FormatPhase(workload.NoteWindow) + ", playfield-submit " +
            FormatPhase(workload.PlayfieldSubmit) + ", HUD " +
            FormatPhase(workload.HudSubmit) + ", mesh " +
            FormatPhase(workload.PlayfieldMesh) +
            $"; visible notes avg/max {workload.AverageVisibleNotes:0.0}/" +
            $"{workload.MaximumVisibleNotes}, mesh vertices avg/max " +
            $"{workload.AverageMeshVertices:0}/{workload.MaximumMeshVertices}; " +
            $"audio sources {_audio?.ScheduledSourceCount ?? 0}, " +
            $"pending audio events {_audio?.PendingScheduledEventCount ?? 0}, " +
            $"dropped late audio {_audio?.DroppedLateEventCount ?? 0}, " +
            $"BGA '{_bga?.Status ?? string.Empty}', " +
            $"input events {input.EventCount}, input queue p50/p95/p99/max " +
            $"{input.P50QueueDelayMilliseconds:0.###}/" +
            $"{input.P95QueueDelayMilliseconds:0.###}/" +
            $"{input.P99QueueDelayMilliseconds:0.###}/" +
            $"{input.MaximumQueueDelayMilliseconds:0.###} ms, " +
            "input pipeline p50/p95/p99/max ms: judge " +
            FormatInputPhase(input.JudgementDispatchLatency) + ", reactive-audio " +
            FormatInputPhase(input.ReactiveAudioCommandLatency) + ", visual " +
            FormatInputPhase(input.VisualFeedbackLatency) +
            $", visual drops {input.DroppedVisualFeedbackSamples}, out-of-order " +
            $"{input.OutOfOrderCount}, invalid transitions " +
            $"{input.InvalidTransitionCount}, " +
            $"display {Screen.width}x{Screen.height}@" +
            $"{Screen.currentResolution.refreshRateRatio.value:0.##}Hz, " +
            $"VSync {(_vSyncEnabled ? "ON" : "OFF")}, requested " +
            $"{FormatFrameRate(GameSettings.TargetFrameRate(_frameLimitMode))}, " +
            $"effective {FormatFrameRate(effectiveTargetRate)}, " +
            $"BGA {_bgaPlaybackMode}, note {_noteSkin}/{_longNoteStyle}, " +
            $"runtime {(Application.isEditor ? "Editor" : "Player")}.";
        // Unstable windows are logged as warnings and stable ones as plain logs.
        if (snapshot.IsUnstable) UnityEngine.Debug.LogWarning(message);
        else UnityEngine.Debug.Log(message);
    }

    private long BeginGameplayPhaseTiming()
    {
        return !_gameplayDiagnosticsEnabled
            ? 0L
            : GameplayWorkloadMonitor.Timestamp();
    }

    private void RecordGameplayPhase(
        GameplayWorkloadPhase phase,
        long startedTimestamp)
    {
        if (_gameplayDiagnosticsEnabled)
            _workloadMonitor.Record(phase, startedTimestamp);
    }

    private static string FormatPhase(GameplayPhaseTimingSnapshot phase)
    {
        return $"{phase.AverageMilliseconds:0.000}/" +
            $"{phase.P99Milliseconds:0.000}/" +
            $"{phase.MaximumMilliseconds:0.000}";
    }

    private static string FormatInputPhase(GameplayPhaseTimingSnapshot phase)
    {
        // Formats p50/p95/p99/max followed by the sample count in parentheses, or "-" when there
        // are no samples.
        return phase.SampleCount > 0
            ? $"{phase.P50Milliseconds:0.000}/{phase.P95Milliseconds:0.000}/" +
              $"{phase.P99Milliseconds:0.000}/{phase.MaximumMilliseconds:0.000}" +
              $"({phase.SampleCount})"
            : "-";
    }

    private static string FormatUnityVSyncSource(
        UnityFrameTimingSnapshot timing)
    {
        // The negated comparison also treats NaN as unavailable, not only zero or negative rates.
        if (!(timing.VSyncsPerSecond > 0f))
            return "unavailable x" + timing.SyncInterval;
        return $"{timing.VSyncsPerSecond:0.##}Hz x{timing.SyncInterval}";
    }

    private void FinishSong()
    {
        LogInputDiagnostics("SONG FINISHED");
        DisableLaneInput();
        _audio?.Stop();
        _bga?.Stop();
        // In a course, stage handling takes over right after audio and BGA stop, before any play
        // record is stored.
        if (_activeCourse != null) { FinishCourseStage(); return; }
        // The previous best is snapshotted before RecordCurrentPlay so the comparison uses the
        // record from before this play. It falls back to the record store when the entry carries
        // no best record.
        var previousRecord = SnapshotPlayRecord(
            _playingEntry?.BestRecord ?? ProjectQuint.Library.SongPlayRecordStore.Load(_playingEntry));
        // Without a gauge the play counts as not cleared, and the lamp uses Normal mode.
        bool cleared = _gauge != null && _gauge.IsCleared;
        var lamp = ProjectQuint.Library.SongClearLampStore.Resolve(
            _gauge?.Mode ?? GaugeMode.Normal,
            cleared,
            _gameplaySession?.IsAutoScratch == true);
        RecordCurrentPlay(true, cleared, lamp);
        var completion = ProjectQuint.Features.Results.GameplayCompletionOutcome.Evaluate(
            previousRecord,
            cleared,
            _gameplaySession?.IsAutoPlay == true,
            !string.IsNullOrWhiteSpace(_resultSession.RecordSaveError),
            _judgement?.Score ?? 0,
            _judgement?.AccuracyPercent ?? 0.0,
            _judgement?.MaxCombo ?? 0,
            _judgement?.MissCount ?? 0,
            _judgement?.PurePerfectCount ?? 0,
            _judgement?.TotalScoringUnitCount ?? 0);
        // Songs with a completion presentation go through the gameplay outro; others go straight
        // to Results.
        if (completion.HasPresentation)
        {
            _resultSession.BeginGameplayOutro(
                previousRecord,
                cleared,
                completion,
                Time.realtimeSinceStartupAsDouble);
        }
        else
        {
            _resultSession.BeginResults(
                previousRecord,
                cleared,
                Time.realtimeSinceStartupAsDouble);
            _mode = AppMode.Results;
        }
    }

    private void FinishCourseStage()
    {
        // Missing course state sends the player back to the library.
        if (_activeCourse == null || _courseProgress == null) { ReturnToLibrary(); return; }
        // The stage's gauge is captured for the next stage, and the stage is counted as cleared.
        _courseSession.CaptureGauge(_gauge?.Value ?? 0.0);
        AccumulateCourseStage(cleared: true);
        int nextStage = _courseStageIndex + 1;
        // Further stages load after clearing the song state; the last stage ends in a passed
        // course result.
        if (nextStage < _activeCourse.StageCount) { ClearLoadedSongState(); StartCoroutine(LoadCourseStage(nextStage)); return; }
        ClearLoadedSongState();
        FinishCourseResult(passed: true);
    }

    private void AccumulateCourseStage(bool cleared)
    {
        _courseSession.TryAccumulateStage(_judgement, cleared);
    }

    private void FinishCourseFailure()
    {
        // Course failure stops playback, records a zero gauge and an uncleared stage, then shows a
        // failed course result.
        DisableLaneInput(); _audio?.Stop(); _bga?.Stop();
        _courseSession.CaptureGauge(0.0);
        AccumulateCourseStage(cleared: false);
        ClearLoadedSongState(); FinishCourseResult(passed: false);
    }
}
