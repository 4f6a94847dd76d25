namespace DPUruNet
{
    /// <summary>
    /// Image compression algorithms.
    /// </summary>
    public enum CompressionAlgorithm
    {
        /// <summary>WSQ (NIST).</summary>
        COMPRESSION_WSQ_NIST = 1,
        /// <summary>PNG.</summary>
        COMPRESSION_PNG = 3,
    }

    /// <summary>
    /// Image quality algorithms.
    /// </summary>
    public enum QualityAlgorithm
    {
        /// <summary>NFIQ from the NIST Biometric Image Software.</summary>
        NFIQ_NBIS = 0,
        /// <summary>NFIQ, the engine's own implementation.</summary>
        NFIQ_SC = 1,
    }
}
