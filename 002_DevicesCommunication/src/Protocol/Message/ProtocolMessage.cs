using System;
using Devices.Communication.Protocol.Parser.Factory;

namespace Devices.Communication.Protocol.Message
{
    /// <summary>
    /// A message from the device: its raw bytes, and how many of them have arrived so far.
    /// </summary>
    public class ProtocolMessage
    {
        private byte[] rawContent;
        private int bytesReadFromStream;

        public virtual byte[] RawContent
        {
            get { return rawContent; }
            set { rawContent = value; }
        }

        public virtual int BytesReadFromStream
        {
            get { return bytesReadFromStream; }
            set { bytesReadFromStream = value; }
        }

        /// <summary>
        /// The full length of the message; by default the size of RawContent.
        /// </summary>
        public virtual uint ExpectedLength
        {
            get { return RawContent == null ? 0u : (uint)RawContent.Length; }
        }

        public bool IsPartial
        {
            get { return BytesReadFromStream < ExpectedLength; }
        }

        /// <summary>
        /// Set by messages that print their content in decoded form.
        /// </summary>
        protected bool OmitRawContentInToString { get; set; }

        public ProtocolMessage()
            : this(new byte[0])
        {
        }

        /// <summary>
        /// A null count means every byte of raw has been read.
        /// </summary>
        public ProtocolMessage(byte[] raw, int? bytesReadFromStream = null)
        {
            rawContent = raw;
            this.bytesReadFromStream = bytesReadFromStream ?? (raw == null ? 0 : raw.Length);
        }

        /// <summary>
        /// By default a message is well formed when its bytes meet every MatchOn attribute of its
        /// class.
        /// </summary>
        public virtual bool IsWellFormed()
        {
            return ProtocolMessageTypeFactory<ProtocolMessage>.Matches(GetType(), RawContent);
        }

        protected virtual string VirtualToString()
        {
            return GetType().Name;
        }

        public override string ToString()
        {
            var text = VirtualToString();
            if (!OmitRawContentInToString && RawContent != null)
            {
                text += " [" + BitConverter.ToString(RawContent, 0, Math.Min(RawContent.Length, Math.Max(0, BytesReadFromStream))) + "]";
            }
            return text;
        }
    }
}
