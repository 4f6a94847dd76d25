namespace DPUruNet
{
    /// <summary>
    /// Contains the outcome of a capture, the captured fingerprint image (Data) and its quality and score.
    /// </summary>
    public class CaptureResult : DataResult<Fid>
    {
        private Constants.CaptureQuality m_quality;
        private int m_score;

        /// <summary>
        /// The quality of the capture.
        /// </summary>
        public Constants.CaptureQuality Quality
        {
            get { return m_quality; }
        }

        /// <summary>
        /// The score the reader gave the captured image.
        /// </summary>
        public int Score
        {
            get { return m_score; }
        }

        /// <summary>
        /// Initializes an instance of a <see cref="CaptureResult"/>.
        /// </summary>
        /// <param name="result"><see cref="Constants.ResultCode"/></param>
        /// <param name="quality">The quality of the capture.</param>
        /// <param name="score">The score of the captured image.</param>
        /// <param name="fid">The captured fingerprint image, or null.</param>
        public CaptureResult(Constants.ResultCode result, Constants.CaptureQuality quality, int score, Fid fid)
            : base(result, fid)
        {
            m_quality = quality;
            m_score = score;
        }
    }
}
