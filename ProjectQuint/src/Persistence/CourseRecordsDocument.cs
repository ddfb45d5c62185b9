using System;
using System.Collections.Generic;
using ProjectQuint.Library;

namespace ProjectQuint.Persistence
{
    /// <summary>
    /// The courses.json document. A new document carries the current schema version 6.
    /// </summary>
    [Serializable]
    internal sealed class CourseRecordsDocument
    {
        public int SchemaVersion = 6;
        public List<CourseRecordData> Records = new List<CourseRecordData>();
    }

    /// <summary>
    /// One course's stored record, keyed by CourseId, with the names shown in the collection.
    /// </summary>
    [Serializable]
    internal sealed class CourseRecordData
    {
        public string CourseId = string.Empty;
        public string CourseName = string.Empty;
        public string ProviderId = string.Empty;
        public string ProviderDisplayName = string.Empty;
        public AeryCourseRecord Record = new AeryCourseRecord();
    }
}
