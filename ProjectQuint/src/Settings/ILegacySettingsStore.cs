namespace ProjectQuint.Settings
{
    /// <summary>
    /// Settings kept by older builds outside the settings file; read once to migrate, then
    /// deleted.
    /// </summary>
    internal interface ILegacySettingsStore
    {
        GameSettings Load();
        void Delete();
    }
}
