using System;
using System.Runtime.Serialization;

namespace Common.Exceptions
{
    /// <summary>
    /// Raised as a IxravoException when no calibration is found; carries the standard exception
    /// constructors.
    /// </summary>
    public class NoCalibrationFoundException : IxravoException
    {
        public NoCalibrationFoundException() : base() { }
        public NoCalibrationFoundException(string message) : base(message) { }
        public NoCalibrationFoundException(string message, Exception innerException) : base(message, innerException) { }
        public NoCalibrationFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
