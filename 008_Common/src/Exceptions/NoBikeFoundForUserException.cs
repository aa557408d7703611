using System;
using System.Runtime.Serialization;

namespace Common.Exceptions
{
    /// <summary>
    /// Raised as a IxravoException when a user has no bike; carries the standard exception
    /// constructors.
    /// </summary>
    public class NoBikeFoundForUserException : IxravoException
    {
        public NoBikeFoundForUserException() : base() { }
        public NoBikeFoundForUserException(string message) : base(message) { }
        public NoBikeFoundForUserException(string message, Exception innerException) : base(message, innerException) { }
        public NoBikeFoundForUserException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
