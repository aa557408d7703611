using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Protocol
{
    /// <summary>
    /// Reads the device's stream whenever its observer reports data. ModeHint names the parser
    /// (its Mode); when it names none, the first parser that Understood the bytes reads them.
    /// A message still arriving is kept as the partial message and handed back to its parser;
    /// each complete one goes to MessageReceived, then to AfterMessageDispatch.
    /// </summary>
    public abstract class MessageCollector : IMessageCollector
    {
        protected ILog Log { get; private set; }
        protected IDI DI { get; private set; }

        [IOCImportMany]
        public IEnumerable<IMessageParser> Parsers { get; set; }

        public long ModeHint
        {
            get { lock (ReadLock) return modeHint; }
            set { lock (ReadLock) modeHint = value; }
        }
        private long modeHint = MessageStreamReader.MODE_INDETERMINATE;

        public int MaxMessagesPerCycle { get; set; }

        public event Action<ProtocolMessage> MessageReceived;

        /// <summary>
        /// The message whose bytes are still arriving.
        /// </summary>
        protected PartiallyReceivedMessage partialMessage;
        private IMessageParser PartialParser;

        /// <summary>
        /// Setting a plain message wraps it, so its bytes are read into it.
        /// </summary>
        protected ProtocolMessage PartialMessage
        {
            get { return partialMessage; }
            set
            {
                partialMessage = value == null ? null : (value as PartiallyReceivedMessage ?? new PartiallyReceivedMessage(value));
                PartialParser = null;
            }
        }

        protected Stream Data { get; private set; }
        private IDeviceObserver Observer;

        /// <summary>
        /// One reader at a time: the device's thread, or a command list replaying held bytes.
        /// </summary>
        private readonly object ReadLock = new object();
        private bool Collecting;
        private bool CollectAgain;

        protected MessageCollector(ILog log, IDI di)
        {
            Log = log;
            DI = di;
        }

        public void Follow(Stream data, IDeviceObserver observer)
        {
            lock (ReadLock)
            {
                if (Observer != null)
                {
                    Observer.DataAvailable -= OnDataAvailable;
                }
                Data = data;
                Observer = observer;
                PartialMessage = null;
                if (Observer != null)
                {
                    Observer.DataAvailable += OnDataAvailable;
                }
            }
        }

        private void OnDataAvailable()
        {
            lock (ReadLock)
            {
                try
                {
                    DeviceToFollow_DataAvailable();
                }
                catch (Exception ex)
                {
                    Log.Warn("MessageCollector: parsing failed, the partial message is dropped ({0})", ex.Message);
                    PartialMessage = null;
                }
            }
        }

        /// <summary>
        /// Reads messages while the stream yields them. After each one the method is entered
        /// again through its override, so a subclass can hold the rest back.
        /// </summary>
        protected virtual void DeviceToFollow_DataAvailable()
        {
            if (Collecting)
            {
                CollectAgain = true;
                return;
            }
            Collecting = true;
            try
            {
                int count = 0;
                do
                {
                    CollectAgain = false;
                    if (!CollectOne(ref count, modeHint))
                    {
                        break;
                    }
                    DeviceToFollow_DataAvailable();
                }
                while (CollectAgain);
            }
            finally
            {
                Collecting = false;
            }
        }

        /// <summary>
        /// Parses at most one message with the mode's parser; false when no byte was consumed and
        /// nothing came out.
        /// </summary>
        private bool CollectOne(ref int count, long mode)
        {
            var data = Data;
            if (data == null || data.Length <= 0)
            {
                return false;
            }
            var position = data.Position;
            var parser = partialMessage != null ? (PartialParser ?? ParserFor(mode)) : (ParserFor(mode) ?? Understanding(data));
            if (parser == null)
            {
                // Bytes that no parser understands, more than any parser needs to recognise its
                // traffic: skip one and try again from the next.
                if (partialMessage == null && data.Length >= Parsers.Max(p => p.MinimumBytesNeededToInfer))
                {
                    data.ReadByte();
                    Log.Diag("Device.MessageParsing", "Skipped a byte that no parser understood");
                    return true;
                }
                return false;
            }

            ProtocolMessage message;
            if (partialMessage == null && MaxMessagesPerCycle > 0 && count >= MaxMessagesPerCycle)
            {
                message = parser.DropPackets(data);
                count = 0;
            }
            else
            {
                message = parser.Parse(data, partialMessage);
            }
            if (message != null)
            {
                count++;
                Dispatch(message, parser);
            }
            if (message == null && data.Position == position && partialMessage == null && mode != MessageStreamReader.MODE_INDETERMINATE)
            {
                // The mode's parser can make nothing of the bytes in front: they are realigned or
                // skipped as with no mode.
                return CollectOne(ref count, MessageStreamReader.MODE_INDETERMINATE);
            }
            return message != null || data.Position != position;
        }

        private void Dispatch(ProtocolMessage message, IMessageParser parser)
        {
            var partial = message as PartiallyReceivedMessage;
            if (partial != null)
            {
                if (partial.IsPartial)
                {
                    partialMessage = partial;
                    PartialParser = parser;
                    return;
                }
                message = partial.ReceivedMessage;
            }
            PartialMessage = null;
            Deliver(message);
        }

        private void Deliver(ProtocolMessage message)
        {
            var handler = MessageReceived;
            if (handler != null)
            {
                handler(message);
            }
            AfterMessageDispatch(message);
        }

        private IMessageParser ParserFor(long mode)
        {
            return Parsers.FirstOrDefault(p => p.Mode == mode);
        }

        private IMessageParser Understanding(Stream data)
        {
            return Parsers.OrderBy(p => p.Mode).FirstOrDefault(p => p.Understood(data));
        }

        protected virtual void AfterMessageDispatch(ProtocolMessage msg)
        {
        }

        void IMessageCollector.Preconfigure(ProtocolMessage resultHost, Type expectedType, int timeout)
        {
            lock (ReadLock)
            {
                Preconfigure(resultHost, expectedType, timeout);
            }
        }

        /// <summary>
        /// Called before each command step is sent, with the step's expected type and timeout;
        /// a result host becomes the partial message that the reply is read into.
        /// </summary>
        public virtual void Preconfigure(ProtocolMessage resultHost, Type expectedType, int timeout)
        {
            if (resultHost != null)
            {
                PartialMessage = resultHost;
                partialMessage.BytesReadFromStream = 0;
            }
        }

        public void InjectMessage(ProtocolMessage message)
        {
            lock (ReadLock)
            {
                Deliver(message);
            }
        }
    }
}
