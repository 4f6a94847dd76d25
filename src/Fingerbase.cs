using System;
using System.Xml;

namespace DPUruNet
{
    /// <exclude />
    /// <summary>A base class for building an object that can be serialized
    /// with the XmlTextReader and XmlTextWriter class</summary>
    ///
    /// <description>The Fingerbase class is the base class for building an object
    /// that can be serialized with the XmlTextReader and XmlTextWriter class and
    /// standard .NET Framework serialization techniques.  </description>
    public abstract class Fingerbase
    {
        #region fields

        /// <summary>
        /// Raw fingerprint data as given. Callers share the array, since the constructor and the
        /// Bytes setter store the reference without copying.
        /// </summary>
        protected byte[] m_bytes;
        protected int m_format;
        protected string m_version;
        
        #endregion

        #region Public-Properties

        public byte[] Bytes
        {
            get { return m_bytes; }
            // The setter skips the IsValid check that the constructor applies, so null or empty
            // data can be set after construction.
            set { m_bytes = value; }
        }
        
        ///<value>Current fingerprint version.</value>
        /// <summary>Returns the fingerprint version of this object.</summary>
        /// 
        /// <remarks>The version specifies the NorteNor fingerprint
        /// version.  </remarks> 
        public string Version
        {
            get { return m_version; }
        }
        #endregion

        #region Protected-Internal-Methods
        ///<exception cref="SDKException">An error occurred and the process was aborted.
        ///The ResultCode will contain the error code.</exception>
        internal Fingerbase(byte[] bytes, int format, String version)
        {
            // Validation runs before any field is set, so a failed construction leaves no partly
            // built object.
            Constants.ResultCode ret = IsValid(bytes, format, version);
            if (ret != Constants.ResultCode.DP_SUCCESS)
                throw new SDKException(ret, "Invalid parameters.");

            m_bytes = bytes;
            m_format = format;
            m_version = version;
        }
        #endregion

        #region Protected-Static-Methods

        // Reads data types from a xml file.
        protected static string GetXmlNodeString(XmlNodeList node)
        {
            using (new Tracer("Fingerbase::GetXmlNodeString"))
            {
                // An absent element and an element with empty text both count as invalid input and
                // throw, rather than returning an empty string.
                if (node.Count.Equals(0))
                    throw new SDKException(Constants.ResultCode.DP_INVALID_PARAMETER, "Data is missing the appropriate tags.");

                if (node.Item(0).InnerText.Equals(string.Empty))
                    throw new SDKException(Constants.ResultCode.DP_INVALID_PARAMETER, "Data is missing from the xml tags.");

                return node.Item(0).InnerText;
            }
        }

        // Puts a UFmd object into common xml format.
        protected static string SerializeXml(byte[] bytes, int format, string version)
        {
            using (new Tracer("Fingerbase::SerializeXml"))
            {
                // The output is a declaration plus one Fid root holding Bytes, Format and Version
                // children. Bytes is Base64 text and Format is a decimal integer.
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode docNode;
                docNode = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                xmlDoc.AppendChild(docNode);

                XmlNode fidItem;
                fidItem = xmlDoc.CreateElement("Fid");
                xmlDoc.AppendChild(fidItem);
                // add new data
                XmlNode numbers;
                numbers = xmlDoc.CreateElement("Bytes");
                numbers.InnerText = Convert.ToBase64String(bytes);
                fidItem.AppendChild(numbers);

                XmlNode templateFormat;
                templateFormat = xmlDoc.CreateElement("Format");
                templateFormat.InnerText = format.ToString();
                fidItem.AppendChild(templateFormat);

                XmlNode templateVersion;
                templateVersion = xmlDoc.CreateElement("Version");
                templateVersion.InnerText = version;
                fidItem.AppendChild(templateVersion);

                return xmlDoc.OuterXml;
            }
        }

        // Checks for problems before creating a new Fid instance.
        protected static Constants.ResultCode IsValid(byte[] bytes, int format, string version)
        {
            // && binds tighter than ||, so a format is accepted when it is defined in either the
            // Fid or the Fmd enum.
            if (bytes == null || bytes.Length == 0 || !Enum.IsDefined(typeof(Constants.Formats.Fid), format) && !Enum.IsDefined(typeof(Constants.Formats.Fmd), format))
                return Constants.ResultCode.DP_INVALID_PARAMETER;
            
            // A version is compared part by part with 1.0, so "2.0" and "1.2.10" pass and "0.9.9"
            // does not. A version that does not read as one returns the same code.
            global::System.Version parsed;
            if (string.IsNullOrEmpty(version) || !global::System.Version.TryParse(version.Contains(".") ? version : version + ".0", out parsed) || parsed < new global::System.Version(1, 0))
                return Constants.ResultCode.DP_VERSION_INCOMPATIBILITY;
            
            return Constants.ResultCode.DP_SUCCESS;
        }

        // Converts data from 1, 2 or 4 bytes.
        protected static Int32 readBytes(byte[] bytes, int index, int numbytes)
        {
            // Reads big-endian values. On a little-endian host the bytes are reversed before
            // BitConverter reads them.
            byte[] tmp = null;
            switch (numbytes)
            {
                case 1:
                    // A single byte goes into the high slot of a two-byte array, so after the swap
                    // it is read as a 16-bit value from 0 to 255. For example, 0xC8 gives 200.
                    tmp = new byte[2];
                    global::System.Buffer.BlockCopy(bytes, index, tmp, 1, 1);
                    if (BitConverter.IsLittleEndian)
                        ReverseBytes(tmp);
                    // Two-byte values are read as signed Int16. For example, 0xFF 0xFE gives -2,
                    // not 65534.
                    return BitConverter.ToInt16(tmp, 0);
                case 2:
                    tmp = new byte[2];
                    global::System.Buffer.BlockCopy(bytes, index, tmp, 0, numbytes);
                    if (BitConverter.IsLittleEndian)
                        ReverseBytes(tmp);
                    return BitConverter.ToInt16(tmp, 0);
                case 4:
                    tmp = new byte[4];
                    global::System.Buffer.BlockCopy(bytes, index, tmp, 0, numbytes);
                    if (BitConverter.IsLittleEndian)
                        ReverseBytes(tmp);
                    return BitConverter.ToInt32(tmp, 0);
                default:
                    // Sizes other than 1, 2 or 4 return 0, which cannot be told apart from a
                    // stored zero.
                    return 0;
            }
        }

        // Reverses an array.
        protected static byte[] ReverseBytes(byte[] inArray)
        {
            // Reverses the array in place and returns the same array. An array of length 0 or 1 is
            // left unchanged.
            byte temp;
            int highCtr = inArray.Length - 1;

            for (int ctr = 0; ctr < inArray.Length / 2; ctr++)
            {
                temp = inArray[ctr];
                inArray[ctr] = inArray[highCtr];
                inArray[highCtr] = temp;
                highCtr -= 1;
            }
            return inArray;
        }
        #endregion
    }
}
