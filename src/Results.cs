namespace DPUruNet
{
    #region Classes Result and DataResult
    /// <summary>
    /// Base class for results
    /// </summary>
    public class Result
    {
        /// <summary>
        /// Set only by the constructor. Derived results carry their extra data alongside it.
        /// </summary>
        private Constants.ResultCode m_resultCode;
        /// <summary>
        /// The result of an action. Only DP_SUCCESS has successfully completed.
        /// </summary>
        public Constants.ResultCode ResultCode
        {
            get { return m_resultCode; }
            private set { m_resultCode = value; }
        }

        /// <summary>
        /// Initializes an instance of a <see cref="Result"/>.
        /// </summary>
        /// <param name="resultCode"><see cref="Constants.ResultCode"/></param>
        public Result(Constants.ResultCode resultCode)
        {
            // Every result code is kept as given. Only DP_SUCCESS means the operation completed.
            m_resultCode = resultCode;
        }
    }

    /// <summary>
    /// A generic object containing encapusalted data associated with a result.
    /// </summary>
    /// <typeparam name="T">Any valid type.</typeparam>
    public class DataResult<T> : Result
    {
        /// <summary>
        /// Read-only after construction. The data is whatever the caller supplied, including null
        /// or default(T).
        /// </summary>
        private T m_data;
        /// <summary>
        /// The data associated with a result.
        /// </summary>
        public T Data
        {
            get { return m_data; }
            private set { m_data = value; }
        }

        /// <summary>
        /// Initializes an instance of a <see cref="DataResult{T}"/>.
        /// </summary>
        /// <param name="result"><see cref="Constants.ResultCode"/></param>
        /// <param name="data">A valid, instantiated instance of the type T.</param>
        public DataResult(Constants.ResultCode result, T data)
            : base(result)
        {
            // Stored as given, with no copy made.
            m_data = data;
        }
    }
    #endregion
}
