using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DPUruNet
{
    #region Classes Comparison, CompareResult, IdentifyResult
    /// <summary>
    /// This class performs comparisons between FMDs.
    /// </summary>
    public static class Comparison
    {
        #region Comparison Constants
        /// <summary>
        /// Starting score, and the score returned when the inputs are rejected before any native
        /// call.
        /// </summary>
        private const int DPFJ_PROBABILITY_ONE = Int32.MaxValue;
        #endregion

        /// <summary>
        /// Compares fmd1 to fmd2.
        /// </summary>
        /// <param name="fmd1">First FMD to be compared.</param>
        /// <param name="index1">Index of the view of the first FMD to be compared, typically zero.</param>
        /// <param name="fmd2">Second FMD to be compared.</param>
        /// <param name="index2">Index of the view of the second FMD to be compared, typically zero.</param>
        /// <returns>A <see cref="CompareResult"/>.</returns>
        public static CompareResult Compare(Fmd fmd1, int index1, Fmd fmd2, int index2)
        {
            using (Tracer tracer = new Tracer("Comparison::Compare"))
            {
                // Null or empty templates never reach native code. The caller gets
                // DP_INVALID_PARAMETER with a score of DPFJ_PROBABILITY_ONE instead of an
                // exception.
                if ((fmd1 == null) || (fmd1.Bytes.Length == 0) || (fmd2 == null) || (fmd2.Bytes.Length == 0))
                {
                    return new CompareResult(Constants.ResultCode.DP_INVALID_PARAMETER, DPFJ_PROBABILITY_ONE);
                }

                Constants.ResultCode result = Constants.ResultCode.DP_SUCCESS;

                // Both templates are copied into unmanaged memory here, and the finally block
                // always frees them.
                IntPtr p1 = PointerUtilities.GetDataIntPtr(fmd1.Bytes);
                IntPtr p2 = PointerUtilities.GetDataIntPtr(fmd2.Bytes);

                int score = DPFJ_PROBABILITY_ONE;

                // Set before any native entry point is called, so the native library is resolved
                // from the expected folder.
                NativeMethods.SetDllDirectory();

                try
                {
                    // A registration template followed by a verification template is swapped, so
                    // the verification template goes first. Every other pairing is passed in the
                    // caller's order, with each index kept with its own template.
                    if ((Constants.Formats.Fmd.DP_REGISTRATION == fmd1.Format) && (Constants.Formats.Fmd.DP_VERIFICATION == fmd2.Format))
                    {
                        result = NativeMethods.dpfj_compare(fmd2.Format, p2, fmd2.Bytes.Length, index2, fmd1.Format, p1, fmd1.Bytes.Length, index1, ref score);
                    }
                    else
                    {
                        result = NativeMethods.dpfj_compare(fmd1.Format, p1, fmd1.Bytes.Length, index1, fmd2.Format, p2, fmd2.Bytes.Length, index2, ref score);
                    }

                    tracer.Trace(string.Format("dpf_compare called, score is {0}, result is {1}", score.ToString(), result.ToString()));
                    return new CompareResult(result, score);
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    // The original exception is only written to the trace. Callers get DP_FAILURE
                    // with no inner exception.
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                }
                finally
                {
                    // Runs on success, on failure and on the early return from the try block.
                    Marshal.FreeHGlobal(p1);
                    Marshal.FreeHGlobal(p2);
                }
            }
        }

        /// <summary>
        /// Look through a collection of fmds looking for a match.
        /// </summary>
        /// <param name="fmd">The Fmd to be compared.</param>
        /// <param name="index">The index of the view to be used. Typically this is zero.</param>
        /// <param name="fmds">The collection of FMDs to compare against.</param>
        /// <param name="thresholdScore">The threshold score passed to the native identification.</param>
        /// <param name="maxResult">The maximum number of results to return.</param>
        /// <returns>An <see cref="IdentifyResult"/> containing array of indexes.</returns>
        public static IdentifyResult Identify(Fmd fmd, int index, IEnumerable<Fmd> fmds, int thresholdScore, int maxResult)
        {
            using (Tracer tracer = new Tracer("Comparison::Identify"))
            {
                // A maxResult of zero is rejected because the candidate buffer below is sized from
                // it. Empty or invalid probes return an empty index array rather than null.
                if ((fmd == null) || (fmd.Bytes.Length == 0) || (maxResult == 0))
                {
                    return new IdentifyResult(Constants.ResultCode.DP_INVALID_PARAMETER, new int[0][] { });
                }

                Constants.ResultCode result = Constants.ResultCode.DP_FAILURE;

                IntPtr probepointer = PointerUtilities.GetDataIntPtr(fmd.Bytes);
                IntPtr[] pointers = null;

                NativeMethods.SetDllDirectory();

                // The gallery format comes from the first element when it is non-null, and stays
                // ANSI otherwise. Every later entry must match it.
                Constants.Formats.Fmd formatGallery = Constants.Formats.Fmd.ANSI;
                int galleryCount = 0;
                int invalidGalleryIndex = -1;
                foreach (Fmd f in fmds)
                {
                    if (galleryCount == 0 && f != null)
                    {
                        formatGallery = f.Format;
                    }
                    // A null entry or one with a different format marks where the usable gallery
                    // ends. A valid entry after a recorded invalid one throws, so invalid entries
                    // are tolerated only as a trailing run. For example, [A, A, null] gives
                    // galleryCount 2, and [null, A] throws.
                    if (f == null || formatGallery != f.Format)
                    {
                        if (invalidGalleryIndex < 0)
                        {
                            invalidGalleryIndex = galleryCount;
                        }
                    }
                    else
                    {
                        if (invalidGalleryIndex >= 0)
                        {
                            Marshal.FreeHGlobal(probepointer);
                            throw new SDKException(Constants.ResultCode.DP_INVALID_PARAMETER, "A null was found within the array of FMDs.", new ArgumentNullException());
                        }
                    }
                    ++galleryCount;
                }
                if (invalidGalleryIndex >= 0)
                {
                    // Trims the gallery to the entries before the first recorded invalid one.
                    galleryCount = invalidGalleryIndex;
                }

                GCHandle[] gcs = new GCHandle[galleryCount];
                pointers = new IntPtr[galleryCount];
                int[] sizes = new int[galleryCount];

                int idx = 0;

                foreach (Fmd f in fmds)
                {
                    // Stops at the trimmed count, so trailing invalid entries are never pinned.
                    if (idx >= galleryCount)
                    {
                        break;
                    }

                    // Gallery bytes are pinned in place rather than copied. Every handle is freed
                    // in the finally block.
                    gcs[idx] = GCHandle.Alloc(f.Bytes, GCHandleType.Pinned);
                    pointers[idx] = gcs[idx].AddrOfPinnedObject();
                    sizes[idx] = f.Bytes.Length;

                    idx++;
                }

                // maxResult is passed by ref. On return it holds the number of candidates the
                // native call actually filled, which is never more than this buffer's length.
                NativeMethods.DPFJ_CANDIDATE[] candidates = new NativeMethods.DPFJ_CANDIDATE[maxResult];

                try
                {
                    result = NativeMethods.dpfj_identify(fmd.Format, probepointer, fmd.Bytes.Length, index, formatGallery, sizes.Length, pointers, sizes, thresholdScore, ref maxResult, candidates);
                    tracer.Trace(String.Format("dpfj_identify called, max result is {0}, threshold score is {1}, result count is {2}", maxResult, thresholdScore, candidates.Length));
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
                }
                finally
                {
                    Marshal.FreeHGlobal(probepointer);

                    for (int i = 0; i < pointers.Length; i++)
                    {
                        gcs[i].Free();
                    }

                    pointers = null;
                }

                // A native failure returns null indexes, unlike the early parameter check, which
                // returns an empty array.
                if (result != Constants.ResultCode.DP_SUCCESS)
                {
                    return new IdentifyResult(result, null);
                }

                // Each entry is a pair [gallery index, view index]. For example, a buffer of 5
                // with 2 matches yields two pairs.
                int[][] indexes = new int[maxResult][];
                for (int i = 0; i < maxResult; i++)
                {
                    indexes[i] = new int[] { candidates[i].fmd_idx, candidates[i].view_idx };
                }

                sizes = null;

                return new IdentifyResult(result, indexes);
            }
        }
    }

    /// <summary>
    /// Contains the outcome of a comparison and the score between two fmds.
    /// </summary>
    public class CompareResult : Result
    {
        private int m_score;

        /// <summary>
        /// The score calculated for the comparison.
        /// </summary>
        public int Score
        {
            get { return m_score; }
            private set { m_score = value; }
        }
        /// <summary>
        /// Initializes an instance of a <see cref="CompareResult"/>.
        /// </summary>
        /// <param name="result"><see cref="Constants.ResultCode"/></param>
        /// <param name="score">A calculated 'score' represented as an integer.</param>
        public CompareResult(Constants.ResultCode result, int score)
            : base(result)
        {
            m_score = score;
        }
    }

    /// <summary>
    /// Contains the indexes identified for the Gallery (existing fmds)
    /// </summary>
    public class IdentifyResult : Result
    {
        private int[][] m_indexes;

        /// <summary>
        /// One or more arrays of index and view index values indicating which fmds were positively matched
        /// </summary>
        public int[][] Indexes
        {
            get { return m_indexes; }
            private set { m_indexes = value; }
        }

        /// <summary>
        /// Initializes an instance of a <see cref="IdentifyResult"/>.
        /// </summary>
        /// <param name="result"><see cref="Constants.ResultCode"/></param>
        /// <param name="indexes">integer one or more arrays of fmd and view index values</param>
        public IdentifyResult(Constants.ResultCode result, int[][] indexes)
            : base(result)
        {
            m_indexes = indexes;
        }
    }
    #endregion
}
