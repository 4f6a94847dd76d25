using System;
using System.Linq;
using System.Runtime.InteropServices;
using DPUruNet.Constants;

namespace DPUruNet
{
    /// <summary>
    /// Static class with methods to create FMD(s) from a FID or raw image data.
    /// </summary>
    public static class FeatureExtraction
    {
        /// <summary>
        /// Instantiates a new fingerprint minutiae models by extracting the data from an existing fingerprint image.
        /// </summary>
        /// <param name="fid">fingerprint image data to extract features from</param>
        /// <param name="formatOut">minutiae data format to return as</param>
        /// <returns>new minutiae data models extracted from the image data</returns>
        public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd formatOut)
        {
            using(Tracer tracer = new Tracer("FeatureExtraction::CreateFmdFromFid"))
            {
                // A null or empty image returns an invalid-parameter result without making a
                // native call.
                if (fid == null || fid.Bytes.Length.Equals(0))
	            {
                    return new DataResult<Fmd>(ResultCode.DP_INVALID_PARAMETER, null);
	            }

                Fmd outFmd = null;
                ResultCode rc = ResultCode.DP_FAILURE;

                // The output buffer is sized at 1582 bytes per view, so 2 views give 3164 bytes.
                // The native call updates allocSize to the size it actually wrote.
                int allocSize = 1582 * (fid.Views.Count);

                // MARSHAL DATA TO UNMANAGED CODE
                IntPtr fidPtr = PointerUtilities.GetDataIntPtr(fid.Bytes);
                // The buffer is allocated before the native directory is set, so an allocation
                // failure happens before any native work.
                IntPtr outFmdPtr = PointerUtilities.GetEmptyDataIntPtr(allocSize);

                NativeMethods.SetDllDirectory();

                try
                {
                    //call the sdk with initial data
                    rc = NativeMethods.dpfj_create_fmd_from_fid(fid.Format, fidPtr, fid.Bytes.Length, formatOut, outFmdPtr, ref allocSize);
                    
                    //trace the result
                    tracer.TraceResult((int)rc);

                    //retrieve the byte array
                    byte[] outFmdBytes = PointerUtilities.GetPointerBytes(outFmdPtr, allocSize);
                    // Output bytes are parsed even when rc is not success, so the caller must
                    // check the result code.
                    if (outFmdBytes != null && outFmdBytes.Length > 0)
                    {
                        outFmd = new Fmd(outFmdBytes, (int)formatOut, "1.0.0");
                    }
                    return new DataResult<Fmd>(rc, outFmd);
                }
                catch (Exception e)
                {
                    tracer.Trace(e.Message);
                    throw new SDKException(ResultCode.DP_FAILURE, String.Empty, null);
                }
                finally
                {
                    //free unmanaged data
                    Marshal.FreeHGlobal(fidPtr);
                    Marshal.FreeHGlobal(outFmdPtr);
                }
            }
        }

        /// <summary>
        /// Instantiates a new fingerprint minutiae model by extracting the data from raw fingerprint image pixels.
        /// </summary>
        /// <param name="rawImageData">fingerprint image pixel data</param>
        /// <param name="fingerPosition">finger position on reader</param>
        /// <param name="CbeffId">Cbeff identifier</param>
        /// <param name="width">image width</param>
        /// <param name="height">image height</param>
        /// <param name="resolution">image resolution</param>
        /// <param name="formatOut">return minutiae data format</param>
        /// <returns></returns>
        public static DataResult<Fmd> CreateFmdFromRaw(byte[] rawImageData,
            int fingerPosition, int CbeffId, int width, int height, int resolution, Constants.Formats.Fmd formatOut)
        {
            using (Tracer tracer = new Tracer("FeatureExtraction::CreateFmdFromRaw"))
	        {
                // rawImageData must not be null here, since its Length is read before any check.
                if (rawImageData.Length.Equals(0) || width.Equals(0) || height.Equals(0) || resolution.Equals(0))
               {
                    return new DataResult<Fmd>(ResultCode.DP_INVALID_PARAMETER, null);
               }
                Fmd outFmd = null;
                ResultCode rc = ResultCode.DP_FAILURE;
                IntPtr allocedFmd = IntPtr.Zero;
                IntPtr rawPtr = PointerUtilities.GetDataIntPtr(rawImageData);
                int candidate_fmd_bytes_length = 0;

                try
                {
                    //initialize the SDK before its first call
                    NativeMethods.SetDllDirectory();

                    //create candidate array using 0x00 hack
                    rc = NativeMethods.dpfj_create_fmd_from_raw(rawPtr,
                        rawImageData.Length, width, height, resolution, fingerPosition, CbeffId, formatOut, IntPtr.Zero, ref candidate_fmd_bytes_length);

                    //trace the result
                    tracer.TraceResult((int)rc);

                    //check if extraction succeeded
                    if (rc.Equals(ResultCode.DP_MORE_DATA) && candidate_fmd_bytes_length > 0)
                    {
                        //if it is reinitialize with correct data length
                        allocedFmd = PointerUtilities.GetEmptyDataIntPtr(candidate_fmd_bytes_length);
                    }
                    else
                    {
                        // Any result other than DP_MORE_DATA with a positive size ends here. The
                        // pixel buffer is freed by hand because this try block has no finally.
                        Marshal.FreeHGlobal(rawPtr);
                        return new DataResult<Fmd>(rc, null);
                    }
                }
                catch (Exception e)
                {
                    // Freed here because exceptions from the first call skip the second block's
                    // finally.
                    Marshal.FreeHGlobal(rawPtr);
                    tracer.Trace(e.Message);
                    throw new SDKException(ResultCode.DP_FAILURE, String.Empty, null);
                }

                try
                {
                    //actually supply with infomation
                    rc = NativeMethods.dpfj_create_fmd_from_raw(rawPtr, rawImageData.Length, width, height, resolution, fingerPosition, CbeffId, formatOut, allocedFmd, ref candidate_fmd_bytes_length);
              
                    //trace the result
                    tracer.TraceResult((int)rc);

                    byte[] fmdBytes = PointerUtilities.GetPointerBytes(allocedFmd, candidate_fmd_bytes_length);
                    if (fmdBytes != null && fmdBytes.Length > 0)
                    {
                        outFmd = new Fmd(fmdBytes, (int)formatOut, "1.0.0");
                    }
                    return new DataResult<Fmd>(rc, outFmd);
                }
                catch (Exception e)
                {
                    tracer.Trace(e.Message);
                    throw new SDKException(ResultCode.DP_FAILURE, String.Empty, null);
                }
                finally
                {
                    //free unmanaged data
                    Marshal.FreeHGlobal(rawPtr);
                    // allocedFmd is always allocated before this block runs, so both frees are
                    // paired with allocations.
                    Marshal.FreeHGlobal(allocedFmd);
                }
            }
        }
    }
}
