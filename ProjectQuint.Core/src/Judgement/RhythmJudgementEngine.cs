/*
 * Judges lane presses and releases against a chart and tracks combo, accuracy, score and timing
 * statistics. Notes are wrapped with their hold tick times, sorted by start then lane, and split
 * into per-lane lists, each with a cursor to its first pending note. Press and Update both first
 * run ProcessPendingMisses, which walks a global cursor and turns notes past the Good window into
 * misses. A hit long note becomes Holding and earns combo per tick as time passes. It finishes on
 * Release or when its tail time is reached. Every emitted result goes through SetLastResult, which
 * raises Judged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Timing;

namespace ProjectQuint.Core.Judgement;

public sealed class RhythmJudgementEngine
{
    /// <summary>
    /// Caps the recent-sample list and sets histogram resolution: 25 bins, where 0 is fully early,
    /// 12 is zero offset and 24 is fully late.
    /// </summary>
    private const int MaxTimingSamples = 24;
    public const int TimingHistogramBinCount = MaxTimingSamples + 1;
    /// <summary>
    /// Offsets within ±22 ms are neutral: they are not counted as fast or late, not kept as recent
    /// samples, and a Kool inside this range counts as a pure perfect.
    /// </summary>
    public const double PerfectTimingNeutralSeconds = 0.022d;
    public const double LongNoteReleaseGraceSeconds = 0.100d;
    private readonly JudgementProfile _profile;
    private readonly LongNoteReleasePolicy _longNoteReleasePolicy;
    /// <summary>
    /// When this returns true for a missed note, combo is kept, no miss result is emitted and the
    /// miss is added to the suppressed count.
    /// </summary>
    private readonly Func<PlayableNote, bool>? _suppressMissPenalty;
    private readonly List<RuntimeNote> _notes;
    private readonly List<RuntimeNote>[] _notesByLane;
    private readonly Dictionary<int, RuntimeNote> _notesById;
    /// <summary>
    /// Per lane, the index of the first note that may still be pending; every note before it is
    /// already judged.
    /// </summary>
    private readonly int[] _lanePendingCursors;
    /// <summary>
    /// Per lane, the long note being held, or broken at release, until its tail time closes it.
    /// </summary>
    private readonly RuntimeNote?[] _activeLongNotes;
    /// <summary>
    /// Long notes whose heads were missed while their body still runs; they become Failed once song
    /// time reaches their end.
    /// </summary>
    private readonly List<RuntimeNote> _failedLongNotes;
    /// <summary>
    /// Each note is one unit for its head plus one per hold tick, so a long note with 6 ticks
    /// counts 7 units.
    /// </summary>
    private readonly int _totalScoringUnitCount;
    /// <summary>
    /// Index into _notes, which is ordered by start time, of the next note not yet checked for
    /// expiry.
    /// </summary>
    private int _missCursor;
    private int _unfinishedNoteCount;
    private int _accuracyJudgedNotes;
    private long _accuracyValueTotal;
    private readonly List<TimingSample> _recentTimingSamples = new(MaxTimingSamples);
    private readonly int[] _timingHistogram = new int[TimingHistogramBinCount];
    /// <summary>
    /// Indexed by the grade's integer value.
    /// </summary>
    private readonly int[] _judgementCounts = new int[Enum.GetValues(typeof(JudgementGrade)).Length];
    private int _timingSampleCount;
    private int _suppressedMissCount;
    private double _timingOffsetTotalSeconds;

    public event Action<JudgementResult>? Judged;

    public RhythmJudgementEngine(
        IEnumerable<PlayableNote> notes,
        JudgementProfile? profile = null,
        int laneCount = 0,
        TempoMap? tempoMap = null,
        LongNoteTickPolicy? longNoteTickPolicy = null,
        LongNoteReleasePolicy? longNoteReleasePolicy = null,
        Func<PlayableNote, bool>? suppressMissPenalty = null)
    {
        _profile = profile ?? JudgementProfile.ProjectQuint;
        // Without a tempo map, hold ticks are generated against a constant tempo of 150.
        var effectiveTempoMap = tempoMap ?? TempoMap.Constant(150d);
        var effectiveTickPolicy = longNoteTickPolicy ?? LongNoteTickPolicy.MusicalSixteenths;
        _longNoteReleasePolicy = longNoteReleasePolicy ?? LongNoteReleasePolicy.DjmaxLike;
        _suppressMissPenalty = suppressMissPenalty;
        // The start-then-lane order matters: the miss cursor scans in it, and the per-lane lists
        // inherit it, so lane cursors only move forward in time.
        _notes = (notes ?? Array.Empty<PlayableNote>())
            .Select(note => new RuntimeNote(
                note,
                effectiveTickPolicy.CreateTickTimes(note, effectiveTempoMap)))
            .OrderBy(note => note.Source.StartTime)
            .ThenBy(note => note.Source.Lane)
            .ToList();
        // ToDictionary throws if two notes share an id.
        _notesById = _notes.ToDictionary(note => note.Source.Id);
        // With no lane count given, it is the highest used lane plus one, or 5 when there are no
        // notes. Notes outside the lanes still count for misses and score but can never be
        // pressed.
        int maxLane = _notes.Count == 0 ? 5 : _notes.Max(note => note.Source.Lane) + 1;
        laneCount = laneCount > 0 ? laneCount : maxLane;
        if (laneCount < 1 || laneCount > 8)
            throw new ArgumentOutOfRangeException(nameof(laneCount), "Gameplay lane count must be between 1 and 8.");

        _notesByLane = new List<RuntimeNote>[laneCount];
        _lanePendingCursors = new int[laneCount];
        _activeLongNotes = new RuntimeNote[laneCount];
        _failedLongNotes = new List<RuntimeNote>(laneCount);
        for (int lane = 0; lane < _notesByLane.Length; lane++)
            _notesByLane[lane] = new List<RuntimeNote>();
        foreach (var note in _notes)
            if (note.Source.Lane >= 0 && note.Source.Lane < _notesByLane.Length)
                _notesByLane[note.Source.Lane].Add(note);
        _totalScoringUnitCount = _notes.Sum(note => 1 + note.TotalHoldTickCount);

        _unfinishedNoteCount = _notes.Count;
    }

    public int Combo { get; private set; }
    public int MaxCombo { get; private set; }
    public int Score
    {
        get
        {
            if (_totalScoringUnitCount == 0)
                return 0;
            // Scales the accuracy total so that all-Kool gives 1,000,000, then adds one per pure
            // perfect. For 10 units all Kool: 10,000 × 1,000,000 / (10 × 1,000) = 1,000,000.
            double percentScore = Math.Round(_accuracyValueTotal * 1_000_000d / (_totalScoringUnitCount * 1_000d), MidpointRounding.AwayFromZero);
            return (int)percentScore + PurePerfectCount;
        }
    }

    public int TotalScoringUnitCount => _totalScoringUnitCount;
    public int PurePerfectCount { get; private set; }
    public int KoolCount => GetJudgementCount(JudgementGrade.Kool);
    public int CoolCount => GetJudgementCount(JudgementGrade.Cool);
    public int GoodCount => GetJudgementCount(JudgementGrade.Good);
    public int MissCount => GetJudgementCount(JudgementGrade.Miss);
    /// <summary>
    /// Suppressed misses include the unearned hold ticks of those notes.
    /// </summary>
    public int VisibleMissCount => Math.Max(0, MissCount - _suppressedMissCount);
    public int FastCount { get; private set; }
    public int LateCount { get; private set; }
    public JudgementResult? LastResult { get; private set; }
    public double LastResultTime { get; private set; } = double.NegativeInfinity;
    public int ResultSequence { get; private set; }
    public IReadOnlyList<TimingSample> RecentTimingSamples => _recentTimingSamples;
    public IReadOnlyList<int> TimingHistogram => _timingHistogram;
    public double PerfectTimingWindowSeconds => _profile.KoolSeconds;
    public double TimingWindowSeconds => _profile.GoodSeconds;
    public double AverageTimingOffsetMilliseconds => _timingSampleCount == 0
        ? 0d
        : _timingOffsetTotalSeconds * 1000d / _timingSampleCount;
    public int JudgedNoteCount => _accuracyJudgedNotes;
    /// <summary>
    /// Covers only units judged so far and is 100 before any judgement; a Cool unit weighs 70%.
    /// </summary>
    public double AccuracyPercent => _accuracyJudgedNotes == 0
        ? 100d
        : _accuracyValueTotal * 100d / (_accuracyJudgedNotes * 1_000d);
    public bool IsFinished => _unfinishedNoteCount == 0;

    public void RestoreCourseCombo(int combo, int maxCombo)
    {
        // A negative combo is clamped to 0, and the max is raised to at least the combo.
        Combo = Math.Max(0, combo);
        MaxCombo = Math.Max(Combo, maxCombo);
    }

    public static bool IsPerfectTimingNeutral(double offsetSeconds) =>
        Math.Abs(offsetSeconds) <= PerfectTimingNeutralSeconds + 0.000000001d;

    public RuntimeNoteState GetState(int noteId) =>
        _notesById.TryGetValue(noteId, out RuntimeNote? note) ? note.State : RuntimeNoteState.Completed;

    public int GetJudgementCount(JudgementGrade grade)
    {
        int index = (int)grade;
        // Index 0 and out-of-range grades return 0.
        return index > 0 && index < _judgementCounts.Length ? _judgementCounts[index] : 0;
    }

    public JudgementResult? Press(int lane, double songTime, double timingOffsetSeconds = 0d)
    {
        if (lane < 0 || lane >= _notesByLane.Length)
            return null;

        // Miss expiry and matching use the offset-adjusted time, while long-note tails and hold
        // ticks use raw songTime.
        double judgementTime = songTime + timingOffsetSeconds;
        // Expired notes become misses first, so their results are emitted before this press's
        // result.
        ProcessPendingMisses(judgementTime, songTime);
        // Awards due ticks and closes this lane's long note if its tail has passed, before a new
        // head can take the lane's slot.
        ProcessLongNoteTail(lane, songTime);
        AdvanceLaneCursor(lane);
        RuntimeNote? match = null;
        double matchOffset = 0d;
        double matchAbsolute = double.PositiveInfinity;
        List<RuntimeNote> laneNotes = _notesByLane[lane];
        // The scan stops at the first note starting beyond the window, since the lane is sorted by
        // start. It picks the smallest absolute offset, and on a tie the earlier note wins. A
        // negative offset means early.
        for (int cursor = _lanePendingCursors[lane]; cursor < laneNotes.Count; cursor++)
        {
            RuntimeNote note = laneNotes[cursor];
            if (note.Source.StartTime > judgementTime + _profile.GoodSeconds)
                break;
            if (note.State != RuntimeNoteState.Pending)
                continue;
            double offset = judgementTime - note.Source.StartTime;
            double absolute = Math.Abs(offset);
            if (absolute > _profile.GoodSeconds || absolute >= matchAbsolute)
                continue;
            match = note;
            matchOffset = offset;
            matchAbsolute = absolute;
        }

        if (match == null)
            return null;

        JudgementGrade grade = _profile.Grade(matchAbsolute);
        // A long head stays unfinished until its tail; a short note finishes now.
        if (match.Source.IsLong)
        {
            match.State = RuntimeNoteState.Holding;
            _activeLongNotes[lane] = match;
        }
        else
        {
            match.State = RuntimeNoteState.Completed;
            FinishNote(match);
        }

        // Combo grows by one for any hit grade, Good included.
        ApplyHitScore(grade);
        RecordAccuracy(match, grade);
        if (grade == JudgementGrade.Kool && IsPerfectTimingNeutral(matchOffset))
            PurePerfectCount++;
        // The recorded offset includes timingOffsetSeconds.
        RecordTiming(matchOffset, songTime);
        AdvanceLaneCursor(lane);
        var result = new JudgementResult(match.Source.Id, grade, matchOffset);
        SetLastResult(result, songTime);
        return result;
    }

    public JudgementResult? Release(int lane, double songTime)
    {
        if (lane < 0 || lane >= _activeLongNotes.Length)
            return null;
        RuntimeNote? active = _activeLongNotes[lane];
        if (active == null || active.State != RuntimeNoteState.Holding)
            return null;

        // Ticks due up to the release time are awarded even if the release is then rejected.
        AwardHoldComboTicks(active, Math.Min(songTime, active.Source.EndTime));
        // A rejected release resets combo, scores the remaining ticks as Miss and reports a Miss
        // measured from the tail, negative when early. The note stays in the lane slot as
        // BrokenHolding, so the tail check later marks it Failed.
        if (!_longNoteReleasePolicy.Accepts(songTime, active.Source.EndTime))
        {
            active.State = RuntimeNoteState.BrokenHolding;
            Combo = 0;
            FinalizeUnawardedHoldTicks(active);
            var broken = new JudgementResult(active.Source.Id, JudgementGrade.Miss, songTime - active.Source.EndTime, longNoteBreak: true);
            SetLastResult(broken, songTime);
            return broken;
        }

        // An accepted early release still earns every tick up to the tail; tick results reach
        // listeners only through Judged.
        AwardHoldComboTicks(active, active.Source.EndTime);
        active.State = RuntimeNoteState.Completed;
        _activeLongNotes[lane] = null;
        FinishNote(active);
        return null;
    }

    public void Update(double songTime, double timingOffsetSeconds = 0d)
    {
        double judgementTime = songTime + timingOffsetSeconds;
        // Order: expire misses, close missed-head long notes, then check each lane's held tail.
        ProcessPendingMisses(judgementTime, songTime);
        ProcessFailedLongNoteTails(songTime);
        for (int lane = 0; lane < _activeLongNotes.Length; lane++)
            ProcessLongNoteTail(lane, songTime);
    }

    private void ProcessFailedLongNoteTails(double songTime)
    {
        // Iterating backwards keeps RemoveAt from skipping entries.
        for (int index = _failedLongNotes.Count - 1; index >= 0; index--)
        {
            RuntimeNote note = _failedLongNotes[index];
            if (songTime >= note.Source.EndTime)
            {
                note.State = RuntimeNoteState.Failed;
                FinishNote(note);
                _failedLongNotes.RemoveAt(index);
            }
        }
    }

    private void ProcessLongNoteTail(int lane, double songTime)
    {
        RuntimeNote? active = _activeLongNotes[lane];
        if (active == null)
            return;
        if (active.State == RuntimeNoteState.Holding)
            AwardHoldComboTicks(active, Math.Min(songTime, active.Source.EndTime));
        // Before the tail the note stays active; at or after it, Holding becomes Completed and
        // BrokenHolding becomes Failed.
        if (songTime < active.Source.EndTime)
            return;

        active.State = active.State == RuntimeNoteState.Holding
            ? RuntimeNoteState.Completed
            : RuntimeNoteState.Failed;
        _activeLongNotes[lane] = null;
        FinishNote(active);
    }

    private void AwardHoldComboTicks(RuntimeNote note, double heldUntilTime)
    {
        // Broken long notes stop earning ticks.
        if (note.State != RuntimeNoteState.Holding)
            return;
        heldUntilTime = Math.Min(heldUntilTime, note.Source.EndTime);
        int cursor = note.AwardedHoldTickCount;
        // Ticks are consumed in array order with 1 µs tolerance. With ticks [1.0, 1.25, 1.5], one
        // already awarded and heldUntilTime 1.3, the cursor reaches 2 and one tick is accepted.
        while (cursor < note.HoldTickTimes.Length && note.HoldTickTimes[cursor] <= heldUntilTime + 0.000001d)
            cursor++;
        int accepted = cursor - note.AwardedHoldTickCount;
        if (accepted <= 0)
            return;

        int baseTickNumber = note.AwardedHoldTickCount + 1;
        note.AwardedHoldTickCount = cursor;
        Combo += accepted;
        MaxCombo = Math.Max(MaxCombo, Combo);
        // Ticks inherit the head's grade: a Kool or Cool head gives Kool ticks that also count as
        // pure perfects, while a Good head gives Good ticks.
        bool immediateAccuracy = note.FinalGrade is JudgementGrade.Kool or JudgementGrade.Cool;
        JudgementGrade resultGrade = immediateAccuracy ? JudgementGrade.Kool : note.FinalGrade;
        RecordScoringUnits(resultGrade, accepted);
        if (immediateAccuracy)
            PurePerfectCount += accepted;

        // One result per tick, timestamped with the tick's own time and a zero offset.
        for (int tickNumber = baseTickNumber; tickNumber <= cursor; tickNumber++)
        {
            double tickTime = note.HoldTickTimes[tickNumber - 1];
            var result = new JudgementResult(
                note.Source.Id,
                resultGrade,
                0d,
                isHoldTick: true);
            SetLastResult(result, tickTime);
        }
    }

    private void ProcessPendingMisses(double judgementTime, double songTime)
    {
        while (_missCursor < _notes.Count)
        {
            RuntimeNote note = _notes[_missCursor];
            // A note expires once judgementTime exceeds its start plus the Good window; start
            // order lets the loop stop at the first unexpired note.
            if (judgementTime <= note.Source.StartTime + _profile.GoodSeconds)
                break;

            _missCursor++;
            if (note.State != RuntimeNoteState.Pending)
                continue;
            // A missed long head whose body is still running becomes BrokenHolding and waits for
            // its tail; any other missed note fails and finishes now.
            bool heldHead = note.Source.IsLong && songTime < note.Source.EndTime;
            note.State = heldHead ? RuntimeNoteState.BrokenHolding : RuntimeNoteState.Failed;
            if (heldHead)
                _failedLongNotes.Add(note);
            else
                FinishNote(note);
            bool suppressPenalty = _suppressMissPenalty?.Invoke(note.Source) == true;
            if (!suppressPenalty)
                Combo = 0;
            // Used for the suppressed count as 1 plus these ticks, so a suppressed 4-tick long
            // note adds 5.
            int remainingHoldTicks = Math.Max(0, note.TotalHoldTickCount - note.AwardedHoldTickCount);
            // Miss accuracy and unearned ticks are recorded even when the penalty is suppressed;
            // only the combo reset and the result are skipped.
            RecordAccuracy(note, JudgementGrade.Miss);
            FinalizeUnawardedHoldTicks(note);
            if (suppressPenalty)
            {
                _suppressedMissCount += 1 + remainingHoldTicks;
                if (note.Source.Lane >= 0 && note.Source.Lane < _notesByLane.Length)
                    AdvanceLaneCursor(note.Source.Lane);
                continue;
            }
            // The offset here is always greater than the Good window.
            SetLastResult(new JudgementResult(note.Source.Id, JudgementGrade.Miss, judgementTime - note.Source.StartTime), songTime);
            if (note.Source.Lane >= 0 && note.Source.Lane < _notesByLane.Length)
                AdvanceLaneCursor(note.Source.Lane);
        }
    }

    private void AdvanceLaneCursor(int lane)
    {
        List<RuntimeNote> notes = _notesByLane[lane];
        int cursor = _lanePendingCursors[lane];
        while (cursor < notes.Count && notes[cursor].State != RuntimeNoteState.Pending)
            cursor++;
        _lanePendingCursors[lane] = cursor;
    }

    private void FinishNote(RuntimeNote note)
    {
        // Guards the unfinished count so each note lowers it only once.
        if (note.IsFinished)
            return;
        note.IsFinished = true;
        _unfinishedNoteCount--;
    }

    private void ApplyHitScore(JudgementGrade grade)
    {
        Combo++;
        MaxCombo = Math.Max(MaxCombo, Combo);
    }

    private void RecordAccuracy(RuntimeNote note, JudgementGrade grade)
    {
        // Regrading replaces the note's earlier value and count instead of adding a second unit; a
        // first grading raises the judged count.
        if (note.AccuracyValue.HasValue)
        {
            _accuracyValueTotal -= note.AccuracyValue.Value;
            _judgementCounts[(int)note.FinalGrade]--;
        }
        else
        {
            _accuracyJudgedNotes++;
        }

        int value = GradeValue(grade);
        note.FinalGrade = grade;
        note.AccuracyValue = value;
        _accuracyValueTotal += value;
        _judgementCounts[(int)grade]++;
    }

    private void FinalizeUnawardedHoldTicks(RuntimeNote note)
    {
        // Runs once per note and scores the unearned ticks as Miss units.
        if (note == null || note.HoldTicksFinalized)
            return;

        note.HoldTicksFinalized = true;
        int remaining = note.TotalHoldTickCount - note.AwardedHoldTickCount;
        if (remaining > 0)
            RecordScoringUnits(JudgementGrade.Miss, remaining);
    }

    private void RecordScoringUnits(JudgementGrade grade, int count)
    {
        if (count <= 0 || grade == JudgementGrade.None)
            return;
        _accuracyJudgedNotes += count;
        // The long multiplication keeps large tick counts from overflowing int.
        _accuracyValueTotal += GradeValue(grade) * (long)count;
        _judgementCounts[(int)grade] += count;
    }

    private void SetLastResult(JudgementResult result, double songTime)
    {
        LastResult = result;
        LastResultTime = songTime;
        // The sequence rises for every result, so consumers can spot a new result even when it
        // equals the last one.
        ResultSequence++;
        Judged?.Invoke(result);
    }

    private void RecordTiming(double offsetSeconds, double songTime)
    {
        _timingSampleCount++;
        _timingOffsetTotalSeconds += offsetSeconds;
        // Clamps the offset to the Good window and maps it onto bins 0–24. With a 0.1 s window,
        // −0.05 s gives (−0.5 + 1) × 0.5 × 24 = 6, and zero offset gives 12.
        double normalized = Math.Max(-1d, Math.Min(1d, offsetSeconds / _profile.GoodSeconds));
        int histogramIndex = (int)Math.Round(((normalized + 1d) * 0.5d) * MaxTimingSamples, MidpointRounding.AwayFromZero);
        _timingHistogram[Math.Max(0, Math.Min(MaxTimingSamples, histogramIndex))]++;
        // Neutral offsets still feed the histogram and the average offset.
        if (IsPerfectTimingNeutral(offsetSeconds))
            return;

        if (offsetSeconds < 0d) FastCount++;
        else if (offsetSeconds > 0d) LateCount++;
        // Keeps only the 24 latest non-neutral samples, dropping the oldest.
        if (_recentTimingSamples.Count == MaxTimingSamples)
            _recentTimingSamples.RemoveAt(0);
        _recentTimingSamples.Add(new TimingSample(songTime, offsetSeconds));
    }

    private static int GradeValue(JudgementGrade grade) => grade switch
    {
        JudgementGrade.Kool => 1_000,
        JudgementGrade.Cool => 700,
        JudgementGrade.Good => 200,
        _ => 0
    };

    /// <summary>
    /// Mutable per-play state of one note: judgement state, recorded grade and value, and hold-tick
    /// progress.
    /// </summary>
    private sealed class RuntimeNote
    {
        public RuntimeNote(PlayableNote source, double[] holdTickTimes)
        {
            Source = source;
            HoldTickTimes = holdTickTimes ?? Array.Empty<double>();
        }
        public PlayableNote Source { get; }
        public RuntimeNoteState State { get; set; }
        public JudgementGrade FinalGrade { get; set; }
        /// <summary>
        /// Null until the note's head is first graded.
        /// </summary>
        public int? AccuracyValue { get; set; }
        public bool IsFinished { get; set; }
        public int AwardedHoldTickCount { get; set; }
        public double[] HoldTickTimes { get; }
        public int TotalHoldTickCount => HoldTickTimes.Length;
        public bool HoldTicksFinalized { get; set; }
    }
}
