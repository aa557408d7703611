using System;
using System.Linq;
using System.Text;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Selsania.Protocol.Message
{
    /// <summary>
    /// A raw boot-mode reply whose expected length is whatever was received, so it counts as
    /// complete as soon as it is built.
    /// </summary>
    public class BootLoaderMessage : ProtocolMessage
    {
        private uint expectedLength;
        public override uint ExpectedLength { get { return expectedLength; } }
        public string InnerMessage
        {
            get
            {
                /* strings sent from the boot dev are prefaced with a 3 byte counter value and a run of asterisks; we'll trim that off
                 * for the test */
                string s = Encoding.UTF8.GetString(RawContent);
                // Throws if the text is shorter than the five-character prefix.
                return s.Substring(5).Replace("***** ", "").Trim();
            }
        }
        public BootLoaderMessage(byte[] buffer) : base(buffer, null) { expectedLength = (uint)buffer.Length; }
        /// <summary>
        /// Copies the slice so the message does not share the caller's receive buffer.
        /// </summary>
        public BootLoaderMessage(byte[] buffer, int Offset, int Count) : base(new byte[Count], null)
        {
            expectedLength = (uint)Count;
            Buffer.BlockCopy(buffer, Offset, RawContent, 0, Count);
        }
    }
}
