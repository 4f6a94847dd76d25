namespace DPUruNet
{
    /// <summary>
    /// Raw fingerprint image
    /// </summary>
    public class RawImage
    {
        /// <summary>
        /// Creates a new RawImage instance.
        /// </summary>
        /// <param name="image_width">The width.</param>
        /// <param name="image_height">The height.</param>
        /// <param name="image_dpi">The dpi.</param>
        /// <param name="image_bpp">The bpp.</param>
        /// <param name="image_data">The image_data.</param>
        public RawImage(int image_width, int image_height, int image_dpi, int image_bpp, byte[] image_data)
        {
            // Values are stored as given, with no checks. Data keeps the caller's array reference.
            this.Width = image_width;
            this.Height = image_height;
            this.DPI = image_dpi;
            this.BPP = image_bpp;
            this.Data = image_data;
        }

        /// <summary>
        /// Width
        /// </summary>
        public int Width { get; private set; }
        /// <summary>
        /// Height
        /// </summary>
        public int Height { get; private set; }
        /// <summary>
        /// DPI
        /// </summary>
        public int DPI { get; private set; }
        /// <summary>
        /// BPP
        /// </summary>
        public int BPP { get; private set; }
        /// <summary>
        /// Data
        /// </summary>
        public byte[] Data { get; private set; }
    }
}
