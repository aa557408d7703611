/*
 * Shared base exception: InvalidFileException, InvalidSlotNumberException and the other exceptions
 * here derive from it, so one handler can catch them by this type.
 */
using System;
using System.Runtime.Serialization;

namespace Common.Exceptions
{
    public class IxravoException : Exception
    {
        public IxravoException() : base () { }
        public IxravoException(string message) : base (message) { }
        public IxravoException(string message, Exception innerException) : base (message, innerException) {}
        public IxravoException(SerializationInfo info, StreamingContext context) : base (info, context) {}
    }
}
