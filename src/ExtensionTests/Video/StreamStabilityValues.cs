namespace ExtensionTests.Video
{
    /// <summary>
    /// Declaration order gives FrameRate 0, GopSize 1 and BitRate 2.
    /// </summary>
    public enum StreamStabilityValues
    {
        /// <summary>
        /// Value that need to remain the same while streaming.
        /// </summary>
        FrameRate,
        GopSize,

        /// <summary>
        /// Value that is going to vary to adjust to the internet connection
        ///     that mitigates packet loss and jitter.
        /// </summary>
        BitRate
    };
}
