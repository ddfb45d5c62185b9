/*
 * Three lifecycle states for a prepared song: Prepared, Committed and Disposed.
 */
namespace ProjectQuint.Features.Loading
{
    internal enum PreparedSongState
    {
        Prepared,
        Committed,
        Disposed
    }
}
