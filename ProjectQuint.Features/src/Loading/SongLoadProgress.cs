/*
 * Immutable song-load progress report: a detail text (null becomes empty) and current and total
 * counters that default to zero.
 */
namespace ProjectQuint.Features.Loading
{
    internal readonly struct SongLoadProgress
    {
        public SongLoadProgress(string detail, int current = 0, int total = 0)
        {
            Detail = detail ?? string.Empty;
            Current = current;
            Total = total;
        }

        public string Detail { get; }
        public int Current { get; }
        public int Total { get; }
    }
}
