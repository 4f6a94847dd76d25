using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace DPUruNet
{
    ///<summary>The Importer class provides the ImportFmd and ImportDpFid
    ///methods that converts an FID or FMD from one format to another.
    ///</summary>
    ///
    ///<exclude/>
    public static class Importer
    {
        ///<summary>Converts an FMD from one FMD format to another. This is
        ///useful for converting an FMD created by a third party reader that does
        ///not output the default FMD format.</summary>
        ///
        ///<param name="FmdIn">The FMD to convert.</param>
        ///
        ///<param name="FormatIn">The FMD format to convert.</param>
        ///
        ///<param name="FormatOut">The FMD format to convert to.</param>
        ///
        ///<returns>A DataResult instance that contains the ResultCode and imported Fmd.</returns>
        [ResourceConsumption(ResourceScope.Process, ResourceScope.Machine)]
        public static DataResult<Fmd> ImportFmd(byte[] fmdIn, Constants.Formats.Fmd formatIn, Constants.Formats.Fmd formatOut)
        {
            // The tracer is disposed on every return path, including the early ones.
            using (new Tracer("Importer::ImportFmd"))
            {
                IntPtr rgbFmdIn = IntPtr.Zero;
                IntPtr rgbFmdOut = IntPtr.Zero;
                Fmd returnFmd = null;
                Constants.ResultCode retCode = Constants.ResultCode.DP_FAILURE;
                Int32 capacity = 0;

                // An empty or missing template is rejected before any native memory is allocated.
                if (fmdIn == null || fmdIn.Length.Equals(0))
                    return new DataResult<Fmd>(Constants.ResultCode.DP_INVALID_PARAMETER, null);

                // Converting to the same format skips the native library and returns the input
                // bytes as they are, with no copy.
                if (formatIn == formatOut)
                    return new DataResult<Fmd>(Constants.ResultCode.DP_SUCCESS, new Fmd(fmdIn, (int)formatOut, "1.0.0"));

                rgbFmdIn = PointerUtilities.GetDataIntPtr(fmdIn);
                NativeMethods.SetDllDirectory();

                // Sizing call. With no output buffer the library returns DP_MORE_DATA and sets
                // capacity to the required length.
                retCode = NativeMethods.dpfj_fmd_convert(formatIn, rgbFmdIn, fmdIn.Length, formatOut, IntPtr.Zero, ref capacity);

                // Any other result, or a zero capacity, ends the import here. rgbFmdIn is freed on
                // this path because the finally block below is not yet active.
                if (retCode.Equals(Constants.ResultCode.DP_MORE_DATA) && capacity > 0)
                    rgbFmdOut = PointerUtilities.GetEmptyDataIntPtr(capacity);
                else
                {
                    Marshal.FreeHGlobal(rgbFmdIn);
                    return new DataResult<Fmd>(retCode, returnFmd);
                }

                try
                {
                    // The second call may lower capacity to the bytes it actually wrote, so only
                    // that many are copied back.
                    retCode = NativeMethods.dpfj_fmd_convert(formatIn, rgbFmdIn, fmdIn.Length, formatOut, rgbFmdOut, ref capacity);
                    byte[] bytes = PointerUtilities.GetPointerBytes(rgbFmdOut, capacity);
                    if (bytes != null && bytes.Length > 0)
                        returnFmd = new Fmd(bytes, (int)formatOut, "1.0.0");

                    return new DataResult<Fmd>(retCode, returnFmd);
                }
                catch (Exception)
                {
                    // Any managed failure during copy or construction, including an invalid Fmd,
                    // surfaces as a generic DP_FAILURE.
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, string.Empty);
                }
                finally
                {
                    // Both native buffers are freed on every path once the output buffer exists.
                    Marshal.FreeHGlobal(rgbFmdIn);
                    Marshal.FreeHGlobal(rgbFmdOut);
                }
            } // using (new Tracer("Importer::ImportFmd"))
        }

        ///<summary>Converts a fingerprint image to ANSI or ISO for legacy
        ///compatibility.  Although it is possible to store the fingerprint
        ///image captured off of an ANSI (0x1002) device as an ISO (0x101B)
        ///image, it is not recommended.  The ImportDpFid method should only
        ///be used by applications that are converting a raw image from an
        ///ANSI (0x1002) device and need to store the image in ISO (0x101B)
        ///format.</summary>
        ///
        ///<param name="FidIn">The fingerprint import image.</param>
        ///
        ///<param name="FormatOut">The fingerprint output format.</param>
        ///
        ///<param name="ResolutionIn">The resolution in dots per inch (dpi) of the
        ///FidIn parameter. This value is only required if converting to the
        ///ANSI 381-2004 format.</param>
        ///
        ///<param name="Rotate">Indicates if the image was rotated 180 degrees.
        ///This value is only required if converting to the
        ///ANSI 381-2004 format.</param>
        ///
        ///<returns>A DataResult instance that contains the ResultCode and imported Fid.</returns>
        [ResourceConsumptionAttribute(ResourceScope.Process, ResourceScope.Machine)]
        public static DataResult<Fid> ImportDpFid(byte[] fidIn, Constants.Formats.Fid formatOut, int resolutionIn, bool rotate)
        {
            // The tracer is named here so that result codes and exception messages can be logged
            // against this call.
            using (Tracer tracer = new Tracer("Importer::ImportDpFid"))
            {
                IntPtr rgbFidIn = IntPtr.Zero;
                IntPtr rgbFidOut = IntPtr.Zero;

                // Unlike ImportFmd, empty input here reports DP_FAILURE rather than
                // DP_INVALID_PARAMETER.
                if (fidIn == null || fidIn.Length.Equals(0))
                    return new DataResult<Fid>(Constants.ResultCode.DP_FAILURE, null);

                Fid returnFid = null;
                Constants.ResultCode retCode = Constants.ResultCode.DP_FAILURE;

                rgbFidIn = PointerUtilities.GetDataIntPtr(fidIn);

                Int32 capacity = 0;

                NativeMethods.SetDllDirectory();
                try
                {
                    // Sizing call with no output buffer. Only DP_MORE_DATA continues. Any other
                    // code, including success, returns with no Fid.
                    retCode = NativeMethods.dpfj_dp_fid_convert(rgbFidIn, fidIn.Length, formatOut, resolutionIn, rotate, IntPtr.Zero, ref capacity);
                    tracer.TraceResult((int)retCode);
                    if (retCode != Constants.ResultCode.DP_MORE_DATA)
                        return new DataResult<Fid>(retCode, returnFid);

                    rgbFidOut = PointerUtilities.GetEmptyDataIntPtr(capacity);

                    // The inner try frees rgbFidOut, and the outer finally frees rgbFidIn. Each
                    // buffer is released exactly once whether the conversion succeeds or throws.
                    try
                    {
                        retCode = NativeMethods.dpfj_dp_fid_convert(rgbFidIn, fidIn.Length, formatOut, resolutionIn, rotate, rgbFidOut, ref capacity);
                        byte[] bytes = PointerUtilities.GetPointerBytes(rgbFidOut, capacity);
                        if (bytes != null && bytes.Length > 0)
                            returnFid = new Fid(bytes, (int)formatOut, "1.0.0");
                    }
                    catch (Exception ex)
                    {
                        tracer.Trace(ex.Message);
                        // This SDKException is caught by the outer handler, traced a second time,
                        // and rethrown as a new DP_FAILURE.
                        throw new SDKException(Constants.ResultCode.DP_FAILURE, string.Empty);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(rgbFidOut);
                    }

                    return new DataResult<Fid>(retCode, returnFid);
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, string.Empty);
                }
                finally
                {
                    Marshal.FreeHGlobal(rgbFidIn);
                }
            }
        }

        ///<summary>Converts an FID to the Fid class.  This is useful for capturing a
        ///fingerprint image using a third party API and storing the fingerprint image
        ///in the same manner as NorteNor capture method.</summary>
        ///
        ///<param name="FidIn">The FID to convert.</param>
        ///
        ///<param name="FormatIn">The FID format to convert.</param>
        ///
        ///<returns>Fid instance.</returns>
        public static DataResult<Fid> ImportFid(byte[] fidIn, Constants.Formats.Fid formatIn)
        {
            // Neither the call nor the code here converts anything. The Fid constructor validates
            // the input and throws SDKException on null, empty data or an unknown format, instead
            // of returning a result code.
            return new DataResult<Fid>(Constants.ResultCode.DP_SUCCESS, new Fid(fidIn, Convert.ToInt32(formatIn), "1.0.0"));
        }
    }
}
