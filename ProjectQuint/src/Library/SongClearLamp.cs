namespace ProjectQuint.Library
{
    /// <summary>
    /// The clear lamp of a chart, stored as its number. The numbers follow the lamp's rank
    /// (SongRecordRepository.LampPriority), so None (0) is the default and never outranks a lamp.
    /// </summary>
    public enum SongClearLamp
    {
        None = 0,
        NormalFailed = 1,
        Failed = 2,
        AutoScratchClear = 3,
        NormalClear = 4,
        HardClear = 5,
        ExHardClear = 6
    }
}
