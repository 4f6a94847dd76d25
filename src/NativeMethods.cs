/*
 * Declares the P/Invoke entry points and struct layouts through which the library reaches two
 * native DLLs: dpfj.dll for converting, enrolling, comparing, identifying, compressing and scoring
 * fingerprint data, and dpfpdd.dll for tracing, device discovery, opening and capture. Callers
 * marshal managed byte arrays into unmanaged memory, pass the pointers here, and read results back
 * through ref or out sizes and pointers. Variable-length output is fetched in two calls: first
 * with IntPtr.Zero and a zero size to learn the needed capacity (DP_MORE_DATA), then with a buffer
 * of that size. The parameterless SetDllDirectory is called before native use so dpfj.dll and
 * dpfpdd.dll are searched for in the system directory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
namespace DPUruNet
{
    /// <summary>
    /// LinkDemand checks only the immediate caller for unmanaged-code permission, once at link
    /// time, rather than walking the stack on every call.
    /// </summary>
    [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    internal static class NativeMethods
    {
        // Loads the libraries from a specific path or finds the libraries in the working directory path.
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetDllDirectory(String lpPathName);

        #region dpfj

        /// <summary>
        /// Declared without StructLayout, but C# structs default to sequential layout, so the three
        /// Int32 fields match a packed native record of twelve bytes; dpfj_identify fills an array
        /// of these.
        /// </summary>
        internal struct DPFJ_CANDIDATE
        {
            public Int32 size;

            public Int32 fmd_idx;

            public Int32 view_idx;
        };

        /// <summary>
        /// Used in two passes: with imageOut set to IntPtr.Zero and sizeOut 0 it reports the needed
        /// size, then it is called again with a buffer of that size, and sizeOut is read back as
        /// the byte count to copy.
        /// </summary>
        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_fmd_convert(Constants.Formats.Fmd formatIn, IntPtr imageIn, Int32 sizeIn, Constants.Formats.Fmd formatOut, IntPtr imageOut, ref Int32 sizeOut);

        /// <summary>
        /// Follows the same imageOut and ref sizeOut shape as dpfj_fmd_convert, so the same
        /// two-pass sizing applies to the result buffer.
        /// </summary>
        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_create_fmd_from_raw(IntPtr imageIn, Int32 size, Int32 width, Int32 height, Int32 dpi, Int32 position, Int32 cbeff_id, Constants.Formats.Fmd formatOut, IntPtr imageOut, ref Int32 sizeOut);

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_create_fmd_from_fid(Constants.Formats.Fid formatIn, IntPtr imageIn, Int32 size, Constants.Formats.Fmd formatOut, IntPtr imageOut, ref Int32 sizeOut);

        /// <summary>
        /// rotate180 is a Boolean, which the default marshaller passes as a four-byte Win32 BOOL,
        /// where 0 means false and 1 means true.
        /// </summary>
        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_dp_fid_convert(IntPtr imageIn, Int32 size, Constants.Formats.Fid formatOut, Int32 resolution, Boolean rotate180, IntPtr imageOut, ref Int32 sizeOut);

        /// <summary>
        /// None of the four enrollment calls takes a handle or context, so whatever links start,
        /// add, create and finish is held inside the native library between calls.
        /// </summary>
        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_start_enrollment(Constants.Formats.Fmd format);

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_add_to_enrollment(Constants.Formats.Fmd format, IntPtr image, Int32 size, Int32 index);

        /// <summary>
        /// Only this enrollment call returns data, through fmdOut with its length in size,
        /// following the same buffer-and-size pattern as the converters.
        /// </summary>
        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_create_enrollment_fmd(IntPtr fmdOut, ref Int32 size);

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_finish_enrollment();

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_compare(Constants.Formats.Fmd format1, IntPtr image1, Int32 size1, Int32 index1, Constants.Formats.Fmd format2, IntPtr image2, Int32 size2, Int32 index2, ref Int32 score);

        /// <summary>
        /// images and sizes are parallel arrays, one pointer and one length per stored FMD, with
        /// count giving how many; candidates is marked Out so the marshaller copies the filled
        /// records back, and candidateCount comes back through ref.
        /// </summary>
        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_identify(Constants.Formats.Fmd format1, IntPtr image1, Int32 size1, Int32 index1, Constants.Formats.Fmd format, Int32 count, IntPtr[] images, Int32[] sizes, Int32 score, ref Int32 candidateCount,[Out]DPFJ_CANDIDATE[] candidates);

        /// <summary>
        /// Like enrollment, compression is bracketed by start and finish calls with no handle, and
        /// the compress and expand calls take no output buffer.
        /// </summary>
        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_start_compression();

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_finish_compression();

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_set_wsq_bitrate(Int32 bitrate_x100, Int32 tolerance_aw);

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_set_wsq_size(Int32 size, Int32 tolerance_aw);

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_compress_fid(Constants.Formats.Fid fid_type, IntPtr fid, Int32 fid_size, CompressionAlgorithm compression_alg);

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_compress_raw(IntPtr image_data, Int32 image_size, Int32 image_width, Int32 image_height, Int32 image_dpi, Int32 image_bpp, CompressionAlgorithm compression_alg);

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_expand_fid(Constants.Formats.Fid fid_type, IntPtr fid, Int32 fid_size, CompressionAlgorithm compression_alg);

        /// <summary>
        /// Besides the result code, the raw expansion reports the image geometry through four out
        /// parameters the caller must keep.
        /// </summary>
        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_expand_raw(IntPtr image_data, Int32 image_size, CompressionAlgorithm compression_alg, out Int32 image_width, out Int32 image_height, out Int32 image_dpi, out Int32 image_bpp);

        /// <summary>
        /// Declared with a buffer pointer and an out size, the shape needed to read back what a
        /// compress or expand call produced.
        /// </summary>
        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_get_processed_data(IntPtr image_data, out Int32 image_size);

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_quality_nfiq_from_fid(Constants.Formats.Fid fid_type, IntPtr fid, Int32 fid_size, Int32 view_idx, QualityAlgorithm nfiq_alg, out Int32 nfiq_score);

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_quality_nfiq_from_raw(IntPtr image_data, Int32 image_size, Int32 image_width, Int32 image_height, Int32 image_dpi, Int32 image_bpp, QualityAlgorithm nfiq_alg, out Int32 nfiq_score);

        [DllImport(@"dpfj.dll")]
        internal static extern Constants.ResultCode dpfj_select_engine(IntPtr hdev, Constants.EngineType engine);

        #endregion dpfj

        #region dpfpdd

        /// <summary>
        /// A size field followed by two version records nested by value, so the native layout is
        /// twenty-eight bytes.
        /// </summary>
        internal struct DPFPDD_VERSION
        {
            public Int32 size;

            public DPFPDD_VER_INFO lib_ver;

            public DPFPDD_VER_INFO api_ver;
        };

        /// <summary>
        /// Embedded by value wherever it appears, for example twice in DPFPDD_HW_VERSION, so
        /// changing its fields shifts every enclosing layout.
        /// </summary>
        internal struct DPFPDD_VER_INFO
        {
            public Int32 major;

            public Int32 minor;

            public Int32 maintenance;
        };

        /// <summary>
        /// Each trace call takes the context pointer that dpfpdd_trace_start writes through its ref
        /// parameter, and descriptions are passed as unmanaged string pointers that the caller must
        /// allocate and free.
        /// </summary>
        [DllImport(@"dpfpdd.dll")]
        internal static extern void dpfpdd_trace_dispose(IntPtr context);

        [DllImport(@"dpfpdd.dll")]
        internal static extern void dpfpdd_trace_error(IntPtr context, IntPtr description, Int32 error);

        [DllImport(@"dpfpdd.dll")]
        internal static extern void dpfpdd_trace(IntPtr context, IntPtr description);

        [DllImport(@"dpfpdd.dll")]
        internal static extern void dpfpdd_trace_result(IntPtr context, IntPtr description, Int32 result);

        [DllImport(@"dpfpdd.dll")]
        internal static extern Constants.ResultCode dpfpdd_led_config(IntPtr device, Constants.LedId id, Constants.LedMode mode, IntPtr reserved);

        [DllImport(@"dpfpdd.dll")]
        internal static extern Constants.ResultCode dpfpdd_led_ctrl(IntPtr device, Constants.LedId id, Constants.LedCommand command);

        [DllImport(@"dpfpdd.dll")]
        internal static extern Constants.ResultCode dpfpdd_close(IntPtr device);

        /// <summary>
        /// count is passed both ways and the array is marked In and Out, so the marshaller copies
        /// the records to native code and back after the call.
        /// </summary>
        [DllImport(@"dpfpdd.dll")]
        internal static extern Constants.ResultCode dpfpdd_query_devices(ref Int32 count,[In, Out] DPFPDD_DEV_INFO[] infos);

        [DllImport(@"dpfpdd.dll")]
        internal static extern Constants.ResultCode dpfpdd_init();

        [DllImport(@"dpfpdd.dll")]
        internal static extern Constants.ResultCode dpfpdd_exit();

        /// <summary>
        /// ExactSpelling stops the runtime from trying A or W suffixed names; BestFitMapping and
        /// ThrowOnUnmappableChar affect only string parameters, and both strings here are IntPtr.
        /// </summary>
        [DllImport(@"dpfpdd.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern void dpfpdd_trace_start(IntPtr description, ref IntPtr context);

        /// <summary>
        /// A delegate passed to native code is kept alive by the marshaller only for the duration
        /// of that call, so the caller must hold a reference for as long as an async capture can
        /// still invoke it.
        /// </summary>
        internal delegate void Callback(IntPtr callback_context, Int32 reserved, Int32 callback_data_size, ref DPFPDD_CAPTURE_CALLBACK_DATA_0 callback_data);

        // ASYNC Capture
        [DllImport(@"dpfpdd.dll")]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern Constants.ResultCode dpfpdd_capture_async(IntPtr device, ref DPFPDD_CAPTURE_PARAM parms, IntPtr context, Callback callback);

        [DllImport(@"dpfpdd.dll")]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern Constants.ResultCode dpfpdd_calibrate(IntPtr device);

        [DllImport(@"dpfpdd.dll")]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern Constants.ResultCode dpfpdd_reset(IntPtr device);

        /// <summary>
        /// Takes the same parameter, result and buffer arguments as dpfpdd_capture but no timeout.
        /// </summary>
        [DllImport(@"dpfpdd.dll")]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern Constants.ResultCode dpfpdd_get_stream_image(IntPtr device, ref DPFPDD_CAPTURE_PARAM parms, ref DPFPDD_CAPTURE_RESULT result, ref Int32 size, IntPtr data);

        [DllImport(@"dpfpdd.dll")]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern Constants.ResultCode dpfpdd_start_stream(IntPtr device);

        [DllImport(@"dpfpdd.dll")]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern Constants.ResultCode dpfpdd_stop_stream(IntPtr device);

        [DllImport(@"dpfpdd.dll")]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern Constants.ResultCode dpfpdd_cancel(IntPtr device);

        /// <summary>
        /// The reader name goes in as an unmanaged pointer and the opened device comes back through
        /// ref; DpfpddOpenExt wraps this call.
        /// </summary>
        [DllImport(@"dpfpdd.dll", BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern Constants.ResultCode dpfpdd_open_ext(IntPtr name, Constants.CapturePriority priority, ref IntPtr device);

        [DllImport(@"dpfpdd.dll")]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern Constants.ResultCode dpfpdd_get_device_status(IntPtr device, ref DPFPDD_DEV_STATUS status);

        [DllImport(@"dpfpdd.dll")]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern Constants.ResultCode dpfpdd_get_device_capabilities(IntPtr device, ref DPFPDD_DEV_CAPS caps);

        [DllImport(@"dpfpdd.dll")]
        [SuppressUnmanagedCodeSecurityAttribute()]
        internal static extern Constants.ResultCode dpfpdd_capture(IntPtr device, ref DPFPDD_CAPTURE_PARAM parms, Int32 timeout, ref DPFPDD_CAPTURE_RESULT result, ref Int32 size, IntPtr data);

        [StructLayout(LayoutKind.Sequential)]
        internal struct DPFPDD_CAPTURE_CALLBACK
        {
            public Int32 context;

            public Int32 reserved;

            public Int32 callback_data;
        }

        /// <summary>
        /// Nests DPFPDD_CAPTURE_PARAM and DPFPDD_CAPTURE_RESULT by value, so their field order must
        /// match native code exactly; the image itself arrives only as image_data with image_size
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DPFPDD_CAPTURE_CALLBACK_DATA_0
        {
            public Int32 size;

            public Int32 error;

            public DPFPDD_CAPTURE_PARAM parms;

            public DPFPDD_CAPTURE_RESULT result;

            public Int32 image_size;

            public IntPtr image_data;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct DPFPDD_CAPTURE_PARAM
        {
            public Int32 size;

            public Constants.Formats.Fid image_fmt;

            public Constants.CaptureProcessing image_proc;

            public Int32 image_res;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct DPFPDD_CAPTURE_RESULT
        {
            public Int32 size;

            public Int32 success;

            public Constants.CaptureQuality quality;

            public Int32 score;

            public DPFPDD_IMAGE_INFO info;
        }

        /// <summary>
        /// The last field is an inline block of exactly ten Int32 values; a managed array shorter
        /// than ten makes marshalling fail, so allocate it with ten elements before passing the
        /// struct by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DPFPDD_DEV_CAPS
        {
            public Int32 size;

            public Int32 can_capture_image;

            public Int32 can_stream_image;

            public Int32 can_extract_features;

            public Int32 can_match;

            public Int32 can_identify;

            public Int32 has_fp_storage;

            public Int32 indicator_type;

            public Int32 has_pwr_mgmt;

            public Int32 has_calibration;

            public Int32 piv_compliant;

            public Int32 resolution_cnt;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public Int32[] resolutions;
        };

        /// <summary>
        /// CharSet.Unicode has no effect on the byte array fields, which are copied as raw inline
        /// bytes and must be decoded by the reader; name alone takes 1024 bytes of the layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DPFPDD_DEV_INFO
        {
            public Int32 size;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
            public byte[] name;

            public DPFPDD_HW_DESCR descr;

            public DPFPDD_HW_ID id;

            public DPFPDD_HW_VERSION ver;

            public Int32 modality;

            public Int32 technology;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DPFPDD_HW_DESCR
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] vendor_name;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] product_name;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] serial_num;
        };

        /// <summary>
        /// data is an inline ByValTStr of one character under the default Ansi CharSet, so it adds
        /// a single byte to the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DPFPDD_DEV_STATUS
        {
            public Int32 size;

            public Constants.ReaderStatuses status;

            public Int32 finger_detected;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
            public string data;
        }

        /// <summary>
        /// Both IDs are signed 16-bit values, so an ID of 0x8000 or above reads as negative, for
        /// example 0x8000 gives -32768.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DPFPDD_HW_ID
        {
            public Int16 vendor_id;

            public Int16 product_id;
        };

        [StructLayout(LayoutKind.Sequential)]
        internal struct DPFPDD_HW_VERSION
        {
            public DPFPDD_VER_INFO hw_ver;

            public DPFPDD_VER_INFO fw_ver;

            public Int32 bcd_rev;
        };

        [StructLayout(LayoutKind.Sequential)]
        internal struct DPFPDD_IMAGE_INFO
        {
            public Int32 size;

            public Int32 width;

            public Int32 height;

            public Int32 res;

            public Int32 bpp;
        };

        #endregion dpfpdd

        #region private-methods

        /// <summary>
        /// SetDllDirectory changes the DLL search path for the whole process and replaces any
        /// earlier setting; it must run before the first call into a DLL, since later calls reuse
        /// the library already loaded.
        /// </summary>
        internal static void SetDllDirectory()
        {
            SetDllDirectory(Environment.SystemDirectory);
        }

        /// <summary>
        /// ResourceExposure None marks the method as exposing no process or machine resource to its
        /// callers.
        /// </summary>
        [ResourceExposure(ResourceScope.None)]
        internal static Constants.ResultCode DpfpddOpenExt(IntPtr name, Constants.CapturePriority priority, ref ReaderHandle device)
        {
            Constants.ResultCode ret = Constants.ResultCode.DP_FAILURE;
            try
            {
            }
            finally
            {
                // Doing the open inside a finally block stops a thread abort from landing between
                // the native open and wrapping phdev, which would leave an open device with no
                // handle to close it.
                IntPtr phdev = IntPtr.Zero;
                ret = dpfpdd_open_ext(name, priority, ref phdev);
                // A ReaderHandle is created even when the open fails, holding IntPtr.Zero, so
                // callers must check ret before using device.
                device = new ReaderHandle();
                device.DangerousSetHandle(phdev);
            }
            return ret;
        }
        #endregion
    }
}
