/*
 * Checks record handling that needs no reader: Records builds ANSI and ISO image records and
 * templates byte by byte, Importer and the Fid and Fmd constructors parse them, and the tests
 * compare the parsed header and view fields with the values written. XML serialization is checked
 * both ways, and malformed XML must throw SDKException with a known message prefix. A failed
 * deserialize must also append a line to the trace file named by DPFPDD_TRACE.
 */
using System;
using System.IO;
using DPUruNet.Constants;
using Xunit;

namespace DPUruNet.Tests
{
    /// <summary>Records without a reader or engine: parsing, import and XML.</summary>
    public class RecordTests
    {
        /// <summary>
        /// Records.Image writes a CBEFF id only in ANSI records, so an ISO Fid reports 0.
        /// </summary>
        [Theory]
        [InlineData(Formats.Fid.ANSI, 0x0033FE00)]
        [InlineData(Formats.Fid.ISO, 0)]
        public void ImportFid_ParsesHeaderAndView(Formats.Fid format, int cbeffId)
        {
            byte[] pixels = Records.Gradient(40, 30);
            DataResult<Fid> result = Importer.ImportFid(Records.Image(format, 40, 30, 500, pixels), format);

            Assert.Equal(ResultCode.DP_SUCCESS, result.ResultCode);
            Fid fid = result.Data;
            Assert.Equal(format, fid.Format);
            Assert.Equal(cbeffId, fid.CbeffId);
            // Expected values are the header fields Records.Image writes, in order: device id 7,
            // acquisition level 31, one finger, 500 dpi scan and image resolution, 8 bits per
            // pixel, no compression.
            Assert.Equal(new[] { 7, 31, 1, 500, 500, 8, 0 },
                new[] { fid.CaptureDeviceId, fid.AquisitionLevel, fid.FingerCount, fid.ScanResolution, fid.ImageResolution, fid.Bpp, fid.Compression });
            Fid.Fiv view = Assert.Single(fid.Views);
            Assert.Equal(40, view.Width);
            Assert.Equal(30, view.Height);
            Assert.Equal(2, view.FingerPosition);
            Assert.Equal(8, view.Depth);
            // Gradient gives every position a distinct known value, so a shifted or truncated copy
            // would fail this comparison.
            Assert.Equal(pixels, view.RawImage);
        }

        [Fact]
        public void Fid_RefusesUndefinedFormatAndOldVersion()
        {
            byte[] record = Records.Image(Formats.Fid.ANSI, 4, 4, 500, new byte[16]);

            // An undefined format throws rather than returning a result code; the message begins
            // with the code name.
            var format = Assert.Throws<SDKException>(() => Importer.ImportFid(record, (Formats.Fid)12345));
            Assert.StartsWith("DP_INVALID_PARAMETER", format.Message);

            // Rewriting the version string to 0.9.0 makes the XML claim an older version, which
            // must be refused.
            string xml = Fid.SerializeXml(Importer.ImportFid(record, Formats.Fid.ANSI).Data).Replace("1.0.0", "0.9.0");
            var version = Assert.Throws<SDKException>(() => Fid.DeserializeXml(xml));
            // The version error is the inner exception of what DeserializeXml throws, not its
            // top-level message.
            Assert.StartsWith("DP_VERSION_INCOMPATIBILITY", version.InnerException.Message);
        }

        [Theory]
        [InlineData(Formats.Fmd.ANSI)]
        [InlineData(Formats.Fmd.ISO)]
        public void Fmd_ParsesTwoViews(Formats.Fmd format)
        {
            // Template writes each view's index into the high nibble of its second byte, so the
            // second view is read back as view number 1.
            byte[] bytes = Records.Template(format, 300, 400, (3, Records.Minutiae(5, 1)), (7, Records.Minutiae(12, 2)));
            Fmd fmd = new Fmd(bytes, (int)format, "1.0.0");

            Assert.Equal(300, fmd.Width);
            Assert.Equal(400, fmd.Height);
            Assert.Equal(2, fmd.ViewCount);
            Assert.Equal(new[] { 5, 12 }, new[] { fmd.Views[0].MinutiaeCount, fmd.Views[1].MinutiaeCount });
            Assert.Equal(new[] { 3, 7 }, new[] { fmd.Views[0].FingerPosition, fmd.Views[1].FingerPosition });
            Assert.Equal(1, fmd.Views[1].ViewNumber);
        }

        [Fact]
        public void ImportFmd_SameFormatKeepsInputAndRefusesEmpty()
        {
            byte[] registration = new byte[] { 1, 2, 3, 4 };
            DataResult<Fmd> kept = Importer.ImportFmd(registration, Formats.Fmd.DP_REGISTRATION, Formats.Fmd.DP_REGISTRATION);
            Assert.Equal(ResultCode.DP_SUCCESS, kept.ResultCode);
            // With the same input and output format the input array itself is returned, and no
            // views are parsed.
            Assert.Same(registration, kept.Data.Bytes);
            Assert.Null(kept.Data.Views);

            // An empty record yields a result code here, whereas an undefined format in ImportFid
            // throws.
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, Importer.ImportFmd(new byte[0], Formats.Fmd.ANSI, Formats.Fmd.ISO).ResultCode);
        }

        [Fact]
        public void Xml_RoundTripsFidAndFmd()
        {
            byte[] image = Records.Image(Formats.Fid.ISO, 8, 8, 500, Records.Gradient(8, 8));
            Fid fid = Fid.DeserializeXml(Fid.SerializeXml(Importer.ImportFid(image, Formats.Fid.ISO).Data));
            Assert.Equal(Formats.Fid.ISO, fid.Format);
            Assert.Equal(image, fid.Bytes);
            Assert.Equal("1.0.0", fid.Version);

            byte[] template = Records.Template(Formats.Fmd.ANSI, 100, 100, (1, Records.Minutiae(3, 0)));
            Fmd fmd = Fmd.DeserializeXml(Fmd.SerializeXml(new Fmd(template, (int)Formats.Fmd.ANSI, "1.0.0")));
            Assert.Equal(Formats.Fmd.ANSI, fmd.Format);
            Assert.Equal(template, fmd.Bytes);
            Assert.Equal(3, fmd.Views[0].MinutiaeCount);
        }

        [Fact]
        public void Xml_RefusesEmptyAndMissingBytes()
        {
            // Carries Format and Version but no Bytes element.
            const string noBytes = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Fid><Format>1770497</Format><Version>1.0.0</Version></Fid>";
            Assert.StartsWith("DP_INVALID_PARAMETER", Assert.Throws<SDKException>(() => Fid.DeserializeXml("")).Message);
            Assert.Throws<SDKException>(() => Fmd.DeserializeXml(""));
            Assert.Contains("missing the appropriate tags", Assert.Throws<SDKException>(() => Fid.DeserializeXml(noBytes)).Message);
            Assert.Throws<SDKException>(() => Fmd.DeserializeXml(noBytes));
        }

        [Fact]
        public void Trace_FailingDeserializeWritesLine()
        {
            string path = Environment.GetEnvironmentVariable("DPFPDD_TRACE");
            Assert.False(string.IsNullOrEmpty(path), "DPFPDD_TRACE is set in the test run's settings");
            // Remembers the current length so only lines written by this test are searched.
            long before = File.Exists(path) ? new FileInfo(path).Length : 0;

            Assert.Throws<SDKException>(() => Fid.DeserializeXml("<Fid><Bytes>not base64</Bytes></Fid>"));

            // FileShare.ReadWrite lets the file open even if the tracer still holds it for
            // writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(before, SeekOrigin.Begin);
                Assert.Contains("Fid::DeserializeXml: ", new StreamReader(stream).ReadToEnd());
            }
            // Dispose runs twice, explicitly and then by using; the test passes only if the second
            // call does not throw.
            using (Tracer twice = new Tracer("Trace::Twice"))
            {
                twice.Dispose();
            }
        }
    }
}
