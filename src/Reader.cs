using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DPUruNet
{
    /// <summary>
    /// A connection to a fingerprint reader. Device is released when this object is disposed or garbage collected.
    /// </summary>
    public class Reader : IDisposable
    {
        #region Variables
        /// <summary>
        /// Null or zero means not open. Every public operation checks this first and returns
        /// DP_INVALID_DEVICE.
        /// </summary>
        private ReaderHandle m_handle = null;
        /// <summary>
        /// Image buffer size reported by the native driver. It is kept between stream reads so the
        /// size query runs once per stream. CancelCapture and StopStreaming reset it to 0.
        /// </summary>
        private int captureSize = 0;
        private ReaderDescription m_description;
        private ReaderStatus m_status;
        private ReaderCapabilities m_capabilities;
        /// <summary>
        /// Held in a field so the delegate given to native code stays reachable. Otherwise the
        /// garbage collector could collect it while the driver still holds the pointer.
        /// </summary>
        private NativeMethods.Callback m_callbackFunction;
        #endregion

        #region Test Info

        /// <summary>
        /// Holds the information for creating a reader object.
        /// </summary>
        public ReaderDescription Description
        {
            get
            {
                return m_description;
            }
            set
            {
                m_description = value;
            }
        }

        /// <summary>
        /// The status of the reader.
        /// </summary>
        public ReaderStatus Status
        {
            get
            {
                return m_status;
            }
            set
            {
                m_status = value;
            }
        }

        /// <summary>
        /// The reader's capabilities.
        /// </summary>
        public ReaderCapabilities Capabilities
        {
            get
            {
                return m_capabilities;
            }
            set
            {
                m_capabilities = value;
            }
        }

        #endregion

        #region Support Functions

        /// <summary>
        /// Two-phase native read. First it calls with a null buffer and size 0 to learn the image
        /// size (DP_MORE_DATA). Then it allocates that size and calls again. In stream mode the
        /// size query is skipped once captureSize is known.
        /// </summary>
        private CaptureResult GetImage(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int timeout, int resolution, bool isStream)
        {
            using (var t = new Tracer("Reader::GetImage"))
            {
                DPUruNet.Constants.ResultCode result = Constants.ResultCode.DP_FAILURE;
                Fid capturedFid = null;
                IntPtr intPtr = IntPtr.Zero;

                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    // Returned rather than thrown, so callers must check the result code.
                    // Int32.MaxValue fills the score.
                    return new CaptureResult(Constants.ResultCode.DP_INVALID_DEVICE, Constants.CaptureQuality.DP_QUALITY_CANCELED, Int32.MaxValue, null);
                }

                bool foundRes = false;
                // Capabilities is set only by a successful Open. The resolution must be one the
                // reader reported.
                foreach (int r in Capabilities.Resolutions)
                {
                    if (resolution == r)
                    {
                        foundRes = true;
                    }
                }

                // A timeout below -1 is rejected here. Stream reads always pass 0.
                if (!foundRes || timeout < -1)
                {
                    return new CaptureResult(Constants.ResultCode.DP_INVALID_PARAMETER, Constants.CaptureQuality.DP_QUALITY_CANCELED, Int32.MaxValue, null);
                }

                try
                {
                    NativeMethods.DPFPDD_CAPTURE_PARAM capture = new NativeMethods.DPFPDD_CAPTURE_PARAM();
                    capture.size = Marshal.SizeOf(capture);
                    capture.image_fmt = format;
                    capture.image_proc = processing;
                    capture.image_res = resolution;

                    //Initialize the results structure.
                    NativeMethods.DPFPDD_CAPTURE_RESULT capResults = new NativeMethods.DPFPDD_CAPTURE_RESULT();
                    capResults.size = Marshal.SizeOf(capResults);

                    // Non-stream captures re-query the size every time. Stream reads re-query only
                    // after captureSize was reset to 0.
                    if ((this.captureSize == 0) || (!isStream))
                    {
                        this.captureSize = 0;
                        if (isStream)
                            result = NativeMethods.dpfpdd_get_stream_image(m_handle.DangerousGetHandle(), ref capture, ref capResults, ref this.captureSize, intPtr);
                        else
                            result = NativeMethods.dpfpdd_capture(m_handle.DangerousGetHandle(), ref capture, timeout, ref capResults, ref this.captureSize, intPtr);

                        t.TraceResult((int)result);
                        // DP_MORE_DATA is the expected answer to the size query. Any other code
                        // ends the capture with no image.
                        if (result != Constants.ResultCode.DP_MORE_DATA)
                        {
                            return new CaptureResult(result, Constants.CaptureQuality.DP_QUALITY_READER_FAILED, capResults.score, null);
                        }
                    }

                    // Now get the fingerprint image.
                    intPtr = Marshal.AllocHGlobal(this.captureSize);
                    byte[] capturedImage = null;
                    try
                    {
                        if (isStream)
                            result = NativeMethods.dpfpdd_get_stream_image(m_handle.DangerousGetHandle(), ref capture, ref capResults, ref this.captureSize, intPtr);
                        else
                            result = NativeMethods.dpfpdd_capture(m_handle.DangerousGetHandle(), ref capture, timeout, ref capResults, ref this.captureSize, intPtr);

                        t.TraceResult((int)result);

                        // The array is sized even when the capture failed. It stays zero-filled
                        // unless success is 1, so a Fid can still be built from it.
                        capturedImage = new byte[this.captureSize];
                        if (1 == capResults.success)
                        {
                            Marshal.Copy(intPtr, capturedImage, 0, this.captureSize);
                        }
                    }
                    finally
                    {
                        // Freed on every path, including when the native call throws.
                        Marshal.FreeHGlobal(intPtr);
                    }

                    // convert unmanaged image to Fid
                    if ((capturedImage != null) && (capturedImage.Length > 0))
                    {
                        capturedFid = new Fid(capturedImage, (int)format, "1.0.0");
                    }

                    capturedImage = null;
                    // The second call's result code is returned unchanged, so a failure here comes
                    // back with whatever Fid was built.
                    return new CaptureResult(result, capResults.quality, capResults.score, capturedFid);
                }
                catch (global::System.Exception ex)
                {
                    // Any exception closes the reader. Later calls on this object return
                    // DP_INVALID_DEVICE until it is opened again.
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    t.Trace(ex.Message);
                    throw new SDKException(DPUruNet.Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        /// <summary>
        /// Captures a fingerprint image from the reader.
        /// </summary>
        /// <param name="format">The fingerprint image format of the return fingerprint sample.</param>
        /// <param name="processing">The processing of the fingerprint image.</param>
        /// <param name="timeout">Timeout duration in milliseconds.</param>
        /// <param name="resolution">Resolutionr for the image to capture.</param>
        /// <returns>Captured finger image.</returns>
        /// <exception cref="DPUruNet.SDKException"></exception>
        public CaptureResult Capture(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int timeout, int resolution)
        {
            return GetImage(format, processing, timeout, resolution, false);
        }

        /// <summary>
        /// Captures a fingerprint image from the reader and raises an On_Captured event asynchronously.
        /// </summary>
        /// <param name="format">The fingerprint image format of the return fingerprint sample.</param>
        /// <param name="processing">The processing of the fingerprint image.</param>
        /// <param name="resolution">Resolutionr for the image to capture.</param>
        /// <remarks>Fire the capture asynchronously. Once done will call the On_Captured event.</remarks>
        /// <exception cref="DPUruNet.SDKException"></exception>
        public Constants.ResultCode CaptureAsync(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int resolution)
        {
            using (new Tracer("Reader::CaptureAsync"))
            {

                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    return DPUruNet.Constants.ResultCode.DP_INVALID_DEVICE;
                }

                bool foundRes = false;
                // As in GetImage, Capabilities must come from a successful Open.
                foreach (int r in Capabilities.Resolutions)
                {
                    if (resolution == r)
                    {
                        foundRes = true;
                    }
                }

                if (!foundRes)
                {
                    // An unlisted resolution is reported as DP_INVALID_DEVICE here, not
                    // DP_INVALID_PARAMETER.
                    return DPUruNet.Constants.ResultCode.DP_INVALID_DEVICE;
                }

                try
                {
                    NativeMethods.DPFPDD_CAPTURE_PARAM capture = new NativeMethods.DPFPDD_CAPTURE_PARAM();
                    capture.size = Marshal.SizeOf(capture);
                    capture.image_fmt = format;
                    capture.image_proc = processing;
                    capture.image_res = resolution;

                    // The result arrives later on Capture_Callback through m_callbackFunction. The
                    // return value only says whether the capture was started.
                    return NativeMethods.dpfpdd_capture_async(m_handle.DangerousGetHandle(), ref capture, IntPtr.Zero, m_callbackFunction);
                }
                catch (Exception)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }

                    throw new SDKException(Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        /// <summary>
        /// This delgate specifies the capture event that is fired once a capture has been completed.
        /// </summary>
        public delegate void CaptureCallback(CaptureResult result);

        /// <summary>
        /// Once the reader is opened and CaptureAsync is called, once the reader has comes back with a sample the On_Captured event is called.
        /// </summary>
        public event CaptureCallback On_Captured;

        /// <summary>
        /// Clear any events assigned to the sensor.
        /// </summary>
        private void ClearEvents()
        {
            using (new Tracer("Reader::ClearEvents"))
            {
                if (On_Captured != null)
                {
                    // Removes each handler one by one, so On_Captured ends up null.
                    foreach (Delegate d in On_Captured.GetInvocationList())
                    {
                        On_Captured -= (Reader.CaptureCallback)d;
                    }
                }
            }
        }

        /// <summary>
        /// Called by the native driver, possibly on a driver thread. The image is copied into
        /// managed memory here, before the callback returns.
        /// </summary>
        private void Capture_Callback(IntPtr callback_context, int reserved, int callback_data_size, ref NativeMethods.DPFPDD_CAPTURE_CALLBACK_DATA_0 callback_data)
        {
            using (new Tracer("Reader::Capture_Callback"))
            {
                Fid aFid = null;
                if (callback_data.result.success.Equals(1))
                {
                    // Image bytes are read only when the driver reports success. Otherwise the
                    // event carries a null Fid.
                    aFid = new Fid(PointerUtilities.GetPointerBytes(callback_data.image_data, callback_data.image_size), (int)callback_data.parms.image_fmt, "1.0.0");
                }
                // Copied to a local so a handler removed concurrently cannot cause a null invoke
                // between the check and the call.
                CaptureCallback capCallback = On_Captured;
                if (capCallback != null)
                {
                    capCallback(new CaptureResult((Constants.ResultCode)callback_data.error, callback_data.result.quality, callback_data.result.score, aFid));
                }
            }
        }

        #endregion

        /// <summary>
        /// Cancels a fingerprint capture request from the reader.
        /// </summary>
        /// <returns>The result code. DP_SUCCESS on success, DP_INVALID_DEVICE on error.</returns>
        public Constants.ResultCode CancelCapture()
        {
            using (Tracer t = new Tracer("Reader::CancelCapture"))
            {
                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    return DPUruNet.Constants.ResultCode.DP_INVALID_DEVICE;
                }

                try
                {
                    // Cleared so the next stream read queries the image size again.
                    this.captureSize = 0;
                    return NativeMethods.dpfpdd_cancel(m_handle.DangerousGetHandle());
                }
                catch (global::System.Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    t.Trace(ex.Message);
                    throw new SDKException(DPUruNet.Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        /// <summary>
        /// Starts streaming mode of the reader.
        /// </summary>
        /// <returns>The result code. DP_SUCCESS on success, DP_INVALID_DEVICE on error.</returns>
        public Constants.ResultCode StartStreaming()
        {
            using (Tracer t = new Tracer("Reader::StartStreaming"))
            {
                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    return DPUruNet.Constants.ResultCode.DP_INVALID_DEVICE;
                }

                try
                {
                    return NativeMethods.dpfpdd_start_stream(m_handle.DangerousGetHandle());
                }
                catch (global::System.Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    t.Trace(ex.Message);
                    throw new SDKException(DPUruNet.Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        /// <summary>
        /// Captures the next available fingerprint image from the reader.
        /// </summary>
        /// <remarks>StartStreaming needs to be pre-called.</remarks>
        /// <param name="format">The fingerprint image format of the return fingerprint sample.</param>
        /// <param name="processing">The processing of the fingerprint image.</param>
        /// <param name="resolution">Resolutionr for the image to capture.</param>
        /// <returns>Captured finger image</returns>
        /// <exception cref="DPUruNet.SDKException"></exception>
        public CaptureResult GetStreamImage(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int resolution)
        {
            return GetImage(format, processing, 0, resolution, true);
        }

        /// <summary>
        /// Stops streaming mode of the reader.
        /// </summary>
        /// <returns>The result code. DP_SUCCESS on success, DP_INVALID_DEVICE on error.</returns>
        public Constants.ResultCode StopStreaming()
        {
            using (Tracer t = new Tracer("Reader::StopStreaming"))
            {
                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    return DPUruNet.Constants.ResultCode.DP_INVALID_DEVICE;
                }

                try
                {
                    // Cleared so a later stream session starts with a fresh size query.
                    this.captureSize = 0;
                    return NativeMethods.dpfpdd_stop_stream(m_handle.DangerousGetHandle());
                }
                catch (global::System.Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    t.Trace(ex.Message);
                    throw new SDKException(DPUruNet.Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        /// <summary>
        /// Creates a reader using the ReaderDescription object accessed from the ReaderCollection object.
        /// </summary>
        public Reader()
        {
            //Initialize the callback function
            m_callbackFunction = new NativeMethods.Callback(Capture_Callback);
        }

        /// <summary>
        /// Opens a connection to the reader. Only one caller at a time may call Open on a fingerprint reader.
        /// </summary>
        /// <param name="priority">The priority level of the application.</param>
        /// <returns>The result code. DP_SUCCESS on success, DP_INVALID_PARAMETER  if the Description property is invalid, DP_DEVICE_FAILURE or DP_INVALID_DEVICE  on hardware failures, DP_DEVICE_BUSY if another Open is in progress, DP_DEVICE_UNAVAILABLE if the device is in use by another NorteNor software application, DP_INVALID_PRIORITY if a higher priority setting is required, and DP_BAD_CALLBACK if callback_function is invalid.
        /// This can also return a result code returned from GetDeviceCapabilities.
        /// </returns>
        /// <exception cref="DPUruNet.SDKException"></exception>
        public Constants.ResultCode Open(Constants.CapturePriority priority)
        {
            using (Tracer t = new Tracer("Reader::Open"))
            {
                // Description is set externally before Open; a Reader built without one cannot
                // open.
                if (m_description == null)
                {
                    throw new SDKException(Constants.ResultCode.DP_FAILURE, "Only Reader objects returned from ReaderCollection.GetReaders may be used.");
                }

                // The name is passed to the native open call as a NUL-terminated UTF-8 string in
                // unmanaged memory.
                byte[] nameArray = global::System.Text.Encoding.UTF8.GetBytes(String.Format("{0}\0", m_description.Name));
                IntPtr name = global::System.Runtime.InteropServices.Marshal.AllocHGlobal(nameArray.Length);

                Marshal.Copy(nameArray, 0, name, nameArray.Length);

                Constants.ResultCode result = NativeMethods.DpfpddOpenExt(name, priority, ref m_handle);
                // m_handle is dereferenced before the result is checked, so the native call must
                // leave a handle object even on failure.
                t.Trace("dpfpdd_open_ext called, returned handle " + m_handle.DangerousGetHandle().ToString() + ", result " + result.ToString());

                // The name buffer is needed only for the open call itself.
                Marshal.FreeHGlobal(name);

                try
                {
                    // On failure the handle is released, so the object returns to the not-open
                    // state.
                    if (!result.Equals(Constants.ResultCode.DP_SUCCESS))
                    {
                        //No longer needed.
                        if (m_handle != null)
                        {
                            m_handle.Dispose();
                            m_handle.DangerousSetHandle(IntPtr.Zero);
                            m_handle = null;
                        }
                        return result;
                    }

                    // A reader opened successfully but whose capability query fails keeps its
                    // handle. The query's result code is returned.
                    result = GetDeviceCapabilities();
                    return result;
                }
                catch (global::System.Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    t.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        private Constants.ResultCode GetDeviceCapabilities()
        {
            using (Tracer t = new Tracer("Reader::GetDeviceCapabilities"))
            {
                try
                {
                    //Initalize capability values
                    NativeMethods.DPFPDD_DEV_CAPS deviceCapabilities = new NativeMethods.DPFPDD_DEV_CAPS();
                    //store the size of the struct in the field that is required by the OS specific dpfpdd library
                    deviceCapabilities.size = Marshal.SizeOf(deviceCapabilities);

                    //Get device capabilities from the reader
                    Constants.ResultCode result = NativeMethods.dpfpdd_get_device_capabilities(m_handle.DangerousGetHandle(), ref deviceCapabilities);
                    if (result.Equals(Constants.ResultCode.DP_SUCCESS))
                    {
                        // convert unmanaged array to managed array
                        // Only the first resolution_cnt entries hold resolutions.
                        int[] resolutions = new int[deviceCapabilities.resolution_cnt];
                        for (int i = 0; i < resolutions.Length; i++)
                        {
                            resolutions[i] = deviceCapabilities.resolutions[i];
                        }

                        // Native flags are integers: any nonzero value is true.
                        this.Capabilities = new ReaderCapabilities(((deviceCapabilities.can_capture_image == 0) ? false : true),
                            ((deviceCapabilities.can_stream_image == 0) ? false : true),
                            ((deviceCapabilities.can_extract_features == 0) ? false : true),
                            ((deviceCapabilities.can_match == 0) ? false : true),
                            ((deviceCapabilities.can_identify == 0) ? false : true),
                            ((deviceCapabilities.has_fp_storage == 0) ? false : true),
                            ((deviceCapabilities.has_pwr_mgmt == 0) ? false : true),
                            ((deviceCapabilities.has_calibration == 0) ? false : true),
                            ((deviceCapabilities.piv_compliant == 0) ? false : true),
                            resolutions,
                            deviceCapabilities.indicator_type);
                    }
                    return result;
                }
                catch (global::System.Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    t.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes of the reader object.
        /// </summary>
        public void Dispose()
        {
            using (new Tracer("Reader::Dispose"))
            {
                try
                {
                    //Clear any subscribed events.
                    ClearEvents();

                    if (m_handle != null)
                    {
                        this.m_handle.Dispose();
                        if (m_handle.DangerousGetHandle() != IntPtr.Zero)
                        {
                            m_handle.DangerousSetHandle(IntPtr.Zero);
                        }
                        m_handle = null;
                    }
                }
                catch
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                }
            }
        }

        #endregion

        #region Additional API

        /// <summary>
        /// Starts calibration of the fingerprint reader.
        /// </summary>
        /// <returns>The result code. DP_SUCCESS on success, DP_CALIBRATION_FAILURE or DP_INVALID_DEVICE  on hardware failures, DP_INVALID_DEVICE if the reader is shared or the reader is not open, DP_DEVICE_FAILURE on reader and SDK communication failures, or DP_FAILURE on generic failure.
        /// </returns>
        public Constants.ResultCode Calibrate()
        {
            using (Tracer t = new Tracer("Reader::Calibrate"))
            {
                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    return DPUruNet.Constants.ResultCode.DP_INVALID_DEVICE;
                }

                try
                {
                    Constants.ResultCode result = NativeMethods.dpfpdd_calibrate(m_handle.DangerousGetHandle());
                    t.TraceResult((int)result);
                    return result;
                }
                catch (global::System.Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    t.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        /// <summary>
        /// Retrieves fingerprint detection status from the reader.
        /// </summary>
        /// <returns>The result code. DP_SUCCESS on success, DP_FAILURE on generic failure.</returns>
        public Constants.ResultCode GetStatus()
        {
            using (Tracer t = new Tracer("Reader::GetStatus"))
            {
                Constants.ResultCode result = Constants.ResultCode.DP_SUCCESS;
                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    return DPUruNet.Constants.ResultCode.DP_INVALID_DEVICE;
                }

                try
                {
                    NativeMethods.DPFPDD_DEV_STATUS readerStatus = new NativeMethods.DPFPDD_DEV_STATUS();
                    readerStatus.size = Marshal.SizeOf(readerStatus);
                    result = NativeMethods.dpfpdd_get_device_status(m_handle.DangerousGetHandle(), ref readerStatus);
                    // Status is replaced with the struct's contents even when the native call did
                    // not return DP_SUCCESS.
                    m_status = new ReaderStatus(readerStatus.status, readerStatus.finger_detected, readerStatus.data);
                    t.TraceResult((int)result);
                    return result;
                }
                catch (global::System.Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    t.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        /// <summary>
        /// Resets the fingerprint reader.
        /// </summary>
        /// <returns>The result code. DP_SUCCESS on success, DP_INVALID_DEVICE on error.</returns>
        public Constants.ResultCode Reset()
        {
            using (Tracer t = new Tracer("Reader::Reset"))
            {
                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    return DPUruNet.Constants.ResultCode.DP_INVALID_DEVICE;
                }

                try
                {
                    Constants.ResultCode result = NativeMethods.dpfpdd_reset(m_handle.DangerousGetHandle());
                    t.TraceResult((int)result);
                    return result;
                }
                catch (global::System.Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    t.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        /// <summary>
        /// Configure the maximum allowable indication value for the LED at the beginning of each scan.
        /// </summary>
        /// <param name="id">The identifier of the LED to configure.</param>
        /// <param name="mode">The mode configuration of the LED.</param>
        /// <remarks>Do not call this method again before receiving the OnSnapshot callback or OnReaderDisconnect callback.</remarks>
        /// <returns>The result code. DP_SUCCESS on success, DP_INVALID_PARAMETER  if any provided parameters are invalid, DP_UNSUPPORTED_CAPABILITY if the vendor or hardware does not permit adjusting max indication level for this particular LED, DP_BLE_CONNECTED if a BLE device is connected, and DP_FAILURE for generic failures.</returns>
        public Constants.ResultCode ConfigureLed(Constants.LedId id, Constants.LedMode mode)
        {
            using (Tracer t = new Tracer("Reader::ConfigureLed"))
            {
                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    return DPUruNet.Constants.ResultCode.DP_INVALID_DEVICE;
                }

                try
                {
                    // No context is passed to the native LED configuration call.
                    Constants.ResultCode result = NativeMethods.dpfpdd_led_config(m_handle.DangerousGetHandle(), id, mode, IntPtr.Zero);
                    t.TraceResult((int)result);
                    return result;
                }
                catch (global::System.Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    t.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        /// <summary>
        /// Updates the state of a single LED visible to the user.
        /// </summary>
        /// <param name="id">The LED identifier of the LED to be operated on.</param>
        /// <param name="command">The command which specifies that state the LED should be acted upon. The LED state shall remain as commanded by this function until a subsequent call to this function is made, or the reader object leaves the Open state. For readers with only one LED for scanning, call each for status and hunger urgency, or just use LED_STATUS_* and pass the hunger urgency as applicable.</param>
        /// <remarks> If the LED mode (configured by dpfpdd_led_config with a LED_MODE_* mode), is set to LED_MODE_GREEN, the LED command will be forced to LED_CMD_ON. When the reader object has configured the LEDs using dpfpdd_led_config and with a LED_MODE_* mode of LED_MODE_VENDOR, any call to this function will return DP_DEVICE_BUSY until the end of the current scan operation, as LED state during a given scan is determined by the currently supported NorteNor scanning algorithms.</remarks>
        /// <returns>The result code. DP_SUCCESS on success, DP_INVALID_PARAMETER  if any provided parameters are invalid, DP_UNSUPPORTED_CAPABILITY if the vendor or hardware does not allow this specific LED to be controlled, DP_DEVICE_BUSY if an automatic scan operation is in progress, DP_BLE_CONNECTED if a BLE device is connected, and DP_FAILURE for generic failures.</returns>
        public Constants.ResultCode UpdateLed(Constants.LedId id, Constants.LedCommand command)
        {
            using (Tracer t = new Tracer("Reader::UpdateLed"))
            {
                if (m_handle == null || m_handle.DangerousGetHandle() == IntPtr.Zero)
                {
                    return DPUruNet.Constants.ResultCode.DP_INVALID_DEVICE;
                }

                try
                {
                    Constants.ResultCode result = NativeMethods.dpfpdd_led_ctrl(m_handle.DangerousGetHandle(), id, command);
                    t.TraceResult((int)result);
                    return result;
                }
                catch (global::System.Exception ex)
                {
                    if (m_handle != null)
                    {
                        m_handle.Dispose();
                        m_handle.DangerousSetHandle(IntPtr.Zero);
                        m_handle = null;
                    }
                    t.Trace(ex.Message);
                    throw new SDKException(Constants.ResultCode.DP_FAILURE);
                }
            }
        }

        /// <summary>
        /// Object containing the vendor-private detailed reader description.
        /// </summary>
        public class ReaderDescription
        {
            private string m_serialNumber;
            private string m_name;
            private Constants.ReaderModality m_modality;
            private Constants.ReaderTechnology m_technology;
            private ReaderId m_id;
            private ReaderVersion m_version;

            /// <summary>
            /// The unique serial number of the reader.
            /// </summary>
            public string SerialNumber
            {
                get
                {
                    return m_serialNumber;
                }
            }

            /// <summary>
            /// Vendor-provided simple name.
            /// </summary>
            public string Name
            {
                get
                {
                    return m_name;
                }
            }

            /// <summary>
            /// Provides the kind of modality that is supported by the device.
            /// </summary>
            public Constants.ReaderModality Modality
            {
                get
                {
                    return m_modality;
                }
            }

            /// <summary>
            /// Provides the kind of technology that is used by the device.
            /// </summary>
            public Constants.ReaderTechnology Technology
            {
                get
                {
                    return m_technology;
                }
            }

            /// <summary>
            /// Creates a new ReaderDescription object.
            /// </summary>
            /// <param name="serialNumber">The serial number.</param>
            /// <param name="name">The name.</param>
            /// <param name="modality">The modality.</param>
            /// <param name="technology">The technology.</param>
            /// <param name="id">The id.</param>
            /// <param name="version">The version.</param>
            public ReaderDescription(string serialNumber, string name, Constants.ReaderModality modality, Constants.ReaderTechnology technology, ReaderId id, ReaderVersion version)
            {
                m_serialNumber = serialNumber;
                m_name = name;
                m_modality = modality;
                m_technology = technology;
                this.Id = id;
                this.Version = version;
            }

            /// <summary>
            /// Fingerprint reader's vendor and product identifier.
            /// </summary>
            public ReaderId Id
            {
                get
                {
                    return m_id;
                }
                set
                {
                    m_id = value;
                }
            }

            /// <summary>
            /// Fingerprint reader's version, firmware and hardware revision numbers.
            /// </summary>
            public ReaderVersion Version
            {
                get
                {
                    return m_version;
                }
                set
                {
                    m_version = value;
                }
            }

            /// <summary>
            /// Provides information regarding the vendor and product of the fingerprint reader.
            /// </summary>
            public class ReaderId
            {
                private string m_vendorName;
                private int m_vendorId;
                private string m_productName;
                private int m_productId;

                /// <summary>
                /// Readable name of the fingerprint reader's vendor.
                /// </summary>
                public string VendorName
                {
                    get
                    {
                        return m_vendorName;
                    }
                }

                /// <summary>
                /// ID of the fingerprint reader's vendor.
                /// </summary>
                public int VendorId
                {
                    get
                    {
                        return m_vendorId;
                    }
                }

                /// <summary>
                /// Readable name of the fingerprint reader.
                /// </summary>
                public string ProductName
                {
                    get
                    {
                        return m_productName;
                    }
                }

                /// <summary>
                /// ID of the fingerprint reader.
                /// </summary>
                public int ProductId
                {
                    get
                    {
                        return m_productId;
                    }
                }

                /// <summary>
                /// Creates a new ReaderId instance.
                /// </summary>
                /// <param name="vendorName">Name of the vendor.</param>
                /// <param name="vendorId">The vendor id.</param>
                /// <param name="productName">Name of the product.</param>
                /// <param name="productId">The product id.</param>
                public ReaderId(string vendorName, int vendorId, string productName, int productId)
                {
                    m_vendorName = vendorName;
                    m_vendorId = vendorId;
                    // Assignment order does not matter; the fields are independent.
                    m_productId = productId;
                    m_productName = productName;
                }
            }

            /// <summary>
            /// Provides information about the version and revision numbers of the firmware and hardware of the fingerprint reader.
            /// </summary>
            public class ReaderVersion
            {
                private string m_firmwareVersion;
                private string m_hardwareVersion;

                /// <summary>
                /// Firmware version and revision information.
                /// </summary>
                public string FirmwareVersion
                {
                    get
                    {
                        return m_firmwareVersion;
                    }
                }

                /// <summary>
                /// Hardware version and revision information.
                /// </summary>
                public string HardwareVersion
                {
                    get
                    {
                        return m_hardwareVersion;
                    }
                }

                /// <summary>
                /// Creates a new ReaderVersion instance.
                /// </summary>
                /// <param name="firmwareVersion">The firmware version.</param>
                /// <param name="hardwareVersion">The hardware version.</param>
                public ReaderVersion(string firmwareVersion, string hardwareVersion)
                {
                    m_firmwareVersion = firmwareVersion;
                    m_hardwareVersion = hardwareVersion;
                }
            }
        }

        /// <summary>
        /// The status of a reader (info.status). Describes the reader's transitional state.
        /// </summary>
        public class ReaderStatus
        {
            private Constants.ReaderStatuses m_status;
            /// <summary>
            /// Stored as the native integer; nonzero means a finger is present.
            /// </summary>
            private int m_fingerDetected; //Bool
            private string m_vendorData;

            /// <summary>
            /// Device reporting ready to process tasks.
            /// </summary>
            public Constants.ReaderStatuses Status
            {
                get
                {
                    return m_status;
                }
            }

            /// <summary>
            /// Finger detectionproperty to indicate whether the finger is currently detected on the device.  If readers supports live finger detection this will indicate whether a live finger is present on the sensor. True - A finger is present on the sensor, False - No finger is present on the sensor.
            /// </summary>
            public int FingerDetected
            {
                get
                {
                    return m_fingerDetected;
                }
            }

            /// <summary>
            /// Resource containing vendor specific statistical daa.
            /// </summary>
            public string VendorData
            {
                get
                {
                    return m_vendorData;
                }
            }

            /// <summary>
            /// Creates a new ReaderStatus instance.
            /// </summary>
            /// <param name="status">Device reporting ready to process tasks.</param>
            /// <param name="fingerDetected">Finger detectionproperty to indicate whether the finger is currently detected on the device.  If readers supports live finger detection this will indicate whether a live finger is present on the sensor.</param>
            /// <param name="vendorData">Resource containing vendor specific statistical daa.</param>
            public ReaderStatus(Constants.ReaderStatuses status, int fingerDetected, string vendorData)
            {
                m_status = status;
                m_fingerDetected = fingerDetected;
                m_vendorData = vendorData;
            }
        }

        /// <summary>
        /// The device capabilities. (info.capabilities)
        /// </summary>
        public class ReaderCapabilities
        {
            private bool m_canCapture;
            private bool m_canStream;
            private bool m_extractFeatures;
            private bool m_canMatch;
            private bool m_canIdentify;
            private bool m_hasFingerprintStorage;
            private bool m_hasPowerManagement;
            private bool m_hasCalibration;
            private bool m_PIVCompliant;
            private int[] m_resolutions;
            /// <summary>
            /// Holds the raw native indicator value with no mapping.
            /// </summary>
            private int m_indicatorType;

            /// <summary>
            /// Reader can capture fingerprint images.
            /// </summary>
            public bool CanCapture
            {
                get
                {
                    return m_canCapture;
                }
            }

            /// <summary>
            /// Reader can capture fingerprint images in streaming mode.
            /// </summary>
            public bool CanStream
            {
                get
                {
                    return m_canStream;
                }
            }

            /// <summary>
            /// Reader can extract fingerprint data.
            /// </summary>
            public bool ExtractFeatures
            {
                get
                {
                    return m_extractFeatures;
                }
            }

            /// <summary>
            /// Reader can 1:1 match fingerprint data.
            /// </summary>
            public bool CanMatch
            {
                get
                {
                    return m_canMatch;
                }
            }

            /// <summary>
            /// Reader can 1:N match fingerprint data.
            /// </summary>
            public bool CanIdentify
            {
                get
                {
                    return m_canIdentify;
                }
            }

            /// <summary>
            /// Reader device contains internal storage.
            /// </summary>
            public bool HasFingerprintStorage
            {
                get
                {
                    return m_hasFingerprintStorage;
                }
            }

            /// <summary>
            /// Reader device has power management controls.
            /// </summary>
            public bool HasPowerManagement
            {
                get
                {
                    return m_hasPowerManagement;
                }
            }

            /// <summary>
            /// Reader device needs/supports calibration.
            /// </summary>
            public bool HasCalibration
            {
                get { return m_hasCalibration; }
            }

            /// <summary>
            /// Reader device is PIV compliant.
            /// </summary>
            public bool PIVCompliant
            {
                get { return m_PIVCompliant; }
            }

            /// <summary>
            /// Resolutions of the reader.
            /// </summary>
            public int[] Resolutions
            {
                get { return m_resolutions; }
            }

            /// <summary>
            /// Reader indicator type.
            /// </summary>
            public int IndicatorType
            {
                get { return m_indicatorType; }
            }

            /// <summary>
            /// Creates a new ReaderCapabilities object.
            /// </summary>
            /// <param name="canCapture">Reader can capture fingerprint images.</param>
            /// <param name="canStream">Reader can capture fingerprint images in streaming mode.</param>
            /// <param name="extractFeatures">Reader can extract fingerprint data.</param>
            /// <param name="canMatch">Reader can 1:1 match fingerprint data.</param>
            /// <param name="canIdentify">Reader can 1:N match fingerprint data.</param>
            /// <param name="hasFingerprintStorage">Reader device contains internal storage.</param>
            /// <param name="hasPowerManagement">Reader device has power management controls.</param>
            /// <param name="hasCalibration">Reader device needs/supports calibration.</param>
            /// <param name="PIVCompliant">Reader device is PIV compliant.</param>
            /// <param name="resolutions">Resolutions of the reader.</param>
            /// <param name="indicatorType">Reader indicator type.</param>
            public ReaderCapabilities(bool canCapture, bool canStream, bool extractFeatures, bool canMatch, bool canIdentify,
                bool hasFingerprintStorage, bool hasPowerManagement, bool hasCalibration, bool PIVCompliant, int[] resolutions, int indicatorType)
            {
                m_canCapture = canCapture;
                m_canStream = canStream;
                m_extractFeatures = extractFeatures;
                m_canMatch = canMatch;
                m_canIdentify = canIdentify;
                m_hasFingerprintStorage = hasFingerprintStorage;
                m_hasPowerManagement = hasPowerManagement;
                m_hasCalibration = hasCalibration;

                m_PIVCompliant = PIVCompliant;
                // The array reference is stored as given, and the Resolutions getter hands out
                // that same array.
                m_resolutions = resolutions;
                m_indicatorType = indicatorType;
            }
        }

        #endregion


    }
}
