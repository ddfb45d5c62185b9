namespace ProjectQuint.Settings
{
    /// <summary>
    /// PlayerPrefs keys under which older builds kept the update check state.
    /// </summary>
    internal static class UpdateCheckStore
    {
        public const string SkippedVersionKey = "update.skippedVersion";
        public const string LastCheckTicksKey = "update.lastCheckUtcTicks";
    }
}
