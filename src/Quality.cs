using System;

namespace DPUruNet
{
    /// <summary>
    /// Wrapper class for the NorteNor quality API.
    /// </summary>
    public class Quality
    {
        /// <summary>
        /// Computes the fingerprint quality of a fingerprint image in Fid format.
        /// (See the NISTIR 7151, the NIST Fingerprint Image Software (NFIS), and the NIST Fingerprint Image Quality (NFIQ) Algorithm for more details.)
        /// </summary>
        /// <remarks>
        /// For PIV usage, fingerprint image must be captured with live finger detection enabled (DP_CALLBACK_MODE_LIVE reader mode).
        /// </remarks>
        /// <param name="fid">Fingerprint image in Fid format</param>
        /// <param name="viewIdx">View index (0 - default value for NorteNor readers)</param>
        /// <param name="nfiq_alg">The quality algorithm (NFIQ_SC or NFIQ_NBIS)</param>
        /// <returns>Computed quality (Quality values range from 1-5. A quality of 0 indicates an empty image.)</returns>
        /// <exception cref="DPUruNet.SDKException"></exception>
        public static int NfiqFid(Fid fid, int viewIdx, QualityAlgorithm nfiq_alg)
        {
            // Every failure leaves this method as SDKException with DP_FAILURE. A failing native
            // code is thrown below, caught by the catch here and wrapped as the inner exception.
            using (var t = new Tracer("Quality::NfiqFid"))
            {
                DPUruNet.Constants.ResultCode result = DPUruNet.Constants.ResultCode.DP_SUCCESS;
                IntPtr intPtr = IntPtr.Zero;
                try
                {
                    //Convert the fid byte array to a pointer to unmanaged memory
                    intPtr = PointerUtilities.GetDataIntPtr(fid.Bytes);

                    //Pass a reference to an integer we'll use for the quality value
                    int theQuality = 0;

                    //Call the native method
                    result = NativeMethods.dpfj_quality_nfiq_from_fid(fid.Format, intPtr, fid.Bytes.Length, viewIdx, nfiq_alg, out theQuality);
                    t.TraceResult((int)result);
                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result);
                    }
                    return theQuality;
                }
                catch (Exception ex)
                {
                    t.Trace(ex.Message);
                    // The empty message leaves the detail only in the inner exception and the
                    // trace.
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, "", ex);
                }
                finally
                {
                    // The pointer stays zero if GetDataIntPtr threw, so nothing is freed twice or
                    // freed unallocated.
                    if (intPtr != IntPtr.Zero)
                    {
                        global::System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
                        intPtr = IntPtr.Zero;
                    }
                }
            }
        }

        /// <summary>
        /// Computes the fingerprint quality of a raw fingerprint image.
        /// Computes the quality of a fingerprint image using algorithms contained in DPFJ.dll. The DPFJ.dll is compliant with the NISTIR 7151, the NIST Fingerprint Image Software (NFIS), and the NIST Fingerprint Image Quality (NFIQ) Algorithm.
        /// </summary>
        /// <param name="image_data">Raw image data</param>
        /// <param name="image_dpi">Scanning resolution of fingerprint image in dots per inch</param>
        /// <param name="image_width">Width of fingerprint image in pixels</param>
        /// <param name="image_height">Height of fingerprint image in pixels</param>
        /// <param name="image_bpp">Bit-depth of each pixel</param>
        /// <param name="nfiq_alg">The quality algorithm (NFIQ_SC or NFIQ_NBIS)</param>
        /// <returns>Computed quality (Quality values range from 1-5. A quality of 0 indicates an empty image.)</returns>
        /// <exception cref="DPUruNet.SDKException"></exception>
        public static int NfiqRaw(int image_width, int image_height, int image_dpi, int image_bpp, byte[] image_data, QualityAlgorithm nfiq_alg)
        {
            using (var t = new Tracer("Quality::NfiqRaw"))
            {
                DPUruNet.Constants.ResultCode result = DPUruNet.Constants.ResultCode.DP_SUCCESS;
                IntPtr intPtr = IntPtr.Zero;
                try
                {
                    //Convert the image byte array to a pointer to unmanaged memory
                    intPtr = PointerUtilities.GetDataIntPtr(image_data);

                    //Pass a reference to an integer we'll use for the quality value
                    int theQuality = 0;

                    //Call the native method
                    result = NativeMethods.dpfj_quality_nfiq_from_raw(intPtr, image_data.Length, image_width, image_height, image_dpi, image_bpp, nfiq_alg, out theQuality);
                    t.TraceResult((int)result);
                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result);
                    }
                    return theQuality;
                }
                catch (Exception ex)
                {
                    t.Trace(ex.Message);
                    // The native result code, including the one thrown just above, survives only
                    // as the inner exception.
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, "", ex);
                }
                finally
                {
                    if (intPtr != IntPtr.Zero)
                    {
                        global::System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
                        intPtr = IntPtr.Zero;
                    }
                }
            }
        }
    }
}
