namespace ProjectQuint.Video
{
    /// <summary>Processing state of a BGA video transcode.</summary>
    internal enum BgaVideoTranscodeState
    {
        /// <summary>
        /// Outcomes are separate; Failed is distinct from ConverterUnavailable.
        /// </summary>
        Ready,

        Cancelled,

        /// <summary>
        /// No converter existed, so conversion never started.
        /// </summary>
        ConverterUnavailable,

        Failed,
    }
}
