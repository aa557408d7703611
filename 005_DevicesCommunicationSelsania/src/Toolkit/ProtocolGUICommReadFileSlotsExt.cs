/*
 * Asks the device for its file slots over the GUI message protocol and hands the result back
 * through a callback as indented XML text. ReadFileSlots builds a context holding the protocol and
 * the callback, then gives RunCommandList an iterator that yields one AtomicCommand per exchange.
 * Locals inside the iterator carry the page count and the growing XML from one step to the next.
 * Success reaches the callback at the end of the iterator, while a failed command reaches it
 * through the failure handler with Ex set.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Interfaces.Protocol;

using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolGUICommReadFileSlotsExt
    {
        /// <summary>
        /// Carries the inputs of one read and its outcome; the setters are internal, so only this
        /// extension fills it, and Xml starts empty so it stays empty when nothing parses.
        /// </summary>
        public class GUICommReadFileSlotsContext : ToolkitResult
        {
            public IProtocol Proto
            {
                get { return Throws(_Proto); }
                internal set { _Proto = value; }
            }
			/// <summary>
			/// Kept on the context because the iterator receives only the context and must report
			/// success at its end.
			/// </summary>
			internal Action<GUICommReadFileSlotsContext> Callback
			{
				get { return _Callback; }
				set { _Callback = value; }
			}
            public string Xml
            {
                get { return Throws(_Xml); }
                internal set { _Xml = value; }
            }
            private IProtocol _Proto;
			private Action<GUICommReadFileSlotsContext> _Callback;
            private String _Xml = string.Empty;
        } // end class GUICommReadFileSlotsContext

        /// <summary>
        /// The result is delivered only through callback, either with Xml filled by the iterator or
        /// with Ex set by the failure handler below.
        /// </summary>
        public static void ReadFileSlots(this IProtocol proto, Action<GUICommReadFileSlotsContext> callback)
        {
            var context = new GUICommReadFileSlotsContext { Proto = proto, Callback = callback };
            proto.ModeHint = 1;

            // The response filter accepts every message; when no exception is supplied, the
            // failure handler builds a CommandBatchException naming the failed command, so Ex is
            // never null on this path.
            proto.RunCommandList(
                ReadFileSlotsIterator,
                context,
                (ProtocolMessage resp) => true,
                (AtomicCommand failedCmd, Exception ex) =>
                {
                    if (ex == null)
                        ex = new CommandBatchException(failedCmd, null);
                    context.Ex = ex;
                    callback(context);
                }
            );
        }

        /// <summary>
        /// Code after each yield reads values that the yielded command's OnExpectedResult set, so
        /// it relies on the runner finishing a command before resuming the iterator.
        /// </summary>
        private static IEnumerator<AtomicCommand> ReadFileSlotsIterator(object context)
        {
            var Context = (GUICommReadFileSlotsContext)context;
            int numXmlPages = 0;
            string xml = string.Empty;

            // A guard command from the protocol, when there is one, runs ahead of the read.
            AtomicCommand errorGuard = Context.Proto.ErrorGuard();
            if (errorGuard != null)
                yield return errorGuard;
            {
                // 1.  Instruct the device to transmit its file slots.
                {
                    // Up to two junk messages may arrive before the acknowledgement.
                    yield return new AtomicCommand
                    {
                        Command = _ => GuiCommand.ReadFileSlots,
                        JunkMessageTolerance = 2,
                        Result = ExpectedType.Is<GuiAckMessage>()
                    };
                }

                // 2.  Receive the number of XML pages in the output, then receive and assemble the full xml.
                {
                    // Sends nothing and waits, with a longer timeout, for the header that states
                    // how many XML pages follow; only a successful result records the count.
                    yield return new AtomicCommand
                    {
                        Command = _ => new NopCommand().Timeout(10000),
                        JunkMessageTolerance = 4,
                        Result = ExpectedType.Is<GuiXmlHeaderMessage>(),
                        OnExpectedResult = (result, msg) =>
                        {
                            if (result == CommandResult.Success)
                            {
                                numXmlPages = ((GuiXmlHeaderMessage)msg).XmlPageCount;
                            }
                        }
                    };

                    // Example: a header count of 3 gives three page commands; the first sends the
                    // acknowledgement of the header, the other two only wait, and each page is
                    // acknowledged after it arrives. A count of 0 skips the loop.
                    for (int i = 0; i < numXmlPages; i++)
                    {
                        yield return new AtomicCommand
                        {
                            Command = _ => i == 0
                                ? (ProtocolCommand)GuiCommand.Ack(GuiMessageCategory.XML, GuiCommand.ReadFileSlots.Function)
                                : new NopCommand(),
                            JunkMessageTolerance = 2,
                            Result = ExpectedType.Is<GuiXmlPageMessage>(),
                            OnExpectedResult = (result, msg) =>
                            {
                                if (result == CommandResult.Success)
                                {
                                    // Pages are appended in arrival order with no separator, so
                                    // together they must form one document.
                                    xml += ((GuiXmlPageMessage)msg).Xml;
                                }
                            }
                        };

                        // Runs when the iterator resumes after the page command, acknowledging the
                        // page just received before the next one is awaited.
                        Context.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.XML, GuiCommand.ReadFileSlots.Function));
                    }
                }

                // 3.  Wait for the 'function complete' GUI message and acknowledge it.
                {
                    // RecoverOnFailure returns true for any result, marking every failure of this
                    // step as recoverable.
                    yield return new AtomicCommand
                    {
                        Command = _ => new NopCommand(),
                        Result = ExpectedType.Is<GuiFunctionCompleteMessage>(),
                        OnExpectedResult = (result, msg) =>
                        {
                            // The acknowledgement is sent whatever result this step reports.
                            Context.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.Complete, GuiCommand.ReadFileSlots.Function));
                        },
                        RecoverOnFailure = (result, msg) => true
                    };
                }

                // process the xml
                {
                    // The gathered XML is parsed and rewritten indented into a UTF-16 memory
                    // stream, then read back as a string.
                    var xmlTxWrapper = new MemoryStream();
                    var xmlOutput = new XmlTextWriter(xmlTxWrapper, System.Text.Encoding.Unicode);

                    var doc = new XmlDocument();
                    try {
                        // An empty xml, as when the header reported no pages, makes LoadXml throw
                        // XmlException; the catch leaves Xml empty and the callback still runs,
                        // with Ex unset.
                        doc.LoadXml(xml);
                        xmlOutput.Formatting = Formatting.Indented;
                        doc.WriteContentTo(xmlOutput);
                        xmlOutput.Flush();
                        xmlTxWrapper.Flush();
                        // Writing leaves the stream at its end; without rewinding, ReadToEnd would
                        // return an empty string.
                        xmlTxWrapper.Position = 0;
                        var sr = new StreamReader(xmlTxWrapper);
                        Context.Xml = sr.ReadToEnd();
                    } catch (XmlException) {
                    }

                    // pass back the result
                    Context.Callback(Context);
                }
            }
        } // end ReadFileSlots iterator
        
    }
} // end namespace Devices.Communication.Selsania.Toolkit
