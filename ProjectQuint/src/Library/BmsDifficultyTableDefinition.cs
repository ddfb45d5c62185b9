using System;
using System.Collections.Generic;

namespace ProjectQuint.Library
{
    /// <summary>
    /// One registered difficulty table, kept in the global table registry. LegacyProviderIds are
    /// the provider ids (pack ids) that records of older builds carry for this table.
    /// </summary>
    [Serializable]
    public sealed class BmsDifficultyTableDefinition
    {
        public string Id = string.Empty;
        public string DisplayName = string.Empty;
        public string HeaderUrl = string.Empty;
        public List<string> LegacyProviderIds = new List<string>();
    }
}
