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

namespace Devices.Communication.Selsania.Toolkit
{
	/// <summary>
	/// Extension that asks the device for history DTCs, gathers the paged XML reply and passes it,
	/// indented, to the caller's callback. NoDTCsFound is set when the device reports none.
	/// </summary>
	public static class ProtocolGUICommReadDTCsExt 
	{
		////////////////////////////////////////////////////////////////////
		/// Context for passing extra data (design by contract)
		////////////////////////////////////////////////////////////////////
		public class GUICommReadDTCsContext : ToolkitResult
		{ 
			IProtocol _Proto;
			public IProtocol Proto { get{ return Throws( _Proto );} internal set{ _Proto = value; } }
			Action<GUICommReadDTCsContext> _Callback;
			internal Action<GUICommReadDTCsContext> Callback { get{ return _Callback; } set{ _Callback = value; } }
			string _Xml = string.Empty;
			public string Xml { get{ return Throws( _Xml );} internal set{ _Xml = value; } }
			bool _NoDTCsFound;
			public bool NoDTCsFound { get{ return Throws( _NoDTCsFound );} internal set{ _NoDTCsFound = value; } }
		}


		public static void ReadDTCs(
			this IProtocol proto,
			Action<GUICommReadDTCsContext> callback
		)
		{
			GUICommReadDTCsContext ctx = new GUICommReadDTCsContext{ Proto = proto, Callback = callback, NoDTCsFound = false };
			proto.ModeHint = Mode.PASSTHRU;

			proto.RunCommandList<GUICommReadDTCsContext>(
				ReadDTCsIterator,
				ctx,
				delegate(ProtocolMessage _){ return true; },
				delegate(AtomicCommand failedCmd, Exception ex) {
					// A device error keeps its own Ex; "no DTCs" is no error.
					if(ex == null) ex = ctx.Ex;
					if(ex == null && !ctx.NoDTCsFound) ex = new CommandBatchException(failedCmd, null);
					ctx.Ex = ex; callback(ctx); }
			);
		}

		/// <summary>
		///		 *Request History DTCs
		///		 *Read XML Header
		///		 *Acknowledge
		///		 *Read XML pages, acknowledging each
		///		 *Wait for Function Complete and acknowledge
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		static IEnumerator<AtomicCommand> ReadDTCsIterator( /* yield return <AtomicCommand>, dependent on current state using Current */ object context ) {
			// Send GUI command (command)
			yield return new AtomicCommand {
				Command = _ => GuiCommand.ReadVehicleDTCs,
				JunkMessageTolerance = 2,
				Result = ExpectedType.Is<GuiAckMessage>(),
				DispositionOverride = delegate( CommandResult result, ProtocolMessage msg ) {
					GuiMessage rs = msg as GuiMessage;
					if (rs!=null && !rs.IsPartial) {
						// A device error has all of the bits in 0x0E00 set in Type2. One more ack
						// is sent to clear the device before the step fails.
						if ((rs.Type2&0x0E00)==0x0E00) {
							// this is a failure, so send another ack to clear...
							((GUICommReadDTCsContext)context).Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.XML,GuiMessageType.HistoryDTCs));
							return CommandResult.Failed;
						}
							
						// Check Category
						if (rs.Category .CompareTo ("P" ) == 0)
						{
							((GUICommReadDTCsContext)context).NoDTCsFound = true;
							
							// Category "P" is taken to mean no stored codes. NoDTCsFound is set
							// and the step fails, so the list's failure delegate calls back, with
							// no Ex.
							return CommandResult.Failed;
						}					
					}
					return result;
				},
			};

			// Read XML Length
			int numXmlPages=0;
			yield return new AtomicCommand
			{
				Command = _ => new NopCommand(),
				JunkMessageTolerance = 2,
				Result = ExpectedType.Is<GuiXmlHeaderMessage>(),
				OnExpectedResult = delegate( CommandResult result, ProtocolMessage msg ) {
					// only update the page count if we get an OK
					if (result==CommandResult.OK) {
						// If the header fails, the count stays 0. No pages are read and the
						// function-complete wait follows directly.
						numXmlPages=((GuiXmlHeaderMessage)msg).XmlPageCount;
					}
				},

				DispositionOverride = delegate( CommandResult result, ProtocolMessage msg ) {
					GuiMessage rs = msg as GuiMessage;
					if (rs!=null && !rs.IsPartial) {
						// Ex holds the Type2 value in hex, and Failed ends the list: the failure
						// delegate in ReadDTCs calls back once, with that Ex.
						if ((rs.Type2&0x0E00)==0x0E00) {
							// this is a failure, so send another ack to clear...
							((GUICommReadDTCsContext)context).Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.XML,GuiMessageType.HistoryDTCs));
							// abort the entire command list here...
							((GUICommReadDTCsContext)context).Ex = new Exception(string.Format("Error: {0:X}",rs.Type2));
							return CommandResult.Failed;
						}
						
						// Check Category
						if (rs.Category .CompareTo ("P" ) == 0)
						{
							((GUICommReadDTCsContext)context).NoDTCsFound = true;
							
							// As with the request step, a "P" category means no DTCs, and the
							// failure delegate calls back.
							return CommandResult.Failed;
						}
						
					}
					return result;
				}
			};

			// Send Ack
			((GUICommReadDTCsContext)context).Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.XML,GuiMessageType.HistoryDTCs));

			// Declared after the header step so each page handler closure appends to this one
			// local across iterations.
			string xml = string.Empty;
			for (int i=0; i<numXmlPages; i++) {
				// Read XML
				yield return new AtomicCommand
				{
					Command = _ => new NopCommand(),
					JunkMessageTolerance = 2,
					Result = ExpectedType.Is<GuiXmlPageMessage>(),
					OnExpectedResult = delegate(CommandResult result, ProtocolMessage msg)
					{
						// No errors yet, so append XML
						if (result == CommandResult.OK) {
							// Page text is concatenated unfiltered. Unlike the status read,
							// control characters are not stripped before parsing.
							xml += ((GuiXmlPageMessage)msg).Xml;
						}
					}
				};

				// Send Ack
				((GUICommReadDTCsContext)context).Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.XML,GuiMessageType.HistoryDTCs));

			}

			// Wait for Function Complete
			yield return new AtomicCommand
			{
				Command = _ => new NopCommand(),
				Result = ExpectedType.Is<GuiMessage>(),
				
				DispositionOverride = delegate( CommandResult result, ProtocolMessage msg ) {
				// Function complete is recognised by Type2 0x55DE rather than by message class.
				// Any other message counts as Unexpected, and there is no RecoverOnFailure here.
				if (msg is GuiMessage && ((GuiMessage)msg).Type2 == 0x55DE)
					return CommandResult.OK;
				else
					return CommandResult.Unexpected;
				},
				
				// Acknowledge the function complete
				OnExpectedResult = delegate(CommandResult _, ProtocolMessage msg)
				{
					((GUICommReadDTCsContext)context).Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.XML,GuiMessageType.HistoryDTCs));
				},
			};

			//FORMAT the xml properly with indentation.
			MemoryStream stream = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(stream, Encoding.Unicode);
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;

			try
			{
				// With zero pages the string is empty, LoadXml throws, and the callback delivers
				// that error as Ex.
				doc.LoadXml(xml);
				
				writer.Formatting = System.Xml.Formatting.Indented;

				doc.WriteContentTo(writer);
				writer.Flush();
				stream.Flush();

				stream.Position = 0;
				StreamReader sr = new StreamReader(stream);
				((GUICommReadDTCsContext)context).Xml = sr.ReadToEnd();
			}
			catch (XmlException e)
			{
				//CATCH: Invalid XML format received.
				((GUICommReadDTCsContext)context).Ex = e;
			}
			//ASSIGN: Parsed XML with formatting.

			// Notify of result
			((GUICommReadDTCsContext)context).Callback(((GUICommReadDTCsContext)context));
		}
	}
}
