using System;
using System.Runtime.Serialization;

namespace Common.Exceptions
{
    /// <summary>
    /// Raised as a IxravoException for a file that fails validation; carries the standard
    /// exception constructors.
    /// </summary>
    public class InvalidFileException : IxravoException
    {
        public InvalidFileException() : base() { }
        public InvalidFileException(string message) : base(message) { }
        public InvalidFileException(string message, Exception innerException) : base(message, innerException) { }
        public InvalidFileException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
