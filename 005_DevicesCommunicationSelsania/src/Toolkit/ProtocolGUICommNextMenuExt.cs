/*
 * Fetches a menu definition from the device as one or more XML pages over the GUI protocol and
 * returns it through a callback. NextMenu puts the protocol and callback into a context and runs
 * NextMenuIterator as a command list. If any command fails, the failure handler stores the
 * exception in the context and calls the callback. The iterator waits for a header giving the page
 * count and then collects that many pages, acknowledging the header and each page. It joins the
 * page text, rewrites it as indented XML with True/False values in lowercase, and, if the parsed
 * menu is marked as an exit, also waits for a function-complete message before the final callback.
 */
using Devices.Common.Xml;
using Devices.Communication;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolGUICommNextMenuExt
    {
        /// <summary>
        /// Carries the protocol, the callback and the assembled XML between NextMenu and its
        /// iterator, and is the object handed to the callback.
        /// </summary>
        public class GUICommNextMenuContext : ToolkitResult
        {
            private IProtocol _Proto;
            private Action<GUICommNextMenuContext> _Callback;
            /// <summary>
            /// Starts empty, and stays empty unless the joined pages load as XML; the check after
            /// parsing relies on that.
            /// </summary>
            private string _Xml = String.Empty;

            public IProtocol Proto
            {
                get { return Throws(_Proto); }
                internal set { _Proto = value; }
            }

            internal Action<GUICommNextMenuContext> Callback
            {
                get { return _Callback; }
                set { _Callback = value; }
            }

            public string Xml
            {
                get { return Throws(_Xml); }
                internal set { _Xml = value; }
            }
        }

        public static void NextMenu(this IProtocol proto, Action<GUICommNextMenuContext> callback)
        {
            var context = new GUICommNextMenuContext
                         {
                             Proto = proto,
                             Callback = callback
                         };

            proto.ModeHint = 1;
            proto.RunCommandList(NextMenuIterator, context, _ => true,
                                 (failedCmd, ex) =>
                                 {
                                     // Some failures arrive without an exception, so the failed
                                     // command is wrapped in a CommandBatchException. This keeps
                                     // Ex non-null whenever the callback is reached from this
                                     // path.
                                     if (ex == null)
                                         ex = new CommandBatchException(failedCmd, null);

                                     context.Ex = ex;
                                     callback(context);
                                 });
        }

        private static IEnumerator<AtomicCommand> NextMenuIterator(
            object context)
        {
            GUICommNextMenuContext _context = (GUICommNextMenuContext)context;
            // Stays 0 unless the header arrives successfully, in which case the page loop below
            // runs zero times.
            int numXmlPages = 0;
            string xml = string.Empty;
            
            // ErrorGuard may return a command that must run before anything else; it is yielded
            // only when non-null.
            var err = ToolkitHelpers.ErrorGuard(_context.Proto);
            if (err != null)
                yield return err;

            // Sends nothing (NopCommand) and only waits for the header, with a junk message
            // tolerance of 2.
            yield return
                new AtomicCommand
                {
                    Command = _ => new NopCommand(),
                    JunkMessageTolerance = 2,
                    Result = ExpectedType.Is<GuiXmlHeaderMessage>(),
                    OnExpectedResult = (result, msg) =>
                                       {
                                           if (result == CommandResult.Success)
                                               numXmlPages = ((GuiXmlHeaderMessage)msg).XmlPageCount;
                                       },
                    RecoverOnFailure = (a, msg) =>
                                       {
                                           // If the unexpected message is a GuiMessage whose
                                           // category starts with 'E', it is acknowledged with
                                           // category 'E' and code 0, and Ex is set; the delegate
                                           // returns true whichever branch is taken.
                                           GuiMessage message = msg as GuiMessage;
                                           if (message != null && message.Category[0] == 'E')
                                           {
                                               _context.Proto.SendQuick(
                                                   GuiCommand.Ack('E', 0));
                                               _context.Ex = new Exception("error, possibly no file found");
                                           }
                                           return true;
                                       }
                };

            // The header is acknowledged after its wait completes, including when that wait went
            // through the recovery delegate.
            _context.Proto.SendQuick(GuiCommand.Ack(
                GuiMessageCategory.PAS, GuiXmlHeaderMessage.GUI_MESSAGE_CODE));

            // Example: a header with XmlPageCount 3 gives three page waits, each followed by an
            // acknowledgement, and the page texts are joined in arrival order.
            for (int i = 0; i < numXmlPages; i++)
            {
                yield return
                    new AtomicCommand
                    {
                        Command = _ => new NopCommand(),
                        JunkMessageTolerance = 2,
                        Result = ExpectedType.Is<GuiXmlPageMessage>(),
                        OnExpectedResult = (result, msg) =>
                                           {
                                               if (result == CommandResult.Success)
                                                 xml += ((GuiXmlPageMessage)msg).Xml;
                                           }
                    };

                _context.Proto.SendQuick(GuiCommand.Ack(
                    GuiMessageCategory.PAS, GuiXmlHeaderMessage.GUI_MESSAGE_CODE));
            }

            // The joined text is loaded and written back out through an in-memory stream, so the
            // returned string is the indented form rather than the raw page text.
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.Unicode);
            XmlDocument document = new XmlDocument();

            // If the text is not well-formed XML, including the empty string when no pages
            // arrived, the XmlException is swallowed and Xml stays empty.
            try
            {
                document.LoadXml(xml);
                writer.Formatting = Formatting.Indented;
                document.WriteContentTo(writer);
                writer.Flush();
                stream.Flush();

                // Rewinds the stream after writing; otherwise the reader would start at the end
                // and return nothing.
                stream.Position = 0;

                StreamReader sreader = new StreamReader(stream);
                _context.Xml = sreader.ReadToEnd();
            }
            catch (XmlException) { }

            if (_context.Xml != string.Empty)
            {
                // A plain text replace, so any value written exactly as "True" or "False" in
                // quotes becomes "true" or "false" before MenuWizardXml parses it.
                _context.Xml =
                    _context.Xml.Replace("\"False\"", "\"false\"").Replace("\"True\"", "\"true\"");
                MenuWizardXml mwXml = new MenuWizardXml();

                // The extra wait happens only when parsing succeeds and Exit is set. On success it
                // acknowledges with PAS and the header code. On failure it acknowledges a 'P'
                // category message with 'P' and code 0, and returns false.
                if (mwXml.Parse(_context.Xml))
                    if (mwXml.Exit)
                    {
                        yield return
                            new AtomicCommand
                            {
                                Command = _ => new NopCommand(),
                                Result = ExpectedType.Is<GuiFunctionCompleteMessage>(),
                                OnExpectedResult = (a, msg) =>
                                                   _context.Proto.SendQuick(GuiCommand.Ack(
                                                       GuiMessageCategory.PAS, GuiXmlHeaderMessage.GUI_MESSAGE_CODE)),
                                RecoverOnFailure = (a, msg) =>
                                                   {
                                                       GuiMessage message = msg as GuiMessage;
                                                       if (message != null && message.Category[0] == 'P')
                                                           _context.Proto.SendQuick(
                                                                GuiCommand.Ack('P', 0));
                                                       return false;
                                                   }
                            };
                    }
            }

            // Reached only when no command in the list failed. Ex may still have been set by the
            // header's recovery path.
            _context.Callback(_context);
        }
    }
}
