namespace ProjectQuint.Settings
{
    /// <summary>
    /// PlayerPrefs key under which older builds kept the music select companion, by name.
    /// </summary>
    internal static class MusicSelectCompanionPrefs
    {
        public const string Key = "musicSelect.companion";
    }
}
