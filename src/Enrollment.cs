using System;
using System.Collections.Generic;
using DPUruNet.Constants;
using System.Runtime.InteropServices;

namespace DPUruNet
{
    /// <summary>
    /// Static class encapsulating the enrolling finger methods.
    /// </summary>
    public static class Enrollment
    {
        /// <summary>
        /// Creates an enrollment fingerprint minutiae data from a collection of fingerprint minutiae data.
        /// </summary>
        /// <param name="format">minutiae data format of the enrollment data</param>
        /// <param name="gallery">fingerprint minutiae data to enroll</param>
        /// <returns>the result code and the enrollment minutiae data</returns>
        public static DataResult<Fmd> CreateEnrollmentFmd(Constants.Formats.Fmd format, IEnumerable<Fmd> gallery) 
        {
            using(Tracer tracer = new Tracer("Enrollment::CreateEnrollmentFmd"))
            {
                if (gallery == null)
	            {
                    // A null gallery returns an invalid-parameter result without starting a native
                    // enrollment session.
                    return new DataResult<Fmd>(ResultCode.DP_INVALID_PARAMETER, null);
	            }

                ResultCode rc = ResultCode.DP_FAILURE;
                ResultCode rc2 = ResultCode.DP_FAILURE;
                Fmd outFmd = null;

                try
                {
                    // The native library directory is set before the first native call.
                    NativeMethods.SetDllDirectory();    
                    //create enrollment set
                    rc = NativeMethods.dpfj_start_enrollment(format);
                    //verify if there was any problem in the creating the set
                    if (!rc.Equals(ResultCode.DP_SUCCESS))
	                {
                        return new DataResult<Fmd>(rc, outFmd);
	                }
                    //add Fmds to enroll
                    foreach (Fmd fmd in gallery)
                    {
                        //marshal value to unmanaged
                        IntPtr fmdPtr = PointerUtilities.GetDataIntPtr(fmd.Bytes);
                        // The unmanaged copy is freed after each add, even if the call throws.
                        try
                        {
                            //try to add fmd to enrollment set
                            rc2 = NativeMethods.dpfj_add_to_enrollment(fmd.Format, fmdPtr, fmd.Bytes.Length, 0);
                            //trace the result
                            tracer.TraceResult((int)rc2);
                        }
                        catch (Exception e)
                        {
                            //trace failure and exception details
                            tracer.Trace(e.Message);
                            throw new SDKException(ResultCode.DP_FAILURE, String.Empty, null);
                        }
                        finally
                        {
                            //free the pointer out of memory
                            Marshal.FreeHGlobal(fmdPtr);
                        }
                        //verify if Fmd was added to enrollment set successfully
                        if (!rc2.Equals(ResultCode.DP_MORE_DATA))
                        {
                            //Fmd was not added to set, stop if successfull add otherwise
                            if (rc2.Equals(ResultCode.DP_SUCCESS))
                            {
                                break;
                            }
                            else
                            {
                                if (rc2.Equals(ResultCode.DP_ENROLLMENT_INVALID_SET))
                                {
                                    return new DataResult<Fmd>(rc2, outFmd);
                                }
                            }
                        } 
                    }
                    //verify if set was added to successfully
                    if (rc.Equals(ResultCode.DP_SUCCESS))
                    {
                        //create a pointer for outFMD
                        IntPtr outFmdPtr = IntPtr.Zero;
                        try
                        {
                            int outFmdLength = 0;
                            //create out fmd
                            rc2 = NativeMethods.dpfj_create_enrollment_fmd(outFmdPtr, ref outFmdLength);
                            //verify outFmd pointed created successfully
                            if (rc2.Equals(ResultCode.DP_MORE_DATA) && outFmdLength > 0)
                            {
                                //initialize pointer with correct length
                                outFmdPtr = PointerUtilities.GetEmptyDataIntPtr(outFmdLength);
                                //attempt to create out fmd again
                                rc2 = NativeMethods.dpfj_create_enrollment_fmd(outFmdPtr, ref outFmdLength);
                            }
                            //trace the result
                            tracer.TraceResult((int)rc2);
                            //verify if process was successful
                            if (!rc2.Equals(ResultCode.DP_SUCCESS))
                            {
                                // If too few samples were added, the native result code is
                                // returned with a null template.
                                return new DataResult<Fmd>(rc2, outFmd);
                            }

                            //convert pointer to bytes
                            byte[] outFmdBytes = PointerUtilities.GetPointerBytes(outFmdPtr, outFmdLength);
                            if (outFmdBytes != null && outFmdBytes.Length > 0)
                            {
                                // Templates built here are labelled with the fixed version
                                // "1.0.0".
                                outFmd = new Fmd(outFmdBytes, (int)format, "1.0.0");
                            }
                        }
                        catch (Exception e)
                        {
                            tracer.Trace(e.Message);
                            throw new SDKException(ResultCode.DP_FAILURE, String.Empty, null);
                        }
                        finally
                        {
                            //free data from memory
                            Marshal.FreeHGlobal(outFmdPtr);
                            outFmdPtr = IntPtr.Zero;
                        }
                    }
                    return new DataResult<Fmd>(rc2, outFmd);
                }
                finally
                {
                    // The enrollment session is always finished, including after early returns and
                    // exceptions, so the next call can start a new one.
                    NativeMethods.dpfj_finish_enrollment();
                }
            }
        }
    }
}
