using System;
using System.Collections;

namespace ProjectQuint.Library
{
    /// <summary>
    /// Loads a registered difficulty table (its header and the chart data the header names) with
    /// the cache files that the table registry keeps for it.
    /// </summary>
    internal static class BmsDifficultyTableCollection
    {
        /// <summary>
        /// Downloads the table across frames and reports once through completed; without a usable
        /// download the cached header and data are used.
        /// </summary>
        public static IEnumerator LoadOnline(
            BmsDifficultyTableDefinition table,
            string dataCachePath,
            string headerCachePath,
            Action<ExternalDataResult<BmsDifficultyTableIndex>> completed)
        {
            yield return BmsDifficultyTableIndex.LoadOnline(
                table.Id,
                table.HeaderUrl,
                headerCachePath,
                dataCachePath,
                completed);
        }
    }
}
