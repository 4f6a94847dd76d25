/*
 * Runs one end-to-end pass over the fingerprint library: it lists the attached readers, opens the
 * first, builds an enrollment template from four touches, then checks a new touch from the second
 * reader (or the first again) by one-to-one comparison and by identification against a gallery of
 * one. Every step's result goes through Check, which prints it and throws StepFailed on anything
 * but success. Main turns StepFailed and SDKException into exit code 1. The image of the last
 * touch leaves Touch through its out parameter and goes on to PNG compression and an NFIQ
 * measurement.
 */
using System;
using System.Collections.Generic;
using DPUruNet.Constants;

namespace DPUruNet.Example
{
    /// <summary>
    /// Lists the readers, enrolls a finger from four touches on the first reader, verifies and
    /// identifies a touch from the second reader (or the first again), then compresses the last
    /// capture and measures its quality. Exits 1 when a step fails.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Passed as the capture timeout for every touch.
        /// </summary>
        private const int Timeout = 10000;
        /// <summary>
        /// Integer division makes this 21474. Compare scores below it count as a match, and
        /// Identify gets the same bound.
        /// </summary>
        private const int Threshold = Int32.MaxValue / 100000;

        /// <summary>
        /// A step that did not succeed.
        /// </summary>
        private class StepFailed : Exception
        {
            /// <summary>
            /// The code is an object so that a ResultCode, a CaptureQuality or a plain string can
            /// all fill the message "step failed: code".
            /// </summary>
            public StepFailed(string step, object code)
                : base(String.Format("{0} failed: {1}", step, code))
            {
            }
        }

        /// <summary>
        /// Prints a step's result code; a code other than DP_SUCCESS ends the run.
        /// </summary>
        private static void Check(string step, ResultCode code)
        {
            // Successful steps print too, so the console shows every step reached before a
            // failure.
            Console.WriteLine("{0}: {1}", step, code);
            if (code != ResultCode.DP_SUCCESS)
            {
                throw new StepFailed(step, code);
            }
        }

        /// <summary>
        /// Captures a touch and extracts its template.
        /// </summary>
        private static Fmd Touch(Reader reader, string step, out Fid fid)
        {
            // Captures in ANSI image format at the first resolution the reader reports.
            CaptureResult capture = reader.Capture(Formats.Fid.ANSI, CaptureProcessing.DP_IMG_PROC_DEFAULT, Timeout, reader.Capabilities.Resolutions[0]);
            Check(step + " capture", capture.ResultCode);
            // A capture can report DP_SUCCESS without holding a usable image. Any quality other
            // than DP_QUALITY_GOOD (0), such as a timeout or no finger, ends the run with the
            // quality as the code.
            if (capture.Quality != CaptureQuality.DP_QUALITY_GOOD)
            {
                throw new StepFailed(step + " capture", capture.Quality);
            }
            // Set before extraction so that Main keeps the image of the latest touch for
            // compression and NFIQ.
            fid = capture.Data;
            DataResult<Fmd> fmd = FeatureExtraction.CreateFmdFromFid(fid, Formats.Fmd.ANSI);
            Check(step + " extraction", fmd.ResultCode);
            return fmd.Data;
        }

        public static int Main()
        {
            try
            {
                // Disposing the collection disposes every reader and calls dpfpdd_exit, including
                // when a step throws.
                using (ReaderCollection readers = ReaderCollection.GetReaders())
                {
                    // Readers are listed before the empty check, so with none attached nothing
                    // prints before the GetReaders failure.
                    foreach (Reader r in readers)
                    {
                        Console.WriteLine("Reader: {0}, serial {1}", r.Description.Name, r.Description.SerialNumber);
                    }
                    if (readers.Count == 0)
                    {
                        throw new StepFailed("GetReaders", "no reader");
                    }

                    Reader first = readers[0];
                    Check("Open " + first.Description.Name, first.Open(CapturePriority.DP_PRIORITY_COOPERATIVE));
                    Console.WriteLine("Resolutions: {0}", String.Join(", ", first.Capabilities.Resolutions));

                    Fid fid;
                    List<Fmd> touches = new List<Fmd>();
                    // Each touch overwrites fid; only the template list is kept, for enrollment.
                    for (int i = 1; i <= 4; i++)
                    {
                        touches.Add(Touch(first, "Touch " + i, out fid));
                    }
                    // The four templates are pooled into one ANSI enrollment template.
                    DataResult<Fmd> enrolled = Enrollment.CreateEnrollmentFmd(Formats.Fmd.ANSI, touches);
                    Check("Enrollment", enrolled.ResultCode);

                    // With one reader the same Reader object is reused, and the reference check
                    // keeps it from being opened twice.
                    Reader second = readers.Count > 1 ? readers[1] : first;
                    if (second != first)
                    {
                        Check("Open " + second.Description.Name, second.Open(CapturePriority.DP_PRIORITY_COOPERATIVE));
                    }
                    Fmd probe = Touch(second, "Verify touch", out fid);
                    // Compares view 0 of the probe against view 0 of the enrolled template. Lower
                    // scores mean closer prints.
                    CompareResult compare = Comparison.Compare(probe, 0, enrolled.Data, 0);
                    Check("Compare", compare.ResultCode);
                    Console.WriteLine("Score: {0} ({1})", compare.Score, compare.Score < Threshold ? "match" : "no match");
                    // The gallery has one entry and at most one candidate is requested, so Indexes
                    // holds zero or one entry.
                    IdentifyResult identify = Comparison.Identify(probe, 0, new[] { enrolled.Data }, Threshold, 1);
                    Check("Identify", identify.ResultCode);
                    Console.WriteLine("Identified: {0} of 1", identify.Indexes.Length);

                    // Compression works only between Start and Finish. The finally keeps Finish
                    // paired with Start even if CompressFid throws.
                    Compression.Start();
                    try
                    {
                        Fid png = Compression.CompressFid(fid, CompressionAlgorithm.COMPRESSION_PNG);
                        Console.WriteLine("PNG: {0} bytes from {1}", png.Bytes.Length, fid.Bytes.Length);
                    }
                    finally
                    {
                        Compression.Finish();
                    }
                    // Measured on the uncompressed verify image, view 0, after the compression
                    // session has ended.
                    Console.WriteLine("NFIQ: {0}", Quality.NfiqFid(fid, 0, QualityAlgorithm.NFIQ_NBIS));
                }
                return 0;
            }
            catch (StepFailed e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            catch (SDKException e)
            {
                // Prefers the inner exception's message when the SDKException wraps one.
                Console.WriteLine("failed: {0}", e.InnerException != null ? e.InnerException.Message : e.Message);
                return 1;
            }
        }
    }
}
