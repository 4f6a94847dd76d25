using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using DPUruNet.Constants;

namespace DPUruNet
{
    /// <summary>
    /// Fingerprint Minutiae Data class encapsulates a standards based minutiae data byte array.
    /// </summary>
    public class Fmd : Fingerbase
    {
        /// <summary>
        /// Structure holding Fingerprint Minutiae record header data details from the SDK.
        /// </summary>
        private DPFJ_Fmd_RECORD_PARAMS m_header;
        /// <summary>
        /// Collection of decoded fingerprint image view data.
        /// </summary>
        private IList<Fmv> m_views;

        /// <summary>
        /// Get the fingerprint minutiae data format.
        /// </summary>
        public Constants.Formats.Fmd Format { get { return (Constants.Formats.Fmd)m_format; } }
        /// <summary>
        /// Get the fingerprint minutiae data width.
        /// </summary>
        /// <remarks>
        /// Meaningful only for Fmd format ISO.
        /// </remarks>
        [XmlIgnore]
        public int Width { get { return m_header.width; } }

        /// <summary>
        /// Get the number of views in the fingerprint minutiae data.
        /// </summary>
        [XmlIgnore]
        public int ViewCount { get { return m_header.view_cnt; } }
        /// <summary>
        /// Get the fingerprint minutiae data height.
        /// </summary>
        /// <remarks>
        /// Meaningful only for Fmd format ISO.
        /// </remarks>
        [XmlIgnore]
        public int Height { get { return m_header.height; } }

        /// <summary>
        /// Get the sensor device identifier.
        /// </summary>
        [XmlIgnore]
        public int CaptureEquipmentIds { get { return m_header.capture_equipment_id; } }
        /// <summary>
        /// Get the sensor compliance to the stated device identifier.
        /// </summary>
        [XmlIgnore]
        public int CaptureEquipmentComp { get { return m_header.capture_equipment_comp; } }
        /// <summary>
        /// Get the collection of fingerprint image views with raw image data.
        /// </summary>
        [XmlIgnore]
        public IList<Fmv> Views { get { return m_views; } }

        /// <summary>
        /// Constructor for Fmd
        /// </summary>
        /// <param name="bytes">byte array representing fingerprint minutiae data</param>
        /// <param name="format">return format type</param>
        /// <param name="version">data version</param>
        public Fmd(byte[] bytes, int format, string version) 
            : base(bytes, format, version)
        {
            // Format values up to DP_VERIFICATION skip header and view parsing, so Views stays null
            // and the header properties all read zero for such records.
            try { 
            if (format > (int)Constants.Formats.Fmd.DP_VERIFICATION)
            {
                m_header = GetHeader(bytes, format);
                m_views = new List<Fmv>();
                LoadViews();
            }
            }            
            catch (Exception) {
                // Any parse error, such as an index running past the end of a short or truncated
                // byte array, is reported as a general failure with no inner exception.
                throw new SDKException(Constants.ResultCode.DP_FAILURE, String.Empty, null);
            }
        }

        /// <summary>
        /// Deserialize XML data into a Fmd object.
        /// </summary>
        /// <param name="data">Xml data to be deserialized.</param>
        public static Fmd DeserializeXml(String data)
        {
            using (Tracer tracer = new Tracer("Fmd::DeserializeXml"))
            {
                // Null and empty input are rejected before parsing so that the XML loader never
                // sees them.
                if (data == null || 0.Equals(data.Length))
                {
                    throw new SDKException(Constants.ResultCode.DP_INVALID_PARAMETER, "Xml is invalid and cannot be deserialized.", null);
                }
                try
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(data);
                    // The Bytes element holds the record as Base64; invalid Base64 throws here and
                    // is rethrown as an invalid-parameter error.
                    Byte[] dataBytes = Convert.FromBase64String(GetXmlNodeString(xmlDocument.GetElementsByTagName("Bytes")));
                    int format = Int32.Parse(GetXmlNodeString(xmlDocument.GetElementsByTagName("Format")));
                    string version = GetXmlNodeString(xmlDocument.GetElementsByTagName("Version"));
                    // The constructor re-parses the header and views, so malformed record bytes
                    // also fail at this point.
                    return new Fmd(dataBytes, format, version);
                }
                catch (Exception e)
                {
                    tracer.Trace(e.Message);
                    throw new SDKException(Constants.ResultCode.DP_INVALID_PARAMETER, e.Message, e);
                }
            }
        }

        /// <summary>
        /// Serialize Fmd object data to XML.
        /// </summary>
        /// <param name="obj">The Fmd object to be Serialized.</param>
        public static string SerializeXml(Fmd obj)
        {
            using (Tracer tracer = new Tracer("Fmd::SerializeXml"))
            {
                try
                {
                    // A null object throws here, and the error is reported as an invalid
                    // parameter.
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
        /// Loads all views from Fmd bytes into collection.
        /// </summary>
        private void LoadViews()
        {
            int offset = 0;

            // The number of views comes from a single byte in the record header, so it is between
            // 0 and 255.
            for (int viewIndex = 0; viewIndex < m_header.view_cnt; viewIndex++)
            {
                // Each view's offset is recomputed from the start of the record, so loading n
                // views walks the earlier views about n²/2 times in total.
                offset = GetViewOffset(m_bytes, m_format, viewIndex);
                DPFJ_Fmd_VIEW_PARAMS tmpViewHeader = GetViewHeader(m_bytes, m_format, offset);

                // The copied view includes the 2-byte extended block length field. Its size is 4 +
                // 6 × minutiae + ext + 2, so 10 minutiae and no extended data give 66 bytes.
                m_views.Add(new Fmd.Fmv(GetView(m_bytes,
                    offset,
                    tmpViewHeader.minutia_cnt,
                    tmpViewHeader.ext_block_length)));
            }
        }

        /// <summary>
        /// Format codes compared against the format argument; they pick which header layout is
        /// used.
        /// </summary>
        const int DPFJ_FMD_ANSI_378_2004 = (int)Constants.Formats.Fmd.ANSI;
        const int DPFJ_FMD_ISO_19794_2_2005 = (int)Constants.Formats.Fmd.ISO;
        /// <summary>
        /// The ANSI record header is 2 bytes longer than the ISO one because its record length
        /// field is shorter and it carries a CBEFF id.
        /// </summary>
        private static int DPFJ_Fmd_ANSI_378_2004_RECORD_HEADER_LENGTH = 26;
        private static int DPFJ_Fmd_ISO_19794_2_2005_RECORD_HEADER_LENGTH = 24;

        private static int DPFJ_Fmd_ANSI_ISO_VIEW_HEADER_LENGTH = 4;
        /// <summary>
        /// Each minutia takes 6 bytes, and the view header before the minutiae takes 4 bytes.
        /// </summary>
        private static int DPFJ_Fmd_ANSI_ISO_MINUTIA_LENGTH = 6;

        /// <summary>
        /// Collection of data and parameters defining the the fingerprint minutiae data record.
        /// </summary>
        struct DPFJ_Fmd_RECORD_PARAMS
        {
            public int record_length;
            public int cbeff_id;
            public int capture_equipment_comp;
            public int capture_equipment_id;
            public int width;
            public int height;
            public int resolution;
            public int view_cnt;
        }
        /// <summary>
        /// Collection of data and parameters defining the the fingerprint minutiae data view.
        /// </summary>
        struct DPFJ_Fmd_VIEW_PARAMS
        {
            public int finger_position;
            public int view_number;
            public int impression_type;
            public int quality;
            public int minutia_cnt;
            public int ext_block_length;
            public byte[] ext_block;
        }
        public class Fmv
        {
            /// <summary>
            /// Collection of data and parameters defining the the fingerprint minutiae data view.
            /// </summary>
            struct DPFJ_Fmd_VIEW_PARAMS
            {
                public int finger_position;
                public int view_number;
                public int impression_type;
                public int quality;
                public int minutia_cnt;
                public int ext_block_length;
                public byte[] ext_block;
            }
            /// <summary>
            /// Fingerprint scan types as defined in the standards.
            /// </summary>
            enum DPFJ_SCAN_TYPE
            {
                DPFJ_SCAN_LIVE_PLAIN = 0x00,
                DPFJ_SCAN_LIVE_ROLLED = 0x01,
                DPFJ_SCAN_NONLIVE_PLAIN = 0x02,
                DPFJ_SCAN_NONLIVE_ROLLED = 0x03,
                DPFJ_SCAN_SWIPE = 0x08,
            }

            private static int DPFJ_Fmd_ANSI_ISO_VIEW_HEADER_LENGTH = 4;
            private static int DPFJ_Fmd_ANSI_ISO_MINUTIA_LENGTH = 6;

            private DPFJ_Fmd_VIEW_PARAMS m_viewHeader;
            /// <summary>
            /// View data byte array.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            private byte[] m_bytes;

            /// <summary>
            /// Gets the Fmv raw byte array.
            /// </summary>
            /// <remarks>The use of this property is prohibited.</remarks>
            [XmlIgnore]
            public byte[] Bytes { get { return m_bytes; } }

            /// <summary>
            /// Get the finger position.
            /// </summary>
            [XmlIgnore]
            public int FingerPosition { get { return m_viewHeader.finger_position; } }
            /// <summary>
            /// Get the number of minutiae points.
            /// </summary>
            [XmlIgnore]
            public int MinutiaeCount { get { return m_viewHeader.minutia_cnt; } }
            /// <summary>
            /// Get the finger image view quality.
            /// </summary>
            [XmlIgnore]
            public int Quality { get { return m_viewHeader.quality; } }
            /// <summary>
            /// Get the finger image view number.
            /// </summary>
            [XmlIgnore]
            public int ViewNumber { get { return m_viewHeader.view_number; } }

            /// <summary>
            /// The bytes must start at a view header and hold the whole view up to and past the
            /// extended block, or the header read goes out of range.
            /// </summary>
            internal Fmv(byte[] bytes)
            {
                m_viewHeader = GetViewHeader(bytes);
                m_bytes = bytes;
            }

            /// <summary>
            /// Extracts the view properties from a view.
            /// </summary>
            /// <param name="bytes">fingerprint minutiae data view</param>
            /// <returns></returns>
            private static DPFJ_Fmd_VIEW_PARAMS GetViewHeader(byte[] bytes)
            {
                var viewHeader = new DPFJ_Fmd_VIEW_PARAMS();
                viewHeader.finger_position = readBytes(bytes, 0, 1);
                // The view number is the high nibble and the impression type is the low nibble of
                // the same byte. For 0x21 that gives view 2 and impression type 1.
                viewHeader.view_number = (readBytes(bytes, 1, 1) >> 4) & 0xf;
                viewHeader.impression_type = readBytes(bytes, 1, 1) & 0xf;
                viewHeader.quality = readBytes(bytes, 2, 1);
                viewHeader.minutia_cnt = readBytes(bytes, 3, 1);
                // The 2-byte extended block length sits directly after the minutiae. With 3
                // minutiae it is read at offset 4 + 18 = 22.
                viewHeader.ext_block_length =
                    readBytes(bytes, (DPFJ_Fmd_ANSI_ISO_VIEW_HEADER_LENGTH + (viewHeader.minutia_cnt * DPFJ_Fmd_ANSI_ISO_MINUTIA_LENGTH)), 2);
                viewHeader.ext_block = new byte[viewHeader.ext_block_length];
                // The extended block data starts after its 2-byte length field.
                Buffer.BlockCopy(bytes, DPFJ_Fmd_ANSI_ISO_VIEW_HEADER_LENGTH + (viewHeader.minutia_cnt * DPFJ_Fmd_ANSI_ISO_MINUTIA_LENGTH) + 2,
                    viewHeader.ext_block, 0, viewHeader.ext_block_length);
                return viewHeader;
            }

            /// <summary>
            /// Gets fingerprint minutiae data view.
            /// </summary>
            /// <param name="bytes">fingerprint minutiae data view</param>
            /// <param name="minutiaeCount">number of minutiae in the view</param>
            /// <param name="extBlockLength">length of the extended data block of the view</param>
            /// <returns>fingerprint minutiae data view byte array</returns>
            private static byte[] GetViewData(byte[] bytes, int minutiaeCount, int extBlockLength)
            {
                // This size leaves out the 2-byte extended length field that GetView includes.
                byte[] viewBytes = new byte[(DPFJ_Fmd_ANSI_ISO_VIEW_HEADER_LENGTH +
                    (minutiaeCount * DPFJ_Fmd_ANSI_ISO_MINUTIA_LENGTH) +
                    extBlockLength)];
                Buffer.BlockCopy(bytes, 0, viewBytes, 0, viewBytes.Length);
                return viewBytes;
            }
        }

        /// <summary>
        /// Finds the minutia view header in the bytes array for the specified format.
        /// </summary>
        /// <param name="bytes">Fingerprint minutiae data byte array</param>
        /// <param name="format">Format Type</param>
        /// <param name="offset">offset for minutiae view</param>
        /// <returns></returns>
        private static DPFJ_Fmd_VIEW_PARAMS GetViewHeader(byte[] bytes, int format, int offset)
        {
            var viewHeader = new DPFJ_Fmd_VIEW_PARAMS();

            // All fields below are read relative to the start of the view within the whole record.

            viewHeader.finger_position = readBytes(bytes, offset, 1);
            viewHeader.view_number = (readBytes(bytes, (offset + 1), 1) >> 4) & 0xf;
            viewHeader.impression_type = readBytes(bytes, (offset + 1), 1) & 0xf;
            viewHeader.quality = readBytes(bytes, (offset + 2), 1);
            viewHeader.minutia_cnt = readBytes(bytes, (offset + 3), 1);
            viewHeader.ext_block_length = 
                readBytes(bytes, (offset + DPFJ_Fmd_ANSI_ISO_VIEW_HEADER_LENGTH + (viewHeader.minutia_cnt * DPFJ_Fmd_ANSI_ISO_MINUTIA_LENGTH)), 2);
            viewHeader.ext_block = new byte[viewHeader.ext_block_length];
            Buffer.BlockCopy(bytes, offset + DPFJ_Fmd_ANSI_ISO_VIEW_HEADER_LENGTH + (viewHeader.minutia_cnt * DPFJ_Fmd_ANSI_ISO_MINUTIA_LENGTH) + 2, 
                viewHeader.ext_block, 0, viewHeader.ext_block_length);
            return viewHeader;
        }

        /// <summary>
        /// Gets fingerprint minutiae data view.
        /// </summary>
        /// <param name="bytes">fingerprint minutiae data</param>
        /// <param name="offset">offset located at the beginning of the view</param>
        /// <param name="minutiaeCount">number of minutiae in the view</param>
        /// <param name="extBlockLength">length of the extended data block of the view</param>
        /// <returns>fingerprint minutiae data view byte array</returns>
        private static byte[] GetView(byte[] bytes, int offset, int minutiaeCount, int extBlockLength)
        {
            byte[] viewBytes = new byte[(DPFJ_Fmd_ANSI_ISO_VIEW_HEADER_LENGTH + 
                (minutiaeCount * DPFJ_Fmd_ANSI_ISO_MINUTIA_LENGTH) +
                extBlockLength + 
                (2))];
            Buffer.BlockCopy(bytes, offset, viewBytes, 0, viewBytes.Length);
            return viewBytes;
        }

        /// <summary>
        /// Gets the first view offset (excluding header data).
        /// </summary>
        /// <param name="bytes">fingerprint minutiae data byte array</param>
        /// <param name="index">view index</param>
        /// <returns>offset to the first view</returns>
        private static int GetViewOffset(byte[] bytes, int format, int index)
        {
            DPFJ_Fmd_RECORD_PARAMS recordHeader = GetHeader(bytes, format);
            // Asking for an index past the view count returns 0, which is not a valid view
            // position.
            if (index >= recordHeader.view_cnt){
            return 0;
            }
            int viewOffset = DPFJ_Fmd_ISO_19794_2_2005_RECORD_HEADER_LENGTH;
            if (DPFJ_FMD_ANSI_378_2004 == format){
            viewOffset = DPFJ_Fmd_ANSI_378_2004_RECORD_HEADER_LENGTH;
                //large data extension
                if (recordHeader.record_length > ushort.MaxValue)
                {
                    viewOffset += 4;
                }
            }
            int i;
            for (i = 0; i < index; i++)
            {
                // Stop walking if the offset reaches the end of the record, so corrupt lengths
                // cannot run forever.
                if (viewOffset >= recordHeader.record_length)
                {
                    break;
                }
                // Skip the view header and the minutiae, using the minutiae count byte at offset 3
                // of the view.
                viewOffset += (readBytes(bytes, (viewOffset + 3), 1) * DPFJ_Fmd_ANSI_ISO_MINUTIA_LENGTH) +
                    DPFJ_Fmd_ANSI_ISO_VIEW_HEADER_LENGTH;
                // Skip the extended block plus its 2-byte length field, which is read at the
                // position just reached.
                viewOffset += readBytes(bytes, viewOffset, 2) + (2);
            }
            // An offset at or past the record end is reported as 0 to mean that no view was found.
            if (viewOffset >= recordHeader.record_length)
            {
                return 0;
            }
            return viewOffset;
        }

        /// <summary>
        /// Extracts the record header properties from a fingerprint minutiae data bytes.
        /// </summary>
        /// <param name="bytes">fingerprint minutiae data byte array</param>
        /// <returns>the fingerprint minutiae data record header object extracted from bytes</returns>
        private static DPFJ_Fmd_RECORD_PARAMS GetHeader(byte[] bytes, int format)
        {
            var recordHeader = new DPFJ_Fmd_RECORD_PARAMS();

            int anOffset = 0;
            if (DPFJ_FMD_ANSI_378_2004 == format)
            {
                //large data extension  
                recordHeader.record_length = readBytes(bytes, 8, 2);
                recordHeader.cbeff_id = readBytes(bytes, 10, 4);
                anOffset = 2;
                // A zero 2-byte length marks the ANSI large-record form. The length then moves to
                // a 4-byte field and every later field shifts by 4 more bytes (anOffset goes from
                // 2 to 6).
                if (0 == recordHeader.record_length) //large data extension check
                {
                    recordHeader.record_length = readBytes(bytes, 10, 4);
                    recordHeader.cbeff_id = readBytes(bytes, 14, 4);
                    anOffset = 6;
                }
            }
            else if (DPFJ_FMD_ISO_19794_2_2005 == format)
            {
                recordHeader.record_length = readBytes(bytes, 8, 4);
                recordHeader.cbeff_id = 0;
            }
            else
            {
                // Unknown formats return a header of all zeros, so the view count is 0 and no
                // views are loaded.
                return recordHeader; //invalid format
            }
            // The compliance value is the high nibble of the first equipment byte and is kept
            // unshifted, so a byte of 0x80 gives 0x80, not 8.
            recordHeader.capture_equipment_comp = ((readBytes(bytes, 12 + anOffset, 1) & 0xf0));
            // The equipment id is the low 12 bits of the same 2-byte field that holds the
            // compliance nibble.
            recordHeader.capture_equipment_id = ((readBytes(bytes, 12 + anOffset, 2)) & 0xfff);
            recordHeader.width = (readBytes(bytes, 14 + anOffset, 2));
            recordHeader.height = (readBytes(bytes, 16 + anOffset, 2));
            recordHeader.resolution = (readBytes(bytes, 18 + anOffset, 2));
            recordHeader.view_cnt = readBytes(bytes, 22 + anOffset, 1);
            return recordHeader;
        }
    }

}
