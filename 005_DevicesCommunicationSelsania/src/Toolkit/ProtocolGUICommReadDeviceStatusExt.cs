/*
 * Reads the device and vehicle status as XML over the GUI protocol. ReadDeviceStatus builds a
 * context and gives the iterator to RunCommandList, which runs each yielded AtomicCommand in turn.
 * The iterator yields an error guard when one exists, then sends the status request, reads a
 * header with the page count, and reads and acknowledges each page. It then waits for function
 * complete, strips non-printable characters, and stores indented XML in the context before calling
 * back. The delegates share the captured locals numXmlPages and xml with the iterator body.
 */
using System;
using System.Collections.Generic;
using Devices.Communication;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Selsania.Toolkit;
using System.Xml;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace Devices.Communication.Selsania.Toolkit
{
	public static class ProtocolGUICommReadDeviceStatusExt 
	{
		////////////////////////////////////////////////////////////////////
		/// Context for passing extra data (design by contract)
		////////////////////////////////////////////////////////////////////
		public class GUICommReadDeviceStatusContext : ToolkitResult
		{ 
			IProtocol _Proto;
			public IProtocol Proto { get{ return Throws( _Proto );} internal set{ _Proto = value; } }
			Action<GUICommReadDeviceStatusContext> _Callback;
			internal Action<GUICommReadDeviceStatusContext> Callback { get{ return _Callback; } set{ _Callback = value; } }
			string _Xml = string.Empty;
			public string Xml { get{ return Throws( _Xml );} internal set{ _Xml = value; } }
		}

		public static void ReadDeviceStatus(
			this IProtocol proto,
			Action<GUICommReadDeviceStatusContext> callback
		)
		{
			// Xml starts empty, so a failed parse still leaves a non-null string for the callback.
			GUICommReadDeviceStatusContext ctx = new GUICommReadDeviceStatusContext{ Proto = proto, Callback = callback }; 
			proto.ModeHint = Mode.PASSTHRU;

			// When the list fails without an exception, the failure delegate stores a
			// CommandBatchException naming the failed command, so Ex is set on that path.
			proto.RunCommandList<GUICommReadDeviceStatusContext>(
				ReadDeviceStatusIterator,
				ctx,
				delegate(ProtocolMessage _){ return true; },
				delegate(AtomicCommand failedCmd, Exception ex) { if(ex == null) ex = new CommandBatchException(failedCmd, null); ctx.Ex = ex; callback(ctx); }
			);
		}

		static IEnumerator<AtomicCommand> ReadDeviceStatusIterator( /* yield return <AtomicCommand>, dependent on current state using Current */ object context ) {
			// Send GUI command (command)
			AtomicCommand guard = ToolkitHelpers.ErrorGuard(((GUICommReadDeviceStatusContext)context).Proto);
			// ErrorGuard may return null, in which case no guard step runs.
			if (guard != null)
				yield return guard;
			yield return new AtomicCommand {
				Command = _ => GuiCommand.ReadDongleAndVehicleStatus,
				JunkMessageTolerance = 2,
				Result = ExpectedType.Is<GuiAckMessage>(),
			};

			// Read XML response (command)
			int numXmlPages = 0;
			string xml = string.Empty;
			yield return new AtomicCommand
			{
				Command = _ => new NopCommand(),
				JunkMessageTolerance = 2,
				Result = ExpectedType.Is<GuiXmlHeaderMessage>(),
				OnExpectedResult = delegate( CommandResult result, ProtocolMessage msg ) {
					// only update the page count if we get an OK
					if (result==CommandResult.OK) {
						// If the header is not OK, the count stays 0 and the page loop reads
						// nothing.
						numXmlPages=((GuiXmlHeaderMessage)msg).XmlPageCount;
					}
				}
			};

			((GUICommReadDeviceStatusContext)context).Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.XML,GuiMessageType.ReadDeviceStatus));

			// Each page is acknowledged after it arrives.
			for (int i = 0; i < numXmlPages; i++)
			{
				yield return new AtomicCommand
				{
					Command = _ => new NopCommand(),
					JunkMessageTolerance = 2,
					Result = ExpectedType.Is<GuiXmlPageMessage>(),
					OnExpectedResult = delegate(CommandResult result, ProtocolMessage msg)
					{
						// No errors yet, so append XML
						if (result == CommandResult.OK) {
							// Pages are joined in arrival order. For example, pages "<s>" and
							// "</s>" give "<s></s>".
							xml += ((GuiXmlPageMessage)msg).Xml;
						}
					}
				};

				((GUICommReadDeviceStatusContext)context).Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.XML,GuiMessageType.ReadDeviceStatus));
			}

			// RecoverOnFailure returns true, so a missing function-complete message does not end
			// the list and the XML is still parsed.
			yield return new AtomicCommand
			{
				Command = _ => new NopCommand(),
				Result = ExpectedType.Is<GuiFunctionCompleteMessage>(),

				// Acknowledge the function complete
				OnExpectedResult = delegate(CommandResult _, ProtocolMessage msg)
				{
					((GUICommReadDeviceStatusContext)context).Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.XML,GuiMessageType.ReadDeviceStatus));
				},

				RecoverOnFailure = delegate( CommandResult _, ProtocolMessage msg ) { return true; } // on no response, just continue
			};

			// The class [^ -~] keeps only characters from space (0x20) to tilde (0x7E). So
			// "<a>\r\n1</a>" becomes "<a>1</a>", and tabs and non-ASCII characters are dropped
			// too.
			string cleanString = System.Text.RegularExpressions.Regex.Replace(xml, @"[^ -~]", string.Empty);

			//FORMAT the xml properly with indentation.
			MemoryStream stream = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(stream, Encoding.Unicode);
			XmlDocument doc = new XmlDocument();
			// With a null resolver, LoadXml does not fetch external resources that the XML
			// references.
			doc.XmlResolver = null;

			try
			{
				// If the string is empty or malformed, an XmlException is thrown and caught. Xml
				// then stays empty and Ex is not set, but the callback below still runs.
				doc.LoadXml(cleanString);

				writer.Formatting = System.Xml.Formatting.Indented;

				doc.WriteContentTo(writer);
				writer.Flush();
				stream.Flush();

				// The stream is rewound so the reader starts at the written output rather than at
				// its end.
				stream.Position = 0;
				StreamReader sr = new StreamReader(stream);
				((GUICommReadDeviceStatusContext)context).Xml = sr.ReadToEnd();
			}
			catch (XmlException e)
			{
				//CATCH: Invalid XML format received.
			}
			//ASSIGN: Parsed XML with formatting.

			// Notify of result
			((GUICommReadDeviceStatusContext)context).Callback(((GUICommReadDeviceStatusContext)context));
		}
	}
}
