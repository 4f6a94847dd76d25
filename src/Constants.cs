namespace DPUruNet.Constants
{
    /// <summary>
    /// Result codes returned by the library and the native readers and engine.
    /// </summary>
    public enum ResultCode
    {
        /// <summary>The operation completed.</summary>
        DP_SUCCESS = 0,
        /// <summary>Generic failure.</summary>
        DP_FAILURE = 0x05BA000B,
        /// <summary>The buffer is too small; the size needed is returned.</summary>
        DP_MORE_DATA = 0x05BA000D,
        /// <summary>A parameter is invalid.</summary>
        DP_INVALID_PARAMETER = 0x05BA0014,
        /// <summary>The reader handle is not valid or the reader is not open.</summary>
        DP_INVALID_DEVICE = 0x05BA0015,
        /// <summary>Another operation is in progress on the reader.</summary>
        DP_DEVICE_BUSY = 0x05BA001E,
        /// <summary>The reader failed.</summary>
        DP_DEVICE_FAILURE = 0x05BA001F,
        /// <summary>The fingerprint image is invalid.</summary>
        DP_INVALID_FID = 0x05BA0065,
        /// <summary>The image holds too little print to extract features.</summary>
        DP_TOO_SMALL_AREA = 0x05BA0066,
        /// <summary>The fingerprint template is invalid.</summary>
        DP_INVALID_FMD = 0x05BA00C9,
        /// <summary>The enrollment pool holds too few templates.</summary>
        DP_ENROLLMENT_NOT_READY = 0x05BA012F,
        /// <summary>The templates added to the enrollment do not belong together.</summary>
        DP_ENROLLMENT_INVALID_SET = 0x05BA0130,
        /// <summary>The data version is older than the library supports.</summary>
        DP_VERSION_INCOMPATIBILITY = 0x05BA0F01,
        /// <summary>The reader is in use by another application.</summary>
        DP_DEVICE_UNAVAILABLE = 0x05BA0F02,
        /// <summary>A higher priority is required.</summary>
        DP_INVALID_PRIORITY = 0x05BA0F03,
        /// <summary>The callback is invalid.</summary>
        DP_BAD_CALLBACK = 0x05BA0F04,
        /// <summary>Calibration failed.</summary>
        DP_CALIBRATION_FAILURE = 0x05BA0F05,
        /// <summary>The reader does not support the capability.</summary>
        DP_UNSUPPORTED_CAPABILITY = 0x05BA0F06,
        /// <summary>A BLE device is connected.</summary>
        DP_BLE_CONNECTED = 0x05BA0F07,
    }

    /// <summary>
    /// Data formats of fingerprint images and templates.
    /// </summary>
    public static class Formats
    {
        /// <summary>
        /// Fingerprint image formats.
        /// </summary>
        public enum Fid
        {
            /// <summary>ANSI 381-2004 image record.</summary>
            ANSI = 0x001B0401,
            /// <summary>ISO 19794-4:2005 image record.</summary>
            ISO = 0x01010007,
        }

        /// <summary>
        /// Fingerprint template formats.
        /// </summary>
        public enum Fmd
        {
            /// <summary>The engine's own registration template.</summary>
            DP_REGISTRATION = 1,
            /// <summary>The engine's own verification template.</summary>
            DP_VERIFICATION = 2,
            /// <summary>ANSI 378-2004 template.</summary>
            ANSI = 0x001B0001,
            /// <summary>ISO 19794-2:2005 template.</summary>
            ISO = 0x01010001,
        }
    }

    /// <summary>
    /// Quality of a capture (bit flags).
    /// </summary>
    [global::System.Flags]
    public enum CaptureQuality
    {
        /// <summary>A good image was captured.</summary>
        DP_QUALITY_GOOD = 0,
        /// <summary>The capture timed out.</summary>
        DP_QUALITY_TIMED_OUT = 1,
        /// <summary>The capture was canceled.</summary>
        DP_QUALITY_CANCELED = 2,
        /// <summary>No finger was detected.</summary>
        DP_QUALITY_NO_FINGER = 4,
        /// <summary>The reader failed to capture.</summary>
        DP_QUALITY_READER_FAILED = 0x20000000,
    }

    /// <summary>
    /// Image processing applied to a capture.
    /// </summary>
    public enum CaptureProcessing
    {
        /// <summary>The reader's default processing.</summary>
        DP_IMG_PROC_DEFAULT = 0,
    }

    /// <summary>
    /// Priority with which a reader is opened.
    /// </summary>
    public enum CapturePriority
    {
        /// <summary>The reader is shared with other applications.</summary>
        DP_PRIORITY_COOPERATIVE = 2,
        /// <summary>The reader is used by this application alone.</summary>
        DP_PRIORITY_EXCLUSIVE = 4,
    }

    /// <summary>
    /// State of a reader.
    /// </summary>
    public enum ReaderStatuses
    {
        /// <summary>Ready to capture.</summary>
        DP_STATUS_READY = 0,
        /// <summary>An operation is in progress.</summary>
        DP_STATUS_BUSY = 1,
        /// <summary>The reader needs calibration.</summary>
        DP_STATUS_NEED_CALIBRATION = 2,
        /// <summary>The reader failed.</summary>
        DP_STATUS_FAILURE = 3,
    }

    /// <summary>
    /// How a reader's sensor takes the finger.
    /// </summary>
    public enum ReaderModality
    {
        /// <summary>Unknown modality.</summary>
        DP_MODALITY_UNKNOWN = 0,
        /// <summary>Swipe sensor.</summary>
        DP_MODALITY_SWIPE = 1,
        /// <summary>Area sensor.</summary>
        DP_MODALITY_AREA = 2,
    }

    /// <summary>
    /// Sensor technology of a reader.
    /// </summary>
    public enum ReaderTechnology
    {
        /// <summary>Unknown technology.</summary>
        DP_TECHNOLOGY_UNKNOWN = 0,
        /// <summary>Optical sensor.</summary>
        DP_TECHNOLOGY_OPTICAL = 1,
        /// <summary>Capacitive sensor.</summary>
        DP_TECHNOLOGY_CAPACITIVE = 2,
        /// <summary>Thermal sensor.</summary>
        DP_TECHNOLOGY_THERMAL = 3,
        /// <summary>Pressure sensor.</summary>
        DP_TECHNOLOGY_PRESSURE = 4,
    }

    /// <summary>
    /// LEDs of a reader.
    /// </summary>
    public enum LedId
    {
        /// <summary>The main LED.</summary>
        DP_LED_MAIN = 0x01,
        /// <summary>The reject LED.</summary>
        DP_LED_REJECT = 0x04,
        /// <summary>The accept LED.</summary>
        DP_LED_ACCEPT = 0x08,
        /// <summary>The finger detect LED.</summary>
        DP_LED_FINGER_DETECT = 0x10,
        /// <summary>All LEDs.</summary>
        DP_LED_ALL = -1,
    }

    /// <summary>
    /// Who drives an LED.
    /// </summary>
    public enum LedMode
    {
        /// <summary>The reader drives the LED.</summary>
        DP_LED_AUTO = 1,
        /// <summary>The application drives the LED.</summary>
        DP_LED_CLIENT = 2,
    }

    /// <summary>
    /// Commands for an LED.
    /// </summary>
    public enum LedCommand
    {
        /// <summary>Turn the LED off.</summary>
        DP_LED_CMD_OFF = 0,
        /// <summary>Turn the LED on.</summary>
        DP_LED_CMD_ON = 1,
    }

    /// <summary>
    /// Impression types of a fingerprint view, as the standards define them.
    /// </summary>
    public enum ImpressionType
    {
        /// <summary>Live-scan plain.</summary>
        DP_SCAN_LIVE_PLAIN = 0,
        /// <summary>Live-scan rolled.</summary>
        DP_SCAN_LIVE_ROLLED = 1,
        /// <summary>Non-live-scan plain.</summary>
        DP_SCAN_NONLIVE_PLAIN = 2,
        /// <summary>Non-live-scan rolled.</summary>
        DP_SCAN_NONLIVE_ROLLED = 3,
        /// <summary>Swipe.</summary>
        DP_SCAN_SWIPE = 8,
    }

    /// <summary>
    /// Feature extraction and comparison engines.
    /// </summary>
    public enum EngineType
    {
    }
}
