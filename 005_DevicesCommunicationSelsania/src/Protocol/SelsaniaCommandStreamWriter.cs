/*
 * Routes each outgoing protocol command to the device: GUI commands are written through a
 * CRC-wrapping stream, and all other commands go through the plain stream. Attach has to run
 * before Write, because Write reads the CRC stream that Attach builds over the base class's
 * PlainStream. Write opens the device configurator when it is closed. Any exception is reported to
 * the reader as a failure message instead of being thrown. The message index is advanced through a
 * local copy.
 */
using System;
using System.IO;
using Common;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol.Command;

namespace Devices.Communication.Selsania.Protocol
{
    [IOCBinder(typeof (ICommandStreamWriter))]
    internal class SelsaniaCommandStreamWriter : CommandStreamWriter
    {
        /// <summary>
        /// The CrcStream is for packing GUIMessages with a CRC.
        /// </summary>
        protected CRCStream CrcStream { get; private set; }

        [IOCConstructor]
        public SelsaniaCommandStreamWriter()
        {
        }

        public override void Attach(Stream stream, IMessageCollector streamReader, IDeviceConfigurator deviceConfigurator, IDeviceObserver deviceObserver)
        {
            base.Attach(stream, streamReader, deviceConfigurator, deviceObserver);

            // Re-attaching disposes the earlier CRC wrapper, so only the one bound to the current
            // plain stream is kept.
            if (CrcStream != null)
            {
                CrcStream.Dispose();
            }
            // Created after base.Attach, so it wraps whatever PlainStream holds once that call
            // returns.
            CrcStream = new CRCStream(PlainStream);
        }

        public override void Write(ProtocolCommand command)
        {
            // SendToStream advances the index by ref on this copy, and MessageIndex is assigned
            // once at the end, even when an exception was caught.
            ushort messageIndexCopy = MessageIndex;

            try
            {
                bool isGuiCommand = command is GuiCommand;
                Stream stream = isGuiCommand ? (Stream)CrcStream : PlainStream;
                if (!DeviceConfigurator.IsOpen)
                {
                    DeviceConfigurator.Open();
                }

                command.SendToStream(stream, ref messageIndexCopy);
            }
            catch (Exception ex)
            {
                // The caller never sees the exception; it reaches the reader as a ProtocolFail
                // message.
                Reader.InjectMessage(new FailStateMessage(FailStateTypes.ProtocolFail, ex));
            }

            MessageIndex = messageIndexCopy;
        }
    }
}
