using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit
{
    /// <summary>
    /// Reads the device information as paged XML and hands it to the callback indented.
    /// </summary>
    public static class ProtocolGUICommReadDeviceInfoExt
    {
        public class GUICommReadDeviceInfoContext : ToolkitResult
        {
            public IProtocol Proto { get { return Throws(_Proto); } internal set { _Proto = value; } }
            internal Action<GUICommReadDeviceInfoContext> Callback { get { return _Callback; } set { _Callback = value; } }

            /// <summary>
            /// Stays empty when no pages arrive or the joined text does not parse.
            /// </summary>
            public string Xml {  get { return Throws(_Xml); } set { _Xml = value; } }

            private string _Xml = string.Empty;
            private IProtocol _Proto;
            private Action<GUICommReadDeviceInfoContext> _Callback;
        }

        /// <summary>
        /// Sends commands necessary to read device information and loads the results into the callback for calling.
        /// </summary>
        public static void ReadDeviceInfo(this IProtocol proto, Action<GUICommReadDeviceInfoContext> callback)
        {
            var context = new  GUICommReadDeviceInfoContext { Proto = proto, Callback = callback };
            proto.ModeHint = 1;
            // A missing exception is replaced by one naming the failed command before the callback
            // runs.
            proto.RunCommandList(ReadDeviceInfoIterator, context, _ => true, (failedCmd, ex) =>
            {
                if (ex == null)
                    ex = new CommandBatchException(failedCmd);
                context.Ex = ex;
                callback(context);
            });
        }

        private static IEnumerator<AtomicCommand> ReadDeviceInfoIterator(object context)
        {
            var Context = (GUICommReadDeviceInfoContext)context;
            var numXmlPages = 0;
            var xml = string.Empty;

            // ErrorGuard may return a command to run first; when it returns null nothing extra is
            // sent.
            var cmd = ToolkitHelpers.ErrorGuard(Context.Proto);
            if (cmd != null)
            {
                yield return cmd;
            }

            //Step 1: Request information and version, expect an Ack message.
            yield return new AtomicCommand
            {
                Command = _ => GuiCommand.ReadDongleInformationAndVersion,
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiAckMessage>()
            };

            //Step 2.0: Get the number of XML Header Pages (incoming)...
            yield return new AtomicCommand
            {
                Command = _ => new NopCommand(), //the command will not be sent; this is just a repeat of the result message
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiXmlHeaderMessage>(),
                OnExpectedResult = (result, msg) => { if (result == CommandResult.Success) numXmlPages = ((GuiXmlHeaderMessage)msg).XmlPageCount; }
            };

            //Step 2.1: Send Ack Message, expect GuiXmlPage message
            Context.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.GUI, (ushort) GuiAcknowledgementResponds.Xml));
            // Each page is acked before the next one is awaited, so the device sends one page per
            // ack.
            for (int i = 0; i < numXmlPages; i++)
            {
                yield return new AtomicCommand
                {
                    Command = _ => new NopCommand(), //the command will not be sent; this is just a repeat of the result message
                    JunkMessageTolerance = 2,
                    Result = ExpectedType.Is<GuiXmlPageMessage>(),
                    OnExpectedResult =
                        (result, msg) =>
                        {
                            // Pages are concatenated in arrival order; the XML parses only once
                            // all of them are joined.
                            if (result == CommandResult.Success)
                                xml += ((GuiXmlPageMessage) msg).Xml;
                        }
                };
                Context.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.GUI, (ushort)GuiAcknowledgementResponds.Xml));
            }

            //Step 2.2: Function Complete
            yield return new AtomicCommand
            {
                Command = _ => new NopCommand(), //the command will not be sent; this is just a repeat of the result message
                Result = ExpectedType.Is<GuiFunctionCompleteMessage>(),
                OnExpectedResult = (result, msg) => Context.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.GUI, (ushort) GuiAcknowledgementResponds.Xml)),
                RecoverOnFailure = (result, msg) => true
            };

            //Final Step: Process xml string. We need to format it, so we recreate the xml object.
            MemoryStream mStream = new MemoryStream();
            // Unicode encoding here matches the StreamReader below, which detects the byte-order
            // mark.
            XmlTextWriter xmlTextWriter = new XmlTextWriter(mStream, System.Text.Encoding.Unicode);
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver keeps the parser from fetching external entities or DTDs.
            xmlDoc.XmlResolver = null;
            
            try
            {
                // An empty or partial page join throws XmlException here, leaving Xml empty rather
                // than failing the batch.
                xmlDoc.LoadXml(xml);
                xmlTextWriter.Formatting = Formatting.Indented;
                xmlDoc.WriteContentTo(xmlTextWriter);
                xmlTextWriter.Flush();
                mStream.Flush();
                // The stream is rewound so the reader starts at the written output instead of its
                // end.
                mStream.Position = 0;
                StreamReader streamReader = new StreamReader(mStream);
                Context.Xml = streamReader.ReadToEnd();
            }
            catch (XmlException)
            { }
            // Runs whether or not formatting succeeded; callers tell them apart by whether Xml is
            // empty.
            Context.Callback(Context);
        }
    }
}
