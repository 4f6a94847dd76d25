using System;

namespace DPUruNet
{
    #region Classes SDKException

    /// <summary>
    /// DPFP SDK internal exception class. Used for SDKException tied to a Constants.ResultCode.
    /// </summary>
    [global::System.Serializable]
    public class SDKException : Exception
    {
        #region Constructors
        /// <summary>
        /// Initializes an instance of a <see cref="SDKException"/>.
        /// </summary>
        /// <param name="result"><see cref="Constants.ResultCode"/></param>
        /// <param name="message">A sensible message indicating the purpose of this exception to client.</param>
        /// <param name="innerException">Optional. An exception being wrapped by this exception.</param>
        public SDKException(Constants.ResultCode result, string message, Exception innerException)
            : base(string.Format("{0}:  {1}", result.ToString(), message), innerException)
        {}

        /// <summary>
        /// Initializes an instance of a <see cref="SDKException"/> with a result code only.
        /// </summary>
        /// <param name="result"><see cref="Constants.ResultCode"/></param>
        public SDKException(Constants.ResultCode result)
            : this(result, string.Empty, null)
        {}

        /// <summary>
        /// Initializes an instance of a <see cref="SDKException"/> with a result code and a message.
        /// </summary>
        /// <param name="result"><see cref="Constants.ResultCode"/></param>
        /// <param name="message">A sensible message indicating the purpose of this exception to client.</param>
        public SDKException(Constants.ResultCode result, string message)
            : this(result, message, null)
        {}
        #endregion
    }
    #endregion
}
