/*
 * Holds the fixed settings of one difficulty table source: an id, a display name, a header URL,
 * and a default key count and scratch flag.
 */
namespace ProjectQuint.Library
{
    public readonly struct BmsDifficultyTablePreset
    {
        /// <summary>
        /// When the caller omits the defaults, the key count is 0 and scratch is off.
        /// </summary>
        public BmsDifficultyTablePreset(
            string id,
            string displayName,
            string headerUrl,
            int defaultKeyCount = 0,
            bool defaultHasScratch = false)
        {
            Id = id;
            DisplayName = displayName;
            HeaderUrl = headerUrl;
            DefaultKeyCount = defaultKeyCount;
            DefaultHasScratch = defaultHasScratch;
        }

        public string Id { get; }

        public string DisplayName { get; }

        public string HeaderUrl { get; }

        public int DefaultKeyCount { get; }

        public bool DefaultHasScratch { get; }
    }
}
