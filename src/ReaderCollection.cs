using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Text;

namespace DPUruNet
{
    /// <summary>
    /// The fingerprint readers attached to the system. Disposing the collection disposes its readers.
    /// </summary>
    public class ReaderCollection : ReadOnlyCollection<Reader>, IDisposable
    {
        private ReaderCollection(IList<Reader> readers)
            : base(readers)
        {
        }

        /// <summary>
        /// Initializes the reader library and lists the attached readers.
        /// </summary>
        /// <returns>The readers, each with its Description set.</returns>
        /// <exception cref="DPUruNet.SDKException">A native call failed; the exception carries its result code.</exception>
        public static ReaderCollection GetReaders()
        {
            using (Tracer t = new Tracer("ReaderCollection::GetReaders"))
            {
                Constants.ResultCode result = NativeMethods.dpfpdd_init();
                t.TraceResult((int)result);
                if (result != Constants.ResultCode.DP_SUCCESS)
                {
                    throw new SDKException(result);
                }

                // Two phases: the count first, then the entries.
                int count = 0;
                NativeMethods.DPFPDD_DEV_INFO[] infos = null;
                result = NativeMethods.dpfpdd_query_devices(ref count, infos);
                while (result == Constants.ResultCode.DP_MORE_DATA)
                {
                    infos = new NativeMethods.DPFPDD_DEV_INFO[count];
                    for (int i = 0; i < count; i++)
                    {
                        infos[i].size = Marshal.SizeOf(typeof(NativeMethods.DPFPDD_DEV_INFO));
                    }
                    result = NativeMethods.dpfpdd_query_devices(ref count, infos);
                }
                t.TraceResult((int)result);
                if (result != Constants.ResultCode.DP_SUCCESS)
                {
                    throw new SDKException(result);
                }

                List<Reader> readers = new List<Reader>();
                for (int i = 0; i < count; i++)
                {
                    NativeMethods.DPFPDD_DEV_INFO info = infos[i];
                    Reader reader = new Reader();
                    reader.Description = new Reader.ReaderDescription(GetString(info.descr.serial_num), GetString(info.name),
                        (Constants.ReaderModality)info.modality, (Constants.ReaderTechnology)info.technology,
                        new Reader.ReaderDescription.ReaderId(GetString(info.descr.vendor_name), (ushort)info.id.vendor_id,
                            GetString(info.descr.product_name), (ushort)info.id.product_id),
                        new Reader.ReaderDescription.ReaderVersion(GetVersion(info.ver.fw_ver), GetVersion(info.ver.hw_ver)));
                    readers.Add(reader);
                }
                return new ReaderCollection(readers);
            }
        }

        /// <summary>
        /// Decodes a NUL-terminated UTF-8 buffer.
        /// </summary>
        private static string GetString(byte[] bytes)
        {
            int length = Array.IndexOf(bytes, (byte)0);
            return Encoding.UTF8.GetString(bytes, 0, length < 0 ? bytes.Length : length);
        }

        /// <summary>
        /// Formats a version as "major.minor.maintenance".
        /// </summary>
        private static string GetVersion(NativeMethods.DPFPDD_VER_INFO version)
        {
            return String.Format("{0}.{1}.{2}", version.major, version.minor, version.maintenance);
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes the readers and releases the reader library.
        /// </summary>
        public void Dispose()
        {
            using (new Tracer("ReaderCollection::Dispose"))
            {
                foreach (Reader reader in this)
                {
                    reader.Dispose();
                }
                NativeMethods.dpfpdd_exit();
            }
        }

        #endregion
    }
}
