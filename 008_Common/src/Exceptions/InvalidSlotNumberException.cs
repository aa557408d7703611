using System;
using System.Runtime.Serialization;

namespace Common.Exceptions
{
    /// <summary>
    /// Raised as a IxravoException for a slot number out of range; carries the standard exception
    /// constructors.
    /// </summary>
    public class InvalidSlotNumberException : IxravoException
    {
        public InvalidSlotNumberException() : base() { }
        public InvalidSlotNumberException(string message) : base(message) { }
        public InvalidSlotNumberException(string message, Exception innerException) : base(message, innerException) { }
        public InvalidSlotNumberException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
