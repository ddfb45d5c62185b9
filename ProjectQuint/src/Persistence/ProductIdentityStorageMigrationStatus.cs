/*
 * Reports a storage migration outcome; NoLegacyData is the zero default value here.
 */
namespace ProjectQuint.Persistence
{
    internal enum ProductIdentityStorageMigrationStatus
    {
        NoLegacyData,
        Migrated,
        DestinationConflict
    }
}
