/*
 * Serializable shapes of the records file: a versioned document holding one entry per chart, each
 * with pack, provider, difficulty and song display fields kept next to its play record.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Library;

namespace ProjectQuint.Persistence
{
    [Serializable]
    internal sealed class SongRecordsDocument
    {
        public const int CurrentSchemaVersion = 9;
        public int SchemaVersion = CurrentSchemaVersion;
        public List<SongRecordData> Records = new List<SongRecordData>();
    }
    [Serializable]
    internal sealed class SongRecordData
    {
        public int KeyCount;
        public bool HasScratch;
        public int ClearLamp;
        public string ChartId = string.Empty;
        public string PackId = string.Empty;
        public string PackDisplayName = string.Empty;
        public string ProviderId = string.Empty;
        public string ProviderDisplayName = string.Empty;
        public string DifficultyLabel = string.Empty;
        public string DifficultyValue = string.Empty;
        /// <summary>
        /// int.MaxValue by default, so an entry with no sort index set sorts after every real one
        /// in ascending order.
        /// </summary>
        public int DifficultySortIndex = int.MaxValue;
        public string Title = string.Empty;
        public string Artist = string.Empty;
        public SongPlayRecord PlayRecord = new SongPlayRecord();
    }
}
