using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using DPUruNet.Constants;

namespace DPUruNet
{
    /// <summary>
    /// Fingerprint Image Data class encapsulates a standards based image data byte array.
    /// </summary>
    public class Fid : Fingerbase
    {
        /// <summary>
        /// Collection of data and parameters defining the the fingerprint image data record.
        /// </summary>
        struct DPFJ_Fid_RECORD_PARAMS
        {
            /// <summary>
            /// Record length parameter.
            /// </summary>
            public int record_length;
            /// <summary>
            /// Cbeff parameter.
            /// </summary>
            public int cbeff_id;
            /// <summary>
            /// Capture device identifier parameter.
            /// </summary>
            public int capture_device_id;
            /// <summary>
            /// Acquisition level parameter.
            /// </summary>
            public int acquisition_level;
            /// <summary>
            /// Finger count parameter.
            /// </summary>
            public int finger_cnt;
            /// <summary>
            /// Scale units parameter.
            /// </summary>
            public int scale_units;
            /// <summary>
            /// Scan resolution parameter.
            /// </summary>
            public int scan_res;
            /// <summary>
            /// Image resolution parameter.
            /// </summary>
            public int image_res;
            /// <summary>
            /// Bits per pixel parameter.
            /// </summary>
            public int bpp;
            /// <summary>
            /// Compression flag.
            /// </summary>
            public int compression;
        }

        /// <summary>
        /// Collection of data and parameters defining the the fingerprint image data view.
        /// </summary>
        struct DPFJ_Fid_VIEW_PARAMS
        {
            /// <summary>
            /// Same layout as the view structure in Fiv, but impression_type is kept as a plain int
            /// here.
            /// </summary>
            public int data_length;
            public int finger_position;
            public int view_cnt;
            public int view_number;
            public int quality;
            public int impression_type;
            public int width;
            public int height;
            public byte[] view_data;
        }

        /// <summary>
        /// Structure holding Fingerprint Image record header data details from the SDK.
        /// </summary>
        private DPFJ_Fid_RECORD_PARAMS m_header;
        /// <summary>
        /// Collection of decoded fingerprint image view data.
        /// </summary>
        private IList<Fiv> m_views;

        /// <summary>
        /// Get the fingerprint image data format.
        /// </summary>
        public Constants.Formats.Fid Format { get { return (Constants.Formats.Fid)m_format; } }
        /// <summary>
        /// Get the fingerprint image identifier.
        /// </summary>
        [XmlIgnore]
        public int CbeffId { get { return m_header.cbeff_id; } }
        /// <summary>
        /// Get the fingerprint image resolution.
        /// </summary>
        [XmlIgnore]
        public int Resolution { get { return m_header.scan_res; } }
        /// <summary>
        /// Get the fingerprint image aquisition level.
        /// </summary>
        [XmlIgnore]
        public int AquisitionLevel { get { return m_header.acquisition_level; } }
        /// <summary>
        /// Get the fingerprint image bits per pixel count.
        /// </summary>
        [XmlIgnore]
        public int Bpp { get { return m_header.bpp; } }
        /// <summary>
        /// Get the fingerprint image capture device identifier.
        /// </summary>
        [XmlIgnore]
        public int CaptureDeviceId { get { return m_header.capture_device_id; } }
        /// <summary>
        /// Get the fingerprint image compression flag.
        /// </summary>
        [XmlIgnore]
        public int Compression { get { return m_header.compression; } }
        /// <summary>
        /// Get the number of fingers.
        /// </summary>
        [XmlIgnore]
        public int FingerCount { get { return m_header.finger_cnt; } }
        /// <summary>
        /// Get the fingerprint image image resolution.
        /// </summary>
        [XmlIgnore]
        public int ImageResolution { get { return m_header.image_res; } }
        /// <summary>
        /// Get the scale units flags.
        /// </summary>
        [XmlIgnore]
        public int ScaleUnits { get { return m_header.scale_units; } }
        /// <summary>
        /// Get the fingerprint image scan resolution.
        /// </summary>
        [XmlIgnore]
        public int ScanResolution { get { return m_header.scan_res; } }

        /// <summary>
        /// Get the collection of fingerprint image views with raw image data.
        /// </summary>
        [XmlIgnore]
        public IList<Fiv> Views { get { return m_views; } }

        /// <summary>
        /// Only the ANSI code is tested. Any other format is treated as ISO, with the shorter
        /// 32-byte header.
        /// </summary>
        const int DPFJ_FID_ANSI_381_2004 = (int)Constants.Formats.Fid.ANSI;
        const int DPFJ_Fid_ANSI_381_2004_RECORD_HEADER_LENGTH = 36;
        const int DPFJ_Fid_ISO_19794_4_2005_RECORD_HEADER_LENGTH = 32;
        /// <summary>
        /// Every view begins with a 14-byte header, and data_length counts that header as well.
        /// </summary>
        const int DPFJ_Fid_ANSI_ISO_VIEW_HEADER_LENGTH = 14;

        internal Fid(byte[] bytes, int format, string version)
            : base(bytes, format, version)
        {
            // Unlike Fmd, the constructor parses every format; no format value skips parsing.
            try { 
            m_header = GetHeader(bytes, format);
            m_views = new List<Fiv>();
            LoadViews();
            }            
            catch (Exception) {
                // Parse failures from malformed or short data surface as a general failure without
                // details.
                throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
            }
        }

        /// <summary>
        /// Fingerprint image data view class encapsulating the view properties and raw image data.
        /// </summary>
        public class Fiv
        {
            /// <summary>
            /// Collection of data and parameters defining the the fingerprint image data view.
            /// </summary>
            struct DPFJ_Fid_VIEW_PARAMS
            {
                /// <summary>
                /// Data length parameter.
                /// </summary>
                public int data_length;
                /// <summary>
                /// Finger position parameter.
                /// </summary>
                public int finger_position;
                /// <summary>
                /// View count parameter.
                /// </summary>
                public int view_cnt;
                /// <summary>
                /// View number parameter.
                /// </summary>
                public int view_number;
                /// <summary>
                /// Quality parameter.
                /// </summary>
                public int quality;
                /// <summary>
                /// Impression type parameter.
                /// </summary>
                public ImpressionType impression_type;
                /// <summary>
                /// Width parameter.
                /// </summary>
                public int width;
                /// <summary>
                /// Height parameter.
                /// </summary>
                public int height;
                /// <summary>
                /// View data byte array.
                /// </summary>
                public byte[] view_data;
            }

            /// <summary>
            /// Must equal the outer view header length, because raw pixel data is taken from this
            /// offset.
            /// </summary>
            const int DPFJ_Fid_ANSI_ISO_VIEW_HEADER_LENGTH = 14;

            private DPFJ_Fid_VIEW_PARAMS m_viewHeader;
            /// <summary>
            /// Bits per pixel of the record the view belongs to; the view header has no depth.
            /// </summary>
            private int m_depth;
            /// <summary>
            /// View data byte array.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            private byte[] m_bytes;
            /// <summary>
            /// View raw image byte array.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            private byte[] m_rawImage;

            /// <summary>
            /// Gets the Fiv raw byte array.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            [XmlIgnore]
            public byte[] Bytes { get { return m_bytes; } }

            /// <summary>
            /// Gets the Fiv raw image byte array.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            [XmlIgnore]
            public byte[] RawImage { get { return m_rawImage; } }

            /// <summary>
            /// Gets the Fiv raw image height.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            [XmlIgnore]
            public int Height { get { return m_viewHeader.height; } }
            /// <summary>
            /// Gets the Fiv raw image width.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            [XmlIgnore]
            public int Width { get { return m_viewHeader.width; } }
            /// <summary>
            /// Gets the Fiv raw image depth.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            [XmlIgnore]
            public int Depth { get { return m_depth; } }

            /// <summary>
            /// Gets the Fiv finger position.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            [XmlIgnore]
            public int FingerPosition { get { return m_viewHeader.finger_position; } }
            /// <summary>
            /// Gets the Fiv impression type.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            [XmlIgnore]
            public Constants.ImpressionType ImpressionType { get { return m_viewHeader.impression_type; } }
            /// <summary>
            /// Gets the Fiv view count.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            [XmlIgnore]
            public int ViewCount { get { return m_viewHeader.view_cnt; } }
            /// <summary>
            /// Gets the Fiv view number.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            [XmlIgnore]
            public int ViewNumber { get { return m_viewHeader.view_number; } }

            /// <summary>
            /// View constructor.
            /// </summary>
            /// <param name="bytes">view data byte array</param>
            public Fiv(byte[] bytes)
            {
                m_bytes = bytes;
                m_viewHeader = GetViewHeader(bytes);
                // The header has to be read first, because data_length sets the size of the raw
                // image.
                m_rawImage = GetRawImageData(bytes, m_viewHeader.data_length);
            }

            /// <summary>
            /// View constructor for a view of a record with the given bits per pixel.
            /// </summary>
            /// <param name="bytes">view data byte array</param>
            /// <param name="depth">bits per pixel from the record header</param>
            internal Fiv(byte[] bytes, int depth)
                : this(bytes)
            {
                m_depth = depth;
            }

            /// <summary>
            /// Extracts the view properties from a view.
            /// </summary>
            /// <param name="bytes">fingerprint image data view</param>
            /// <returns>the fingerprint image data view header structure containing the properties</returns>
            private static DPFJ_Fid_VIEW_PARAMS GetViewHeader(byte[] bytes)
            {
                var viewHeader = new DPFJ_Fid_VIEW_PARAMS();

                // The 4-byte length covers the view header as well as the pixels.
                viewHeader.data_length = readBytes(bytes, 0, 4);
                viewHeader.finger_position = readBytes(bytes, 4, 1);
                viewHeader.view_cnt = readBytes(bytes, 5, 1);
                viewHeader.view_number = readBytes(bytes, 6, 1);
                viewHeader.quality = readBytes(bytes, 7, 1);
                viewHeader.impression_type = (Constants.ImpressionType)readBytes(bytes, 8, 1);
                viewHeader.width = readBytes(bytes, 9, 2);
                viewHeader.height = readBytes(bytes, 11, 2);
                // Only the first 14 header bytes are copied into view_data; the rest of the array
                // stays zero.
                viewHeader.view_data = new byte[viewHeader.data_length];
                Buffer.BlockCopy(bytes, 0, viewHeader.view_data, 0, DPFJ_Fid_ANSI_ISO_VIEW_HEADER_LENGTH);
                return viewHeader;
            }

            /// <summary>
            /// Gets the view raw image data from the view byte array.
            /// </summary>
            /// <param name="bytes">fingerprint image data view</param>
            /// <param name="dataLength">fingerprint image data view data length</param>
            /// <returns>the raw image data</returns>
            private static byte[] GetRawImageData(byte[] bytes, int dataLength)
            {
                // A data_length below 14 gives a negative size and throws.
                byte[] rawData = new byte[dataLength - DPFJ_Fid_ANSI_ISO_VIEW_HEADER_LENGTH];
                Buffer.BlockCopy(bytes, DPFJ_Fid_ANSI_ISO_VIEW_HEADER_LENGTH, rawData, 0, rawData.Length);
                return rawData;
            }
        }

        /// <summary>
        /// Loads all views from Fid bytes into collection.
        /// </summary>
        private void LoadViews()
        {
            int offset = 0;

            // CAN CONTAIN ONLY 1 FINGER POSITION
            for (int fingerReadIndex = 0; fingerReadIndex < m_header.finger_cnt; fingerReadIndex++)
            {
                // GET THE FIRST VIEW AND READ ITS HEADER FOR MORE INFORMATION
                offset = GetViewOffset(m_bytes, m_format, 0);
                // The view count is taken from the first view's header and applies to every finger
                // iteration.
                DPFJ_Fid_VIEW_PARAMS viewHeader = GetViewHeader(m_bytes, offset);

                // READ VIEWS
                for (int viewReadIndex = 0; viewReadIndex < viewHeader.view_cnt; viewReadIndex++)
                {
                    offset = GetViewOffset(m_bytes, m_format, viewReadIndex);
                    viewHeader = GetViewHeader(m_bytes, offset);

                    // Each view is copied out whole, header included, because Fiv expects its
                    // bytes to start at the view header.
                    m_views.Add(new Fiv(GetView(m_bytes, offset, viewHeader.data_length), m_header.bpp));
                }
            }
        }

        /// <summary>
        /// Deserialize XML data into a Fid object.
        /// </summary>
        /// <param name="data">Xml data to be deserialized.</param>
        public static Fid DeserializeXml(String data)
        {
            using (Tracer tracer = new Tracer("Fid::DeserializeXml"))
            {
                if (data == null || 0.Equals(data.Length))
                {
                    // Null and empty XML are rejected before any parsing.
                    throw new SDKException(Constants.ResultCode.DP_INVALID_PARAMETER, "Xml is invalid and cannot be deserialized.", null);
                }
                try 
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(data);
                    // The record is stored Base64-encoded in the Bytes element.
                    Byte[] dataBytes = Convert.FromBase64String(GetXmlNodeString(xmlDocument.GetElementsByTagName("Bytes")));
                    int format = Int32.Parse(GetXmlNodeString(xmlDocument.GetElementsByTagName("Format")));
                    string version = GetXmlNodeString(xmlDocument.GetElementsByTagName("Version"));
                    return new Fid(dataBytes, format, version);
                }
                catch(Exception e)
                {
                    tracer.Trace(e.Message);
                    throw new SDKException(Constants.ResultCode.DP_INVALID_PARAMETER, e.Message, e);
                }
            }
        }

        /// <summary>
        /// Serialize Fid object data to XML.
        /// </summary>
        /// <param name="obj">The Fid object to be Serialized.</param>
        public static string SerializeXml(Fid obj)
        {
            using (Tracer tracer = new Tracer("Fid::SerializeXml"))
            {
                try
                {
                    // A null argument ends up as an invalid-parameter error.
                    return SerializeXml(obj.Bytes, (int)obj.Format, obj.Version);
                }
                catch (Exception e)
                {
                    tracer.Trace(e.Message);
                    throw new SDKException(Constants.ResultCode.DP_INVALID_PARAMETER, e.Message, e);
                }
            }
        }

        /// <summary>
        /// Gets fingerprint image data view.
        /// </summary>
        /// <param name="bytes">fingerprint image data</param>
        /// <param name="offset">offset located at the beginning of the view</param>
        /// <param name="dataLength">length of the data section on the view</param>
        /// <returns>fingerprint image data view byte array</returns>
        private static byte[] GetView(byte[] bytes, int offset, int dataLength)
        {
            byte[] viewBytes = new byte[(dataLength)];
            // Throws if offset + dataLength runs past the end of the record.
            Buffer.BlockCopy(bytes, offset, viewBytes, 0, dataLength);
            return viewBytes;
        }

        /// <summary>
        /// Extracts the view properties from a view.
        /// </summary>
        /// <param name="bytes">fingerprint image data</param>
        /// <param name="offset">offset located at the beginning of the view</param>
        /// <returns>the fingerprint image data view header structure containing the properties</returns>
        private static DPFJ_Fid_VIEW_PARAMS GetViewHeader(byte[] bytes, int offset)
        {
            var viewHeader = new DPFJ_Fid_VIEW_PARAMS();

            viewHeader.data_length = readBytes(bytes, offset, 4);
            viewHeader.finger_position = readBytes(bytes, (offset + 4), 1);
            viewHeader.view_cnt = readBytes(bytes, (offset + 5), 1);
            viewHeader.view_number = readBytes(bytes, (offset + 6), 1);
            viewHeader.quality = readBytes(bytes, (offset + 7), 1);
            viewHeader.impression_type = readBytes(bytes, (offset + 8), 1);
            viewHeader.width = readBytes(bytes, (offset + 9), 2);
            viewHeader.height = readBytes(bytes, (offset + 11), 2);
            viewHeader.view_data = new byte[viewHeader.data_length];
            // Pixel data is copied starting after the 14-byte view header.
            Buffer.BlockCopy(bytes, offset + DPFJ_Fid_ANSI_ISO_VIEW_HEADER_LENGTH,
                viewHeader.view_data, 0, viewHeader.data_length - DPFJ_Fid_ANSI_ISO_VIEW_HEADER_LENGTH);

            return viewHeader;
        }

        /// <summary>
        /// Extracts the first view offset from the fingerprint image data byte array.
        /// </summary>
        /// <param name="bytes">fingerprint image data byte array</param>
        /// <param name="index">index of the view</param>
        /// <returns>the index with the offset to the first view, excluding the header</returns>
        private static int GetViewOffset(byte[] bytes, int format, int index)
        {
            // The record length is read at byte 10 for both ANSI and ISO.
            int record_length = readBytes(bytes, 10, 4);

            int offset = (DPFJ_FID_ANSI_381_2004 == format) ? 
                DPFJ_Fid_ANSI_381_2004_RECORD_HEADER_LENGTH : DPFJ_Fid_ISO_19794_4_2005_RECORD_HEADER_LENGTH;
            for (int i = 0; i < index; i++)
            {
                if (offset >= record_length)
                {
                    break;
                }
                // Each view's 4-byte length is its full size, so adding it moves to the start of
                // the next view.
                offset += readBytes(bytes, offset, 4);
            }
            // An offset past the record end is returned as 0, which points back at the record
            // header.
            if (offset >= record_length)
            {
                return 0;
            }
            return offset;
        }

        /// <summary>
        /// Extracts the header properties from a fingerprint image data bytes.
        /// </summary>
        /// <param name="bytes">fingerprint image data byte array</param>
        /// <returns>the fingerprint image data record header object extracted from bytes</returns>
        private static DPFJ_Fid_RECORD_PARAMS GetHeader(byte[] bytes, int format)
        {
            var recordHeader = new DPFJ_Fid_RECORD_PARAMS();

            recordHeader.record_length = readBytes(bytes, 10, 4);
            // For ANSI, fields after the CBEFF id shift by the 4 extra header bytes (36 − 32).
            int anOffset = (DPFJ_FID_ANSI_381_2004 == format) ?
                DPFJ_Fid_ANSI_381_2004_RECORD_HEADER_LENGTH - DPFJ_Fid_ISO_19794_4_2005_RECORD_HEADER_LENGTH : 0;
            // Only ANSI records carry a CBEFF id; ISO records report 0.
            recordHeader.cbeff_id = (DPFJ_FID_ANSI_381_2004 == format) ? readBytes(bytes, 14, 4): 0;
            recordHeader.capture_device_id = readBytes(bytes, 14 + anOffset, 2);
            recordHeader.acquisition_level = readBytes(bytes, 16 + anOffset, 2);
            recordHeader.finger_cnt = readBytes(bytes, 18 + anOffset, 1);
            recordHeader.scale_units = readBytes(bytes, 19 + anOffset, 1);
            recordHeader.scan_res = readBytes(bytes, 20 + anOffset, 2);
            // The image resolution is read 4 bytes after the scan resolution, skipping the 2-byte
            // field between them.
            recordHeader.image_res = readBytes(bytes, 24 + anOffset, 2);
            recordHeader.bpp = readBytes(bytes, 28 + anOffset, 1);
            recordHeader.compression = readBytes(bytes, 29 + anOffset, 1);
            return recordHeader;
        }

        /// <summary>
        /// Gets the header array from fingerprint image data bytes.
        /// </summary>
        /// <param name="bytes">fingerprint image data byte array</param>
        /// <returns>the fingerprint image data record header object extracted from bytes</returns>
        private static byte[] GetHeaderBytes(byte[] bytes, int format)
        {
            // HEADER ARRAY
            byte[] recordBytes = new byte[(DPFJ_FID_ANSI_381_2004 == format)? 
                DPFJ_Fid_ANSI_381_2004_RECORD_HEADER_LENGTH : DPFJ_Fid_ISO_19794_4_2005_RECORD_HEADER_LENGTH];
            // The header size follows the same ANSI-or-ISO rule as GetViewOffset.
            Buffer.BlockCopy(bytes, 0, recordBytes, 0, recordBytes.Length);
            return recordBytes;
        }
    }
}
