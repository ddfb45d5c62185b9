/*
 * Marks a persisted read as Missing, Primary or Backup; Missing is the zero default.
 */
namespace ProjectQuint.Persistence
{
    internal enum PersistentReadSource
    {
        Missing,
        Primary,
        Backup
    }
}
