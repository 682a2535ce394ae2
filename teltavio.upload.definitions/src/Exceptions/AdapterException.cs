namespace teltavio.upload.definitions.Exceptions
{
    #region Using Statements

    using System;

    #endregion

    /// <summary>
    /// De exceptionclass voor custom exceptions van de upload-adapter.
    /// </summary>
    public class AdapterException : Exception
    {

        /// <summary>
        /// Een nieuwe instance van de <see cref="AdapterException"/> class.
        /// </summary>
        public AdapterException(
            string message) : base(message)
        { }

        /// <summary>
        /// Een nieuwe instance van de <see cref="AdapterException"/> class.
        /// </summary>
        public AdapterException(
            string message,
            Exception innerException) : base(message, innerException)
        { }

    }
}
