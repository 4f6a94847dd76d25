using System;
using System.Runtime.InteropServices;

namespace DPUruNet
{
    #region Class Compression -- Public variables and constants
    /// <summary>
    /// Static wrappers over the native WSQ/PNG codec. Start must precede compression or expansion,
    /// and Finish must follow it. Every failure surfaces as an SDKException carrying DP_FAILURE,
    /// with the original exception as the inner exception.
    /// </summary>
    public class Compression
    {
        /// <summary>
        /// This method must be called before compression or expansion operation. It is only required for WSQ image compression.
        /// </summary>
        public static void Start()
        {
            using (Tracer tracer = new Tracer("Compression::Start"))
            {
                Constants.ResultCode result = Constants.ResultCode.DP_SUCCESS;
                try
                {
                    // Prepares the native compression state used by every later call in this
                    // class.
                    result = NativeMethods.dpfj_start_compression();

                    tracer.TraceResult((int)result);

                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        // A non-success code is thrown here and then caught below, so it reaches
                        // the caller as the inner exception of a DP_FAILURE SDKException.
                        throw new SDKException(result, String.Empty, null);
                    }
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, ex);
                }
            }
        }

        /// <summary>
        /// This method must be called after performing compression or expansion operation if Start() returned non-negative result. It performs cleanup actions and resets all parameters to their default values.
        /// </summary>
        public static void Finish()
        {
            using (Tracer tracer = new Tracer("Compression::Finish"))
            {
                Constants.ResultCode result = Constants.ResultCode.DP_SUCCESS;
                try
                {
                    // Releases the native compression state and resets any bitrate or size targets
                    // to their defaults.
                    result = NativeMethods.dpfj_finish_compression();

                    tracer.TraceResult((int)result);

                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, ex);
                }
            }
        }

        /// <summary>
        /// This method allows to set a target bitrate for WSQ compression. If target bitrate is set, compression module will attempt to generate WSQ file of such size that bitrate of the file is as close to target bitrate as possible. 
        /// </summary>
        /// <param name="bitrate_x100">Target bitrate to achieve during compression multiplied by 100. Special value of -1 may be used to clear any previously set target bitrate.</param>
        /// <param name="tolerance_aw">Tolerance threshold to use during compression. Compression module will be attempting to achieve bitrate which will be inside tolerance_aw region around target bitrate.</param>
        public static void SetWsqBitrate(int bitrate_x100, int tolerance_aw)
        {
            using (Tracer tracer = new Tracer("Compression::SetWsqBitrate"))
            {
                Constants.ResultCode result = Constants.ResultCode.DP_SUCCESS;
                try
                {
                    // Passing -1 as the bitrate clears a previously set target. The rate is scaled
                    // by 100, so 75 asks for 0.75.
                    result = NativeMethods.dpfj_set_wsq_bitrate(bitrate_x100, tolerance_aw);

                    tracer.TraceResult((int)result);

                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, ex);
                }
            }
        }

        /// <summary>
        /// This method allows to set a target size for WSQ compression. If target size is set, compression module will attempt to generate WSQ file of such size that is as close to target size as possible. 
        /// </summary>
        /// <param name="size">Target WSQ file size in bytes.</param>
        /// <param name="tolerance_aw">Tolerance threshold to use during compression. Compression module will be attempting to achieve file which will be inside tolerance_aw region around target file size.</param>
        public static void SetWsqSize(int size, int tolerance_aw)
        {
            using (Tracer tracer = new Tracer("Compression::SetWsqSize"))
            {
                Constants.ResultCode result = Constants.ResultCode.DP_SUCCESS;
                try
                {
                    // Size is in bytes. The codec aims for a file within tolerance_aw of this
                    // size.
                    result = NativeMethods.dpfj_set_wsq_size(size, tolerance_aw);

                    tracer.TraceResult((int)result);

                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, ex);
                }
            }
        }

        /// <summary>
        /// This function compresses fingerprint from the specific raw format such as ISO or ANSI to one of the target compression algorithms: WSQ or PNG. It is assumed that start method have been invoked before calling this function.
        /// </summary>
        /// <param name="fid">Fid to be compressed.</param>
        /// <param name="compression_alg">Target compression format.</param>
        /// <returns>Returns <see cref="Fid"/> object containing FID image data encoded with selected compression algorithm on success.</returns>
        public static Fid CompressFid(Fid fid, CompressionAlgorithm compression_alg)
        {
            using (Tracer tracer = new Tracer("Compression::CompressFid"))
            {
                Constants.ResultCode result = Constants.ResultCode.DP_SUCCESS;
                IntPtr inPtr = IntPtr.Zero;
                IntPtr outPtr = IntPtr.Zero;

                try
                {
                    inPtr = PointerUtilities.GetDataIntPtr(fid.Bytes);

                    // The native call keeps its output internally. It is fetched below with
                    // dpfj_get_processed_data.
                    result = NativeMethods.dpfj_compress_fid(fid.Format, inPtr, fid.Bytes.Length, compression_alg);

                    tracer.TraceResult((int)result);

                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }

                    int processedSize = 0;

                    // The first call passes a null buffer only to learn the output size.
                    // DP_MORE_DATA is the expected reply, and any other code is treated as
                    // failure.
                    result = NativeMethods.dpfj_get_processed_data(IntPtr.Zero, out processedSize);

                    if (Constants.ResultCode.DP_MORE_DATA != result)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }

                    // A zero size would give a null buffer and a null result, so it is rejected.
                    if (processedSize == 0)
                    {
                        throw new ArgumentOutOfRangeException("processedSize");
                    }

                    // Zero-filled buffer of exactly the reported size. The finally block frees it.
                    outPtr = PointerUtilities.GetEmptyDataIntPtr(processedSize);

                    // The second call fills the buffer. processedSize is updated to the number of
                    // bytes written.
                    result = NativeMethods.dpfj_get_processed_data(outPtr, out processedSize);

                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }
                    // Bytes are copied into managed memory before the finally block frees outPtr.
                    // The result keeps the input's format code.
                    return new Fid(PointerUtilities.GetPointerBytes(outPtr, processedSize), (int)fid.Format, "1.0.0");
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, ex);
                }
                finally
                {
                    // Each pointer is freed only if it was allocated, because an exception may
                    // occur before either allocation.
                    if (inPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(inPtr);
                        inPtr = IntPtr.Zero;
                    }

                    if (outPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(outPtr);
                        outPtr = IntPtr.Zero;
                    }
                }
            }
        }

        /// <summary>
        /// This function compresses raw fingerprint image into selected compression format: WSQ or PNG. It is assumed that start method have been invoked before calling this function.
        /// </summary>
        /// <param name="image_width">Image width is in pixels.</param>
        /// <param name="image_height">Image height in pixels.</param>
        /// <param name="image_dpi">Image resolution in Dots Per Inch.</param>
        /// <param name="image_bpp">Bits per pixel of the image.</param>
        /// <param name="image_data">Raw image data to be compressed.</param>
        /// <param name="compression_alg">Desired compression algorithm.</param>
        /// <returns>Raw compressed image data encoded with selected compression algorithm on success.</returns>
        public static byte[] CompressRaw(int image_width, int image_height, int image_dpi, int image_bpp, byte[] image_data, CompressionAlgorithm compression_alg)
        {
            using (Tracer tracer = new Tracer("Compression::CompressRaw"))
            {
                Constants.ResultCode result = Constants.ResultCode.DP_SUCCESS;
                IntPtr inPtr = IntPtr.Zero;
                IntPtr outPtr = IntPtr.Zero;
                int processedSize = 0;

                try
                {
                    inPtr = PointerUtilities.GetDataIntPtr(image_data);

                    // Width, height, dpi and bpp describe image_data. The native side uses them to
                    // interpret the raw bytes.
                    result = NativeMethods.dpfj_compress_raw(inPtr, image_data.Length, image_width, image_height, image_dpi, image_bpp, compression_alg);
                    tracer.TraceResult((int)result);
                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }

                    // Same two-step fetch: query the size with a null buffer, then copy the data
                    // out.
                    result = NativeMethods.dpfj_get_processed_data(IntPtr.Zero, out processedSize);

                    if (Constants.ResultCode.DP_MORE_DATA != result)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }

                    if (processedSize == 0)
                    {
                        throw new ArgumentOutOfRangeException("processedSize");
                    }

                    outPtr = PointerUtilities.GetEmptyDataIntPtr(processedSize);

                    result = NativeMethods.dpfj_get_processed_data(outPtr, out processedSize);
                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }

                    // The managed copy is made before the finally block releases outPtr.
                    return PointerUtilities.GetPointerBytes(outPtr, processedSize);
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, ex);
                }
                finally
                {
                    if (inPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(inPtr);
                        inPtr = IntPtr.Zero;
                    }

                    if (outPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(outPtr);
                        outPtr = IntPtr.Zero;
                    }
                }
            }
        }

        /// <summary>
        /// This function expands fingerprint data compressed with WSQ or PNG and encapsulates it into the FID format. It is assumed that start method have been invoked before calling this function.
        /// </summary>
        /// <param name="fid">Fid to be expanded.</param>
        /// <param name="compression_alg">Compression algorithm used in fingerprint image.</param>
        /// <returns>Returns <see cref="Fid"/> object containing the expanded FID image data on success.</returns>
        public static Fid ExpandFid(Fid fid, CompressionAlgorithm compression_alg)
        {
            using (Tracer tracer = new Tracer("Compression::ExpandFid"))
            {
                Constants.ResultCode result = Constants.ResultCode.DP_SUCCESS;
                IntPtr inPtr = IntPtr.Zero;
                IntPtr outPtr = IntPtr.Zero;

                try
                {
                    inPtr = PointerUtilities.GetDataIntPtr(fid.Bytes);

                    // compression_alg names how fid.Bytes is encoded, and fid.Format is the target
                    // FID format.
                    result = NativeMethods.dpfj_expand_fid(fid.Format, inPtr, fid.Bytes.Length, compression_alg);

                    tracer.TraceResult((int)result);

                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }

                    int processedSize = 0;

                    result = NativeMethods.dpfj_get_processed_data(IntPtr.Zero, out processedSize);

                    if (Constants.ResultCode.DP_MORE_DATA != result)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }

                    if (processedSize == 0)
                    {
                        throw new ArgumentOutOfRangeException("processedSize");
                    }

                    outPtr = PointerUtilities.GetEmptyDataIntPtr(processedSize);

                    result = NativeMethods.dpfj_get_processed_data(outPtr, out processedSize);

                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }

                    // The expanded image keeps the input's format code.
                    return new Fid(PointerUtilities.GetPointerBytes(outPtr, processedSize), (int)fid.Format, "1.0.0");
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, ex);
                }
                finally
                {
                    if (inPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(inPtr);
                        inPtr = IntPtr.Zero;
                    }

                    if (outPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(outPtr);
                        outPtr = IntPtr.Zero;
                    }
                }
            }
        }

        /// <summary>
        /// This function expands compressed fingerprint image data into raw form. It is assumed that start method have been invoked before calling this function.
        /// </summary>
        /// <param name="data">Fingerprint image data to be expanded.</param>
        /// <param name="compression_alg">Compression algorithm used in fingerprint image.</param>
        /// <returns>Returns expanded raw fingerprint image data on success.</returns>
        public static RawImage ExpandRaw(byte[] data, CompressionAlgorithm compression_alg)
        {
            using (Tracer tracer = new Tracer("Compression::ExpandRaw"))
            {
                Constants.ResultCode result = Constants.ResultCode.DP_SUCCESS;
                IntPtr inPtr = IntPtr.Zero;
                IntPtr outPtr = IntPtr.Zero;

                try
                {
                    inPtr = PointerUtilities.GetDataIntPtr(data);

                    int image_width = 0;
                    int image_height = 0;
                    int image_dpi = 0;
                    int image_bpp = 0;

                    // The image dimensions come only from this call. The processed-data calls
                    // return just the pixel bytes.
                    result = NativeMethods.dpfj_expand_raw(inPtr, data.Length, compression_alg, out image_width, out image_height, out image_dpi, out image_bpp);

                    tracer.TraceResult((int)result);

                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }

                    int processedSize = 0;

                    result = NativeMethods.dpfj_get_processed_data(IntPtr.Zero, out processedSize);

                    if (Constants.ResultCode.DP_MORE_DATA != result)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }

                    if (processedSize == 0)
                    {
                        throw new ArgumentOutOfRangeException("processedSize");
                    }

                    outPtr = PointerUtilities.GetEmptyDataIntPtr(processedSize);

                    result = NativeMethods.dpfj_get_processed_data(outPtr, out processedSize);

                    if (result != Constants.ResultCode.DP_SUCCESS)
                    {
                        throw new SDKException(result, String.Empty, null);
                    }

                    // Dimensions and pixel bytes are combined after the native buffer has been
                    // copied.
                    return new RawImage(image_width, image_height, image_dpi, image_bpp, PointerUtilities.GetPointerBytes(outPtr, processedSize));
                }
                catch (Exception ex)
                {
                    tracer.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, ex);
                }
                finally
                {
                    if (inPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(inPtr);
                        inPtr = IntPtr.Zero;
                    }

                    if (outPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(outPtr);
                        outPtr = IntPtr.Zero;
                    }
                }
            }
        }
    }
    #endregion
}
