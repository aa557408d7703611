using System;

namespace Devices.Communication.Selsania.Protocol.Message
{
    /// <summary>
    /// A class to centralize exception handling code relating to message formats
    /// </summary>
    public class GuiMessageFormatException : Exception
    {
        /// <summary>
        /// Thrown when an incoming GUI packet breaks the framing rules.
        /// </summary>
        public GuiMessageFormatException(string message) : base(message) { }
    }
}
