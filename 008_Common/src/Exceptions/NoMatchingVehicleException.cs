using System.Runtime.Serialization;
using System;
namespace Common.Exceptions
{
    /// <summary>
    /// Raised as a IxravoException when no vehicle matches; carries the standard exception
    /// constructors.
    /// </summary>
    public class NoMatchingVehicleException : IxravoException
    {
        public NoMatchingVehicleException() : base() { }
        public NoMatchingVehicleException(string message) : base(message) { }
        public NoMatchingVehicleException(string message, Exception innerException) : base(message, innerException) { }
        public NoMatchingVehicleException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
