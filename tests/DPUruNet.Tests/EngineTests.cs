/*
 * Tests extraction, comparison, identification, enrollment and import on prints laid on the first
 * reader with Prints.Place and captured as ANSI images at 500 dpi. Each test instance lists the
 * readers and opens the first; Dispose disposes the collection and lifts the print again. Prints
 * are chosen by a seed: equal seeds give the same finger, and offsets move it. Templates of one
 * seed must score below Threshold against each other, and templates of different seeds must score
 * far above it. Scores are distances, so comparing a template with itself gives 0.
 */
using System;
using System.Linq;
using DPUruNet.Constants;
using Xunit;

namespace DPUruNet.Tests
{
    /// <summary>The engine operations, on prints captured through the reader stand-in.</summary>
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// This is 21474, the same match bound as the example program.
        /// </summary>
        private const int Threshold = Int32.MaxValue / 100000;
        private readonly ReaderCollection m_readers;
        private readonly Reader m_reader;

        public EngineTests()
        {
            // Needs at least one reader; with none, indexing the collection throws and the test
            // fails in its constructor.
            m_readers = ReaderCollection.GetReaders();
            m_reader = m_readers[0];
            Assert.Equal(ResultCode.DP_SUCCESS, m_reader.Open(CapturePriority.DP_PRIORITY_COOPERATIVE));
        }

        public void Dispose()
        {
            m_readers.Dispose();
            // Undoes Place(0, ...) so the next test starts with no print laid.
            Prints.Lift(0);
        }

        /// <summary>Lays finger seed on the reader, shifted by (dx, dy), and captures it.</summary>
        private Fid Touch(int seed, int dx = 0, int dy = 0)
        {
            Prints.Place(0, seed, dx, dy);
            // Waits up to 2000 for a finger and captures at 500 dpi. A capture that is not
            // DP_QUALITY_GOOD fails the test.
            CaptureResult result = m_reader.Capture(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, 2000, 500);
            Assert.Equal(CaptureQuality.DP_QUALITY_GOOD, result.Quality);
            return result.Data;
        }

        private Fmd Template(int seed, int dx = 0, int dy = 0, Formats.Fmd format = Formats.Fmd.ANSI)
        {
            DataResult<Fmd> result = FeatureExtraction.CreateFmdFromFid(Touch(seed, dx, dy), format);
            Assert.Equal(ResultCode.DP_SUCCESS, result.ResultCode);
            return result.Data;
        }

        [Theory]
        [InlineData(Formats.Fmd.ANSI)]
        [InlineData(Formats.Fmd.ISO)]
        public void CreateFmdFromFid_FindsMinutiae(Formats.Fmd format)
        {
            Fmd fmd = Template(1, format: format);

            Assert.Equal(format, fmd.Format);
            Assert.Equal(Prints.SensorWidth, fmd.Width);
            Assert.Equal(Prints.SensorHeight, fmd.Height);
            // Expects exactly one view, with between 20 and 255 minutiae.
            Assert.InRange(Assert.Single(fmd.Views).MinutiaeCount, 20, 255);
        }

        [Fact]
        public void CreateFmd_FromRawAndRefusals()
        {
            byte[] compressed = (byte[])Touch(1).Bytes.Clone();
            // The clone leaves the captured record intact. With byte 33 set to 2, the imported Fid
            // is refused by extraction with DP_INVALID_FID.
            compressed[33] = 2;
            Fid wsq = Importer.ImportFid(compressed, Formats.Fid.ANSI).Data;
            Assert.Equal(ResultCode.DP_INVALID_FID, FeatureExtraction.CreateFmdFromFid(wsq, Formats.Fmd.ANSI).ResultCode);

            // Extracts from raw pixels with finger position 3 at 500 dpi; that position comes back
            // in the template's view.
            DataResult<Fmd> result = FeatureExtraction.CreateFmdFromRaw(Prints.Draw(4), 3, 0, Prints.Width, Prints.Height, 500, Formats.Fmd.ISO);
            Assert.Equal(ResultCode.DP_SUCCESS, result.ResultCode);
            Assert.Equal(3, result.Data.Views[0].FingerPosition);
            Assert.InRange(result.Data.Views[0].MinutiaeCount, 20, 255);

            byte[] blank = Enumerable.Repeat((byte)255, Prints.Width * Prints.Height).ToArray();
            // An all-white image gives DP_TOO_SMALL_AREA and no template.
            DataResult<Fmd> none = FeatureExtraction.CreateFmdFromRaw(blank, 3, 0, Prints.Width, Prints.Height, 500, Formats.Fmd.ISO);
            Assert.Equal(ResultCode.DP_TOO_SMALL_AREA, none.ResultCode);
            Assert.Null(none.Data);
        }

        [Fact]
        public void Compare_ScoresTouchesAndFingers()
        {
            // Takes the same finger twice, the second shifted by (4, -3), plus a different finger.
            Fmd first = Template(1), second = Template(1, 4, -3), other = Template(2);

            CompareResult same = Comparison.Compare(first, 0, first, 0);
            Assert.Equal(ResultCode.DP_SUCCESS, same.ResultCode);
            Assert.Equal(0, same.Score);
            // The shifted touch must score in 0..21473, below Threshold. The other finger must
            // score at or above Threshold*100 = 2147400.
            Assert.InRange(Comparison.Compare(first, 0, second, 0).Score, 0, Threshold - 1);
            Assert.InRange(Comparison.Compare(first, 0, other, 0).Score, Threshold * 100, Int32.MaxValue);
            // A null template is reported through the result code, not thrown.
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, Comparison.Compare(null, 0, first, 0).ResultCode);
        }

        [Fact]
        public void Compare_RefusesBadTemplateAndViewAndOrdersDpPair()
        {
            Fmd ansi = Template(1);
            // Relabels template bytes with the engine's own registration and verification formats.
            Fmd registration = new Fmd(ansi.Bytes, (int)Formats.Fmd.DP_REGISTRATION, "1.0.0");
            Fmd verification = new Fmd(Template(1, 2, 2).Bytes, (int)Formats.Fmd.DP_VERIFICATION, "1.0.0");

            // Swapping the registration and verification arguments must not change the score.
            Assert.Equal(Comparison.Compare(verification, 0, registration, 0).Score, Comparison.Compare(registration, 0, verification, 0).Score);
            Fmd garbage = new Fmd(new byte[] { 1, 2, 3 }, (int)Formats.Fmd.DP_REGISTRATION, "1.0.0");
            Assert.Equal(ResultCode.DP_INVALID_FMD, Comparison.Compare(garbage, 0, ansi, 0).ResultCode);
            // The template has a single view, so view index 1 is refused as a parameter.
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, Comparison.Compare(ansi, 1, ansi, 0).ResultCode);
        }

        [Fact]
        public void Identify_FindsEntryAndView()
        {
            // Only entry 2 is the probe's finger, shifted by (3, 3).
            Fmd[] gallery = { Template(2), Template(3), Template(1, 3, 3) };

            // Asks for up to 2 candidates below Threshold. Each hit is an [entry, view] pair, and
            // only one pair qualifies here.
            IdentifyResult found = Comparison.Identify(Template(1), 0, gallery, Threshold, 2);

            Assert.Equal(ResultCode.DP_SUCCESS, found.ResultCode);
            Assert.Equal(new[] { 2, 0 }, Assert.Single(found.Indexes));
            // A candidate count of 0 is returned as a parameter error, whereas a null gallery
            // entry throws SDKException.
            Assert.Equal(ResultCode.DP_INVALID_PARAMETER, Comparison.Identify(gallery[0], 0, gallery, Threshold, 0).ResultCode);
            Assert.Throws<SDKException>(() => Comparison.Identify(gallery[0], 0, new[] { null, gallery[0] }, Threshold, 2));
        }

        [Fact]
        public void Enrollment_PoolsFourTouches()
        {
            // Four touches of finger 5 at different offsets, to be pooled into an ISO template.
            Fmd[] touches = { Template(5), Template(5, 2, 0), Template(5, -3, 1), Template(5, 0, 4) };

            DataResult<Fmd> enrolled = Enrollment.CreateEnrollmentFmd(Formats.Fmd.ISO, touches);

            Assert.Equal(ResultCode.DP_SUCCESS, enrolled.ResultCode);
            Assert.Equal(Formats.Fmd.ISO, enrolled.Data.Format);
            // A fifth, shifted touch must match the enrolled template.
            Assert.InRange(Comparison.Compare(enrolled.Data, 0, Template(5, 3, -2), 0).Score, 0, Threshold - 1);
        }

        [Fact]
        public void Enrollment_RefusesOtherFingerAndTooFew()
        {
            Fmd[] mixed = { Template(5), Template(6), Template(5, 2, 0), Template(5, 1, 1) };
            DataResult<Fmd> invalid = Enrollment.CreateEnrollmentFmd(Formats.Fmd.ANSI, mixed);
            // One touch of finger 6 among three of finger 5 spoils the set.
            Assert.Equal(ResultCode.DP_ENROLLMENT_INVALID_SET, invalid.ResultCode);

            // mixed[0] and mixed[2] are two touches of finger 5, which is too few: the result is
            // DP_ENROLLMENT_NOT_READY with null Data.
            DataResult<Fmd> few = Enrollment.CreateEnrollmentFmd(Formats.Fmd.ANSI, mixed.Take(1).Concat(mixed.Skip(2).Take(1)));
            Assert.Equal(ResultCode.DP_ENROLLMENT_NOT_READY, few.ResultCode);
            Assert.Null(few.Data);
        }

        [Fact]
        public void ImportFmd_ConvertsAnsiToIsoAndBack()
        {
            Fmd ansi = Template(1);

            DataResult<Fmd> iso = Importer.ImportFmd(ansi.Bytes, Formats.Fmd.ANSI, Formats.Fmd.ISO);
            Assert.Equal(ResultCode.DP_SUCCESS, iso.ResultCode);
            // Conversion keeps the minutiae count.
            Assert.Equal(ansi.Views[0].MinutiaeCount, iso.Data.Views[0].MinutiaeCount);
            DataResult<Fmd> back = Importer.ImportFmd(iso.Data.Bytes, Formats.Fmd.ISO, Formats.Fmd.ANSI);
            Assert.Equal(ResultCode.DP_SUCCESS, back.ResultCode);

            byte[] before = ansi.Views[0].Bytes, after = back.Data.Views[0].Bytes, middle = iso.Data.Views[0].Bytes;
            Assert.Equal(before.Length, after.Length);
            // Walks 6-byte groups starting at offset 4 and stops before the last 2 bytes of the
            // view. Bytes m..m+3 must match across all three templates.
            for (int m = 4; m + 6 <= before.Length - 2; m += 6)
            {
                Assert.Equal(before.Skip(m).Take(4), after.Skip(m).Take(4));
                Assert.Equal(before.Skip(m).Take(4), middle.Skip(m).Take(4));
                // After the ANSI to ISO to ANSI round trip, byte m+4 may differ by 1.
                Assert.InRange(Math.Abs(before[m + 4] - after[m + 4]), 0, 1);
                // The ANSI byte doubled must match the ISO byte scaled by 360/256 within 1.41. For
                // example, 90*2 = 180 and 128*360/256 = 180.
                Assert.InRange(Math.Abs(before[m + 4] * 2 - middle[m + 4] * 360.0 / 256), 0, 1.41);
            }
        }

        [Fact]
        public void ImportDpFid_TurnsPixelsAndRefusesEmpty()
        {
            Fid fid = Touch(1, 5, 7);

            // Imports the captured record as ISO at 1000 dpi with the flag set, which reverses the
            // pixel order.
            DataResult<Fid> turned = Importer.ImportDpFid(fid.Bytes, Formats.Fid.ISO, 1000, true);

            Assert.Equal(ResultCode.DP_SUCCESS, turned.ResultCode);
            Assert.Equal(Formats.Fid.ISO, turned.Data.Format);
            Assert.Equal(1000, turned.Data.ImageResolution);
            Assert.Equal(fid.Views[0].RawImage.Reverse(), turned.Data.Views[0].RawImage);
            // With the flag clear, the pixels keep their order.
            Assert.Equal(fid.Views[0].RawImage, Importer.ImportDpFid(fid.Bytes, Formats.Fid.ANSI, 500, false).Data.Views[0].RawImage);
            // Empty input gives DP_FAILURE.
            Assert.Equal(ResultCode.DP_FAILURE, Importer.ImportDpFid(new byte[0], Formats.Fid.ANSI, 500, false).ResultCode);
        }
    }
}
