/*
 * Immutable value returned to the library, pairing a command with a thumbnail-refresh flag and a
 * companion selection index, which default to false and -1.
 */
namespace ProjectQuint.Features.Library
{
    internal readonly struct LibraryControllerResult
    {
        public LibraryControllerResult(
            LibraryCommand command,
            bool refreshThumbnail = false,
            int companionSelection = -1)
        {
            Command = command;
            RefreshThumbnail = refreshThumbnail;
            CompanionSelection = companionSelection;
        }

        public LibraryCommand Command { get; }
        public bool RefreshThumbnail { get; }
        public int CompanionSelection { get; }
    }
}
