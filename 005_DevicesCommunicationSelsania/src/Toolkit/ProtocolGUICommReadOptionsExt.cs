/*
 * Asks the vehicle for its options and settings over the GUI message protocol and returns them as
 * indented XML through a callback. ReadOptions wraps the protocol and callback in a context and
 * passes RunCommandList an iterator that yields the exchanges one AtomicCommand at a time. The
 * iterator's locals hold the announced page count and the concatenated page text between steps. On
 * success the iterator itself calls the callback after processing the XML; on a failed command the
 * failure handler calls it with Ex filled in.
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
    public static class ProtocolGUICommReadOptionsExt
    {
        /// <summary>
        /// Holds one request's protocol and callback together with its result; only this extension
        /// can set them, and Xml defaults to empty so a parse failure leaves it empty.
        /// </summary>
        public class GUICommReadOptionsContext : ToolkitResult
        {
            // Internal args
            public IProtocol Proto
            {
                get { return Throws(_Proto); }
                internal set { _Proto = value; }
            }
			/// <summary>
			/// Needed here because the iterator gets nothing but the context and has to invoke the
			/// callback once it finishes.
			/// </summary>
			internal Action<GUICommReadOptionsContext> Callback
			{
				get { return _Callback; }
				set { _Callback = value; }
			}

            // Results
            public string Xml
            {
                get { return Throws(_Xml); }
                internal set { _Xml = value; }
            }

            // Private vars
            private IProtocol _Proto;
			private Action<GUICommReadOptionsContext> _Callback;
            private String _Xml = string.Empty;
        } // end class GUICommReadOptions Context

        /// <summary>
        /// Callers learn the outcome only through callback: Xml set by the iterator on success, or
        /// Ex set by the failure handler.
        /// </summary>
        public static void ReadOptions(this IProtocol proto, Action<GUICommReadOptionsContext> callback)
        {
            var context = new GUICommReadOptionsContext { Proto = proto, Callback = callback };
            proto.ModeHint = 1;

            // Every response passes the filter; a failure that arrives without an exception is
            // given a CommandBatchException built from the failed command, so the callback on this
            // path always sees Ex set.
            proto.RunCommandList(
                ReadOptionsIterator,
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
        /// Statements after each yield use numXmlPages and xml as filled in by the previous
        /// command's OnExpectedResult, which depends on the runner completing each command before
        /// the iterator continues.
        /// </summary>
        private static IEnumerator<AtomicCommand> ReadOptionsIterator(object context)
        {
            var Context = (GUICommReadOptionsContext)context;
            int numXmlPages = 0;
            string xml = string.Empty;

            // When the protocol supplies a guard command, it is issued before the options request.
            AtomicCommand errorGuard = Context.Proto.ErrorGuard();
            if (errorGuard != null)
                yield return errorGuard;
            {
                // 1.  Instruct the vehicle to transmit its options.
                {
                    // Two junk messages are tolerated before the acknowledgement must appear.
                    yield return new AtomicCommand
                    {
                        Command = _ => GuiCommand.ReadVehicleOptionsAndSettings,
                        JunkMessageTolerance = 2,
                        Result = ExpectedType.Is<GuiAckMessage>()
                    };
                }

                // 2.  Receive the number of XML pages in the options output, then receive and assemble the full xml.
                {
                    // Transmits nothing but waits longer than usual for the header giving the
                    // number of XML pages; the count is stored only on success.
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

                    // Example: with a count of 2, the first command acknowledges the header and
                    // the second merely waits; after each page arrives an acknowledgement is sent.
                    // With a count of 0 no pages are read.
                    for (int i = 0; i < numXmlPages; i++)
                    {
                        yield return new AtomicCommand
                        {
                            Command = _ => i == 0
                                ? (ProtocolCommand)GuiCommand.Ack(GuiMessageCategory.XML, GuiCommand.ReadVehicleOptionsAndSettings.Function)
                                : new NopCommand(),
                            JunkMessageTolerance = 2,
                            Result = ExpectedType.Is<GuiXmlPageMessage>(),
                            OnExpectedResult = (result, msg) =>
                            {
                                if (result == CommandResult.Success)
                                {
                                    // Page text is concatenated directly in the order received, so
                                    // the pages together must make a single document.
                                    xml += ((GuiXmlPageMessage)msg).Xml;
                                }
                            }
                        };

                        // Executes on resumption after each page command, acknowledging that page
                        // before the next is awaited.
                        Context.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.XML, GuiCommand.ReadVehicleOptionsAndSettings.Function));
                    }
                }

                // 3.  Wait for the 'function complete' GUI message and acknowledge it.
                {
                    // Because RecoverOnFailure answers true for any result, a failure at this step
                    // is always reported as recoverable.
                    yield return new AtomicCommand
                    {
                        Command = _ => new NopCommand(),
                        Result = ExpectedType.Is<GuiFunctionCompleteMessage>(),
                        OnExpectedResult = (result, msg) =>
                        {
                            // Acknowledges the completion message regardless of the result passed
                            // in.
                            Context.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.Complete, GuiCommand.ReadVehicleOptionsAndSettings.Function));
                        },
                        RecoverOnFailure = (result, msg) => true
                    };
                }

                // process the xml
                {
                    // Parses the assembled XML and writes it back out indented into a UTF-16
                    // memory stream, which is then read into a string.
                    var xmlTxWrapper = new MemoryStream();
                    var xmlOutput = new XmlTextWriter(xmlTxWrapper, System.Text.Encoding.Unicode);

                    var doc = new XmlDocument();
                    try {
                        // With no pages, xml is empty and LoadXml throws XmlException; the empty
                        // catch keeps Xml empty, and the callback below is still invoked without
                        // Ex.
                        doc.LoadXml(xml);
                        xmlOutput.Formatting = Formatting.Indented;
                        doc.WriteContentTo(xmlOutput);
                        xmlOutput.Flush();
                        xmlTxWrapper.Flush();
                        // The writer left the position at the end of the stream; rewinding is what
                        // lets ReadToEnd return the written text instead of nothing.
                        xmlTxWrapper.Position = 0;
                        var sr = new StreamReader(xmlTxWrapper);
                        Context.Xml = sr.ReadToEnd();
                    } catch (XmlException) {
                    }

                    // pass back the result
                    Context.Callback(Context);
                }
            }
        } // end GUICommReadOptions iterator
    } // end class ProtocolGUICommReadOptionsExt
} // end namespace Devices.Communication.Selsania.Toolkit
