namespace AppStart
{
    using System;

    /// <summary>
    /// Exception thrown when the required configuration file is missing.
    /// </summary>
    [Serializable]
    public class ConfigFileMissingException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigFileMissingException"/> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ConfigFileMissingException(string message, Exception innerException) : base(message, innerException)
        {
            // Intentionally left empty. Constructor logic handled by base class.
        }
    }
}
