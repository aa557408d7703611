namespace Devices.Communication.Selsania.Protocol
{
    using global::Common;
    using global::Common.Interfaces;
    using global::Devices.Communication.Interfaces.Protocol;
    using global::Devices.Communication.Protocol;
    using global::Devices.Communication.Protocol.Message;
    using System;
    using System.Reflection;

    /// <summary>
    /// This message collector class makes up for differences in GM-Mode1/2 specification compared to KWP.
    /// isSupported responses do not always fully conform to KWP and there is no reliable way of differentiating
    /// their responses.
    /// <para>This message collector implements KWP and manually handles the exceptional messages such as 0x41s.</para>
    /// </summary>
    [IOCBinder(typeof(IMessageCollector), IOCBinderPolicy.Constructor)]
    internal class SelsaniaMessageCollector : MessageCollector
    {
        private bool IsBacklogging;

        /// <summary>
        /// Initializes a new instance of the <see cref="SelsaniaMessageCollector"/> class.
        /// </summary>
        /// <param name="toolkitLogging">The toolkit logging.</param>
        [IOCConstructor]
        public SelsaniaMessageCollector(ILog logger, IDI di, ToolkitLogging toolkitLogging)
            : base(logger, di)
        {
        }

        /// <summary>
        /// In mode 2 with no partial message set up, incoming bytes cannot be sized yet, so they
        /// are left unread and replayed once Preconfigure has set the expected type.
        /// </summary>
        protected override void DeviceToFollow_DataAvailable()
        {
            if (ModeHint == 2 && base.PartialMessage == null)
            {
                IsBacklogging = true;
                return;
            }

            base.DeviceToFollow_DataAvailable();
        }

        protected override void AfterMessageDispatch(ProtocolMessage msg)
        {
            // An unrecognised message in mode 2 drops the hint to indeterminate, so the next
            // message is not forced into mode 2 sizing.
            if (msg is UnknownMessage && ModeHint == 2)
            {
                this.ModeHint = MessageStreamReader.MODE_INDETERMINATE;
                //will flipflop about until its told to pull something over the line.
            }
        }

        public override void Preconfigure(ProtocolMessage resultHost, Type expectedType, int timeout)
        {
            // Mode 2 responses have no length in their framing, so the buffer is sized ahead of
            // time from the expected message type.
            if (ModeHint == 2)
            {
                //There is no Gm protocol.
                //We have to manually determine the expected length of
                //the response from its PID's Mode.  Kwp1281 + ExpectedLengthProvider provides this info.

                if (resultHost == null && expectedType != null && !expectedType.IsInterface && expectedType.GetConstructor(new Type[] { }) != null)
                {
                    var inst = (ProtocolMessage)Activator.CreateInstance(expectedType);
                    base.PartialMessage = inst;
                    this.partialMessage.RawContent = new byte[inst.ExpectedLength];
                    this.partialMessage.BytesReadFromStream = 0;
                }
                else if (resultHost != null)
                {
                    base.PartialMessage = resultHost;
                    this.partialMessage.BytesReadFromStream = 0;
                }
            }

            // The base sets any result host as the partial message, in every mode (mode 2 has
            // already done so above).
            base.Preconfigure(resultHost, expectedType, timeout);

            // This runs after base configuration so the deferred data is read with the new
            // expected length in place.
            if (IsBacklogging)
            {
                IsBacklogging = false;
                DeviceToFollow_DataAvailable();
            }
        }
    }
}
