/*
 * Exercises image compression and NFIQ quality on a generated print of Prints.Width by
 * Prints.Height 8-bit pixels at 500 dpi. xUnit builds a new CompressionTests instance for each
 * test, so every test runs inside its own Start/Finish pair. Any test that calls Finish itself
 * must call Start again before returning. The tests check that PNG and unconstrained WSQ give back
 * the exact pixels, and that WSQ bitrate and size targets shrink the output until Finish clears
 * them. They also check that NFIQ ranks a clear print above a mostly blanked one.
 */
using System;
using System.Linq;
using DPUruNet.Constants;
using Xunit;

namespace DPUruNet.Tests
{
    /// <summary>Compression and expansion, between Compression.Start and Compression.Finish.</summary>
    public class CompressionTests : IDisposable
    {
        private const int W = Prints.Width, H = Prints.Height;
        /// <summary>
        /// Seed 1 gives the same print to every test.
        /// </summary>
        private readonly byte[] m_print = Prints.Draw(1);

        public CompressionTests()
        {
            Compression.Start();
        }

        public void Dispose()
        {
            Compression.Finish();
        }

        [Fact]
        public void Png_RawRoundTrip()
        {
            byte[] png = Compression.CompressRaw(W, H, 500, 8, m_print, CompressionAlgorithm.COMPRESSION_PNG);
            // A PNG stream begins with byte 0x89 followed by the ASCII letters PNG.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));

            RawImage raw = Compression.ExpandRaw(png, CompressionAlgorithm.COMPRESSION_PNG);

            // Width, height, 500 dpi and 8 bits per pixel come back unchanged, along with every
            // pixel.
            Assert.Equal(new[] { W, H, 500, 8 }, new[] { raw.Width, raw.Height, raw.DPI, raw.BPP });
            Assert.Equal(m_print, raw.Data);
        }

        /// <summary>
        /// The Fid's Compression field is expected to read 5 for PNG and 2 for WSQ, which differ
        /// from the enum values 3 and 1.
        /// </summary>
        [Theory]
        [InlineData(CompressionAlgorithm.COMPRESSION_PNG, 5)]
        [InlineData(CompressionAlgorithm.COMPRESSION_WSQ_NIST, 2)]
        public void Fid_RoundTrip(CompressionAlgorithm algorithm, int code)
        {
            Fid fid = Importer.ImportFid(Records.Image(Formats.Fid.ISO, W, H, 500, m_print), Formats.Fid.ISO).Data;

            Fid compressed = Compression.CompressFid(fid, algorithm);
            Assert.Equal(code, compressed.Compression);
            // The compressed record must be smaller than a quarter of the plain one.
            Assert.True(compressed.Bytes.Length < fid.Bytes.Length / 4);
            Fid expanded = Compression.ExpandFid(compressed, algorithm);

            // Expanding gives Compression 0 and the exact original record bytes.
            Assert.Equal(0, expanded.Compression);
            Assert.Equal(fid.Bytes, expanded.Bytes);
        }

        [Fact]
        public void Wsq_TargetsShrinkAndFinishClearsThem()
        {
            byte[] lossless = Compression.CompressRaw(W, H, 500, 8, m_print, CompressionAlgorithm.COMPRESSION_WSQ_NIST);
            Assert.Equal(m_print, Compression.ExpandRaw(lossless, CompressionAlgorithm.COMPRESSION_WSQ_NIST).Data);

            // Targets a quarter of the unconstrained rate, in bits per pixel times 100. For
            // example, a 10000-byte output over 100000 pixels gives 10000*8*100/100000/4 = 20.
            Compression.SetWsqBitrate(lossless.Length * 8 * 100 / (W * H) / 4, 0);
            Assert.True(Compression.CompressRaw(W, H, 500, 8, m_print, CompressionAlgorithm.COMPRESSION_WSQ_NIST).Length < lossless.Length);
            // Passing -1 drops the bitrate target, so the size target of half the unconstrained
            // length is tested on its own.
            Compression.SetWsqBitrate(-1, 0);
            Compression.SetWsqSize(lossless.Length / 2, 0);
            byte[] small = Compression.CompressRaw(W, H, 500, 8, m_print, CompressionAlgorithm.COMPRESSION_WSQ_NIST);
            Assert.InRange(small.Length, 1, lossless.Length / 2);
            Assert.Equal(W * H, Compression.ExpandRaw(small, CompressionAlgorithm.COMPRESSION_WSQ_NIST).Data.Length);

            // After a restart the output must equal the unconstrained bytes again, which shows
            // that Finish discards both targets.
            Compression.Finish();
            Compression.Start();
            Assert.Equal(lossless, Compression.CompressRaw(W, H, 500, 8, m_print, CompressionAlgorithm.COMPRESSION_WSQ_NIST));
        }

        [Fact]
        public void Compress_AfterFinishThrows()
        {
            Compression.Finish();
            Assert.Throws<SDKException>(() => Compression.CompressRaw(W, H, 500, 8, m_print, CompressionAlgorithm.COMPRESSION_PNG));
            // Restarts so that the Finish in Dispose again follows a Start.
            Compression.Start();
        }
    }

    /// <summary>NFIQ quality of raw images and image records.</summary>
    public class QualityTests
    {
        private const int W = Prints.Width, H = Prints.Height;

        [Fact]
        public void NfiqRaw_RanksClearOverBlankedAndUniformZero()
        {
            byte[] print = Prints.Draw(1), blanked = (byte[])print.Clone();
            // Whitens the first four fifths of the pixels (W*H*4/5 bytes), leaving only the last
            // fifth of the print.
            Array.Fill(blanked, (byte)255, 0, W * H * 4 / 5);

            // A clear print must score within 1..5, and the blanked print must get a higher, worse
            // number.
            int clear = Quality.NfiqRaw(W, H, 500, 8, print, QualityAlgorithm.NFIQ_NBIS);

            Assert.InRange(clear, 1, 5);
            Assert.True(clear < Quality.NfiqRaw(W, H, 500, 8, blanked, QualityAlgorithm.NFIQ_NBIS));
            // A uniform gray image gets 0 from NFIQ_SC.
            Assert.Equal(0, Quality.NfiqRaw(W, H, 500, 8, Enumerable.Repeat((byte)128, W * H).ToArray(), QualityAlgorithm.NFIQ_SC));
        }

        [Fact]
        public void NfiqFid_MeasuresViewAndRefusesMissingOne()
        {
            byte[] print = Prints.Draw(2);
            Fid fid = Importer.ImportFid(Records.Image(Formats.Fid.ANSI, W, H, 500, print), Formats.Fid.ANSI).Data;

            // NFIQ of view 0 of the record equals NFIQ of the same raw pixels. View index 1 is
            // refused with an SDKException.
            Assert.Equal(Quality.NfiqRaw(W, H, 500, 8, print, QualityAlgorithm.NFIQ_NBIS), Quality.NfiqFid(fid, 0, QualityAlgorithm.NFIQ_NBIS));
            Assert.Throws<SDKException>(() => Quality.NfiqFid(fid, 1, QualityAlgorithm.NFIQ_NBIS));
        }
    }
}
