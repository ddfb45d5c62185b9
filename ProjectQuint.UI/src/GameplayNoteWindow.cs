using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Core.Timing;

namespace ProjectQuint.UI
{
    /// <summary>
    /// The chart's notes that the playfield has to draw this frame: those still to be drawn whose
    /// head or tail lies between the judgement line and the top of the approach window.
    /// </summary>
    internal sealed class GameplayNoteWindow
    {
        private readonly List<PlayableNote> _visibleNotes = new List<PlayableNote>();
        private PlayableNote[] _notes = new PlayableNote[0];
        /// <summary>
        /// Every note before this index is hit or failed, so it is never drawn again.
        /// </summary>
        private int _firstLiveNote;

        public IReadOnlyList<PlayableNote> VisibleNotes => _visibleNotes;

        /// <summary>
        /// Starts over with the given notes, ordered by start time; null leaves the window empty.
        /// </summary>
        public void Reset(IReadOnlyList<PlayableNote> notes)
        {
            _notes = notes == null
                ? new PlayableNote[0]
                : notes.Where(note => note != null).OrderBy(note => note.StartTime).ToArray();
            _firstLiveNote = 0;
            _visibleNotes.Clear();
        }

        /// <summary>
        /// With a scroll map the window is measured in scroll positions: approachSeconds at
        /// initialTempo, as the playfield measures it. Without a judgement engine every note
        /// counts as pending.
        /// </summary>
        public void Update(
            RhythmJudgementEngine judgement,
            double songTime,
            double approachSeconds,
            ScrollMap scrollMap,
            double initialTempo)
        {
            _visibleNotes.Clear();
            if (initialTempo <= 0d)
            {
                initialTempo = 150d;
            }

            while (_firstLiveNote < _notes.Length && IsFinished(judgement, _notes[_firstLiveNote]))
            {
                _firstLiveNote++;
            }

            double window = scrollMap == null ? approachSeconds : approachSeconds * initialTempo / 60d;
            double current = scrollMap == null ? songTime : scrollMap.PositionAtTime(songTime);
            // Without reverse scroll a later start is never nearer, so the scan can stop at the
            // first note above the window.
            bool ordered = scrollMap == null || !scrollMap.HasReverseScroll;
            for (int index = _firstLiveNote; index < _notes.Length; index++)
            {
                PlayableNote note = _notes[index];
                double startDelta = Delta(scrollMap, note.StartTime, note.StartBeat, current);
                if (ordered && startDelta > window)
                {
                    break;
                }

                RuntimeNoteState state = judgement == null ? RuntimeNoteState.Pending : judgement.GetState(note.Id);
                if (!GameplayNotePresentationPolicy.ShouldDraw(note, state, songTime))
                {
                    continue;
                }

                double endDelta = note.IsLong ? Delta(scrollMap, note.EndTime, note.EndBeat, current) : startDelta;
                if (startDelta > window && endDelta > window)
                {
                    continue;
                }

                if (startDelta < -0.000001d && endDelta < -0.000001d)
                {
                    continue;
                }

                _visibleNotes.Add(note);
            }
        }

        private static bool IsFinished(RhythmJudgementEngine judgement, PlayableNote note)
        {
            if (judgement == null)
            {
                return false;
            }

            RuntimeNoteState state = judgement.GetState(note.Id);
            return state == RuntimeNoteState.Completed || state == RuntimeNoteState.Failed;
        }

        private static double Delta(ScrollMap scrollMap, double eventTime, double eventBeat, double current)
        {
            if (scrollMap == null)
            {
                return eventTime - current;
            }

            double position = double.IsNaN(eventBeat) || double.IsInfinity(eventBeat)
                ? scrollMap.PositionAtTime(eventTime)
                : scrollMap.PositionAtBeat(eventBeat);
            return position - current;
        }
    }
}
