using System;
using System.Collections.Generic;
using System.Text;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using static Devices.Communication.Selsania.Protocol.ToolkitLogging;
using System.Xml;
using System.IO;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit
{
    static public class ProtocolGUICommVehicleIdExt
    {
        public class GUICommVehicleIdContext : ToolkitResult
        {
            string _Xml = string.Empty;
            public string Xml { get { return Throws(_Xml); } internal set { _Xml = value; } }

            Action<GUICommVehicleIdContext> _Callback;
            internal Action<GUICommVehicleIdContext> Callback { get { return _Callback; } set { _Callback = value; } }

            IProtocol _Proto;
            public IProtocol Proto { get { return Throws(_Proto); } internal set { _Proto = value; } }

            bool _IsVehicleConnected;
            public bool IsVehicleConnected { get { return Throws(_IsVehicleConnected); } internal set { _IsVehicleConnected = value; } }
        }


        public static void ReadVehicleIdXml(this IProtocol proto, Action<GUICommVehicleIdContext> Callback)
        {
            GUICommVehicleIdContext context = new GUICommVehicleIdContext { Callback = Callback, Proto = proto };
            proto.ModeHint = 1L;
            proto.RunCommandList<GUICommVehicleIdContext>(ReadVehicleIdIterator, context, RM => true,
                (failedCmd, ex) =>
                {
                    // The batch can fail without an exception, so one is built from the failed
                    // command to keep Ex set whenever the callback sees a failure.
                    if (ex == null)
                        ex = new CommandBatchException(failedCmd, null);
                    context.Ex = ex;
                    Callback(context);
                });
        }

        private static Boolean VehicleNotConnectedRecovery(GUICommVehicleIdContext context,
            CommandResult result, ProtocolMessage msg)
        {
            if (msg is GuiMessage)
            {
                // We've communicated with the vehicle, but there
                // is apparently no vehicle connected with ECM.
                if ((msg as GuiMessage).Category[0] == 'P' || (msg as GuiMessage).Category[0] == 'E' || (msg as GuiMessage).Category[0] == 'M')
                {
                    context.IsVehicleConnected = false;
                    return true;
                }
            }
            return false;
        }

        private static Boolean IsTheXmlHeader(ProtocolMessage msg, out Int32 numXmlPages, GUICommVehicleIdContext context)
        {
            // A null message gives a null payload, which reads as not well-formed: the result is
            // false with zero pages.
            GuiXmlHeaderMessage hdr = new GuiXmlHeaderMessage(msg == null ? null : msg.RawContent);
            if (hdr.IsWellFormed())
            {
                numXmlPages = hdr.XmlPageCount;
                context.IsVehicleConnected = true;
                return true;
            }
            numXmlPages = 0;
            return false;
        }

        private static IEnumerator<AtomicCommand> ReadVehicleIdIterator(object context)
        {
            Int32 numXmlPages = 0;

            // A header left over as the most recent message is accepted as is, so both setup
            // commands below are skipped and its page count is used.
            Boolean vinReadOk = IsTheXmlHeader(((GUICommVehicleIdContext)context).Proto.MostRecentMessage, out numXmlPages, (GUICommVehicleIdContext)context);
            if (!vinReadOk)
            {
                //  This READ_VEHICLE_INFO command makes sure we get out of any busy mode.
                ((GUICommVehicleIdContext)context).IsVehicleConnected = true;
                yield return new AtomicCommand
                {
                    Command = _ => GuiCommand.ReadVehicleInformation,
                    JunkMessageTolerance = 4,
                    Result = ExpectedType.Is<GuiAckMessage>(),
                    DispositionOverride = (r, m) =>
                    {
                        vinReadOk = IsTheXmlHeader(m, out numXmlPages, (GUICommVehicleIdContext)context);
                        // A P, E or M category reply counts as "no vehicle" and turns into Okay,
                        // so the batch keeps going to the not-connected callback instead of the
                        // failure handler.
                        if (!vinReadOk && !VehicleNotConnectedRecovery((GUICommVehicleIdContext)context, r, m))
                        {
                            return r;
                        }
                        return CommandResult.Okay;
                    }
                };
            }

            // This runs only when the first reply was neither a header nor a "no vehicle" reply;
            // otherwise the flag set above stays true.
            if (((GUICommVehicleIdContext)context).IsVehicleConnected && !vinReadOk /*!ok and not aborted*/)
            {
                //  This command makes sure we are NOT in any busy mode.
                //  (Else the next one will be Busy-Nacked.)
                yield return new AtomicCommand
                {
                    Command = _ => {
                        return new NopCommand().Timeout(10000);
                        },
                    Result = ExpectedType.Is<GuiXmlHeaderMessage>(),
                    JunkMessageTolerance = 2,
                    OnExpectedResult = (r, msg) =>
                    {
                        // The override below calls IsTheXmlHeader again, so the page count can
                        // still be set when this handler does not run.
                        if (r == CommandResult.Okay && msg is GuiXmlHeaderMessage)
                            numXmlPages = ((GuiXmlHeaderMessage)msg).XmlPageCount;
                    },
                    DispositionOverride = (r, m) =>
                    {
                        vinReadOk = IsTheXmlHeader(m, out numXmlPages, (GUICommVehicleIdContext)context);
                        if (!vinReadOk && !VehicleNotConnectedRecovery((GUICommVehicleIdContext)context, r, m))
                        {
                            return r;
                        }
                        return CommandResult.Okay;
                    }
                };
            }
            // It was found that repeated attempts to read vehicle info
            // without a key in ignition, or without a vehicle connected to the system
            // would cause serious performance issues in ECM.  In at least one case
            // this resulted in "M3504" step failures that did not occur when ECM was not
            // power cycled after such malicious behaviour.
            if (!((GUICommVehicleIdContext)context).IsVehicleConnected)
            {
                Log.Diag("dev_tkit", "VehicleIdExt: No vehicle connected!");
                ((GUICommVehicleIdContext)context).Callback(((GUICommVehicleIdContext)context));
                // The callback gets no Ex and an empty Xml; IsVehicleConnected false is the only
                // sign of the outcome.
                yield break;

            }
            //  This is superfluous according to the actual Snap-On Tuner dump.
            ((GUICommVehicleIdContext)context).Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.S, GuiCommand.ReadVehicleInformation.Function));
            //  We are in "flashing the dash" phase 1.  Read all the XML pages.

            String xml = string.Empty;
            // With zero pages the text stays empty; LoadXml then throws XmlException, which is
            // caught and reported as Ex.
            for (Int32 xmlPageIndex = 0; xmlPageIndex < numXmlPages; ++xmlPageIndex)
            {
                // Code after this yield runs only once the command has finished, so each page is
                // acknowledged after it arrives. The pages are joined in the order they arrive.
                yield return new AtomicCommand
                {
                    Command = _ => new NopCommand().Timeout(5000),
                    Result = ExpectedType.Is<GuiXmlPageMessage>(),
                    JunkMessageTolerance = 5,
                    OnExpectedResult = (r, msg) => xml += ((GuiXmlPageMessage)msg).Xml
                };
                ((GUICommVehicleIdContext)context).Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.S, GuiCommand.ReadVehicleInformation.Function));
            }
            //  This command is also superfluous according to the actual Snap-On Tuner dump.
            yield return new AtomicCommand
            {
                Command = _ => new NopCommand(),
                Result = ExpectedType.Is<GuiFunctionCompleteMessage>(),
                OnExpectedResult = (a, msg) => ((GUICommVehicleIdContext)context).Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.S, GuiCommand.ReadVehicleInformation.Function))
            };
            MemoryStream ms = new MemoryStream();
            XmlTextWriter tw = new XmlTextWriter(ms, Encoding.Unicode);
            System.Xml.XmlDocument xd = new XmlDocument();
            // With no resolver, external DTDs and entities named in the page text are never
            // fetched.
            xd.XmlResolver = null;
            try
            {
                // A malformed page set also lands in the catch, so the callback reports it as
                // Ex.
                xd.LoadXml(xml);
                tw.Formatting = System.Xml.Formatting.Indented;

                xd.WriteContentTo(tw);
                // Both flushes must come before the rewind, or the reader could see only part of
                // the output.
                tw.Flush();
                ms.Flush();
                // The writer leaves the position at the end, so without this rewind ReadToEnd
                // would return nothing.
                ms.Position = 0;
                StreamReader tr = new StreamReader(ms);
                ((GUICommVehicleIdContext)context).Xml = tr.ReadToEnd();
            }
            catch (XmlException ex)
            {
                ((GUICommVehicleIdContext)context).Ex = ex;
            }

            ((GUICommVehicleIdContext)context).Callback(((GUICommVehicleIdContext)context));
        }

    }
}
