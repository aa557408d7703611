using System;
using System.Collections.Generic;
using Common;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit
{
    /// <summary>
    /// Extension on IProtocol that writes a file-slot XML document to the tool in a fixed order:
    /// error guard, announce, header, 4 KB pages, then wait for completion.
    /// </summary>
    public static class ProtocolGUICommSetFileSlotsExt
    {
	    
		/// <summary>
		/// Carries the protocol, the XML and the callback through the command iterator. Ex is set
		/// on any failure, so the callback sees either success or the error.
		/// </summary>
		public class GUICommSetFileSlotsContext : global::Devices.Communication.Protocol.ToolkitResult
		{		

			private global::Devices.Communication.Interfaces.Protocol.IProtocol _Proto;
			private System.Action<ProtocolGUICommSetFileSlotsExt.GUICommSetFileSlotsContext> _Callback;

			/// <summary>
			/// The calling protocol, inherits all calling protocol properties
			/// </summary>
			public global::Devices.Communication.Interfaces.Protocol.IProtocol Proto { get { return Throws(this._Proto); } internal set { this._Proto = value; } }
			internal System.Action<ProtocolGUICommSetFileSlotsExt.GUICommSetFileSlotsContext> Callback { get { return this._Callback; } set { this._Callback = value; } }
			
			/// <summary>
			/// The file slot XML sent to the tool
			/// </summary>
			public string Xml { get { return Throws(this._Xml); } internal set { this._Xml = value; } }
			string _Xml = string.Empty;		}

		/// <summary>
		/// Builds the file slot XML for a single vehicle file slot
		/// </summary>
		public static string GenerateHarleyXml(int vehicleNumber, int fileSlotNumber, int csum, int swl)
		{
			// The four numbers are written in decimal as attribute values. Nothing is escaped, so
			// the result only depends on the integer formatting.
			return string.Format("<SCXML Version=\"1.00\" OEM=\"HARLEY\" Type=\"FileSlotCurrent\"><Vehicle Number=\"{0}\"><FileSlot Number=\"{1}\"><FileSlotData CSUM=\"{2}\" SWL=\"{3}\"/></FileSlot></Vehicle></SCXML>", vehicleNumber, fileSlotNumber, csum, swl);
		}
		
		/// <summary>
		/// Writes the file slot XML to the tool
		/// </summary>
		/// <param name="proto">A protocol handle</param>
		/// <param name="fileslotsxml">The file slot XML</param>
		/// <param name="callback">A delegate</param>
		public static void SetFileSlots(this global::Devices.Communication.Interfaces.Protocol.IProtocol proto, string fileslotsxml, System.Action<GUICommSetFileSlotsContext> callback)
		{	
			var context = new GUICommSetFileSlotsContext() { Proto = proto, Callback = callback };
			context.Xml = fileslotsxml;
			// Set before RunCommandList so the whole batch runs under this mode.
			proto.ModeHint = 1;
			proto.RunCommandList(SetFileSlotsIterator, context,
			    _cmd => true,
			    /// Called when a batch fails
			    /// Second argument is an exception origin: if ex is defined then the exception resulted from an iteration exception: otherwise trying failedCmd.Exception will yield the exception from within a command
			    (failedCmd, ex) =>
			    {
			        // A null ex means the failure came from a command rather than from the
			        // iterator itself: the device error a step kept, else a wrap of failedCmd, so
			        // the callback always receives a non-null Ex.
			        if(ex == null)
				        ex = context.Ex ?? new global::Devices.Communication.Protocol.CommandBatchException(failedCmd, null);
			        context.Ex = ex;
			        // On failure this is the only callback call, because the iterator stops before
			        // reaching its own call.
			        callback(context);
			    });        }
		
		static System.Collections.Generic.IEnumerator<global::Devices.Communication.Protocol.AtomicCommand> SetFileSlotsIterator(object context)
		{
			global::Devices.Communication.Protocol.AtomicCommand resultGuiErrorCode;

			// Cached on the first page so that every page command shares one recovery delegate
			// instead of allocating a new one per page.
			Func<CommandResult, ProtocolMessage, bool> _onResult = null;

			var Context = (GUICommSetFileSlotsContext)context;
			var length = new byte[4];
			byte[] payload = null;
			ushort pageCount = 0;

			var bCount = new byte[2];

			// The length is the character count of the string, not the byte count. The two match
			// only because the text is later encoded as ASCII, one byte per character.
			BinaryHelper.WriteBigEndianUInt(length, 0, (uint)Context.Xml.Length);
			// The page count rounds up, so 0x2001 characters give 3 pages: 4096 + 4096 + 1. An
			// empty string gives 0 pages, and the loop below then sends nothing.
			BinaryHelper.WriteBigEndianShort(bCount, 0, (ushort)Math.Ceiling((double)Context.Xml.Length / 0x1000));

			// Report a pending tool error first
			resultGuiErrorCode = ToolkitHelpers.ErrorGuard(Context.Proto);
			// ErrorGuard returns null when no command is needed. In that case nothing is yielded
			// and the announce is sent first.
			if (null != resultGuiErrorCode)
				yield return resultGuiErrorCode;

			// Announce the file slot data
			yield return
			    new AtomicCommand() { Command = _ => GuiCommand.WriteSelectedFileSlots(length).Timeout(10000)
			            , JunkMessageTolerance = 0x04
			            , Result = ExpectedType.Is<GuiAckMessage>()
			            , RecoverOnFailure = (result, msg) =>
			            {
			                var req = msg as GuiMessage;
			                // An 'S' message whose high byte of Type2 is 0x0E is treated as a
			                // device error. It is acked so the tool can continue, and its code is
			                // kept in Ex. Returning false lets the batch fail.
			                if (req != null && req.Category[0] == 'S' && 
			                    (req.Type2 & 0xFF00) == 0x0E00)
			                {
			                    Context.Proto.SendQuick(GuiCommand.Ack(req.Category[0], req.Type1));
			                    Context.Ex = new Exception(string.Format("Error: {0:X4}", req.Type2));
			                }
			                return false;
			            }
			                  };

			// Header layout: 4-byte big-endian total length, 2-byte big-endian page count, then
			// the 2-byte page size 0x1000.
			payload = new byte[8];
			System.Buffer.BlockCopy(length, 0, payload, 0, 4);
			System.Buffer.BlockCopy(bCount, 0, payload, 4, 2);
			BinaryHelper.WriteBigEndianShort(payload, 6, 0x1000);

			// Send new image initial command
			yield return
			    new AtomicCommand() { Command = _ => GuiCommand.XMLHeaderMessage(0x10, payload).Timeout(10000)
			            , JunkMessageTolerance = 5
			            , Result = ExpectedType.Is<GuiAckMessage>()
			            , RecoverOnFailure = (result, msg) =>
			            {
			                var req = msg as GuiMessage;
			                if (req != null && req.Category[0] == 'S' && 
			                    (req.Type2 & 0xFF00) == 0x0E00)
			                {
			                    Context.Proto.SendQuick(GuiCommand.Ack(req.Category[0], req.Type1));
			                    Context.Ex = new Exception(string.Format("Error: {0:X4}", req.Type2));
			                }
			                return false;
			            }
			                  };

			// Begin payload writing
			var xmlBytes = new System.Text.ASCIIEncoding().GetBytes(Context.Xml);
			var xmlLength = Context.Xml.Length;
			
			// Pages are numbered from 0x7001, because the counter is incremented before each send.
			// The second page is 0x7002.
			pageCount = 0x7000;
			for(int pos = 0; pos < xmlLength; ) {

			    // The Command lambda captures pageCount and xmlPage, so the command must run
			    // before the loop advances. Otherwise it would read a later page number.
			    ++pageCount;
			    // read this amount of bytes from the xml string				
			    var xmlPage = new byte[Math.Min(xmlLength - pos, 0x1000)];
				System.Buffer.BlockCopy(xmlBytes, pos, xmlPage, 0, xmlPage.Length);
				pos += xmlPage.Length;

				yield return
				    new AtomicCommand() { Command = _ => GuiCommand.XMLPageMessage(0x10, pageCount, xmlPage).Timeout(10000)
				            , JunkMessageTolerance = 0x04
				            , Result = ExpectedType.Is<GuiAckMessage>()
				            , RecoverOnFailure = _onResult
				                     ?? (_onResult = (result,msg) =>
                                        {
                                            var req = msg as GuiMessage;
                                            if (req != null && req.Category[0] == 'S' && 
                                                (req.Type2 & 0xFF00) == 0x0E00)
                                            {
                                                Context.Proto.SendQuick(GuiCommand.Ack(req.Category[0], req.Type1));
                                                Context.Ex = new Exception(string.Format("Error: {0:X4}", req.Type2));
                                            }
                                            return false;
                                        })
				}
				          ;
			}

			// All data written
		    yield return
				new AtomicCommand() { Command = _ => new NopCommand().Timeout(10000)
			            , JunkMessageTolerance = 5
			            , Result = ExpectedType.Is<GuiFunctionCompleteMessage>()
				            , OnExpectedResult = (a,msg) =>
				                {
				                    // The completion message must be acked with type 0x0010, the
				                    // same data type used in the header and page commands.
				                    Context.Proto.SendQuick(
                                    GuiCommand.Ack(GuiMessageCategory.Complete, 0x0010));
				                }
				            , RecoverOnFailure = (result, msg) =>
                                {
                                    var req = msg as GuiMessage;
                                    if (req != null && req.Category[0] == 'S' && 
                                        (req.Type2 & 0xFF00) == 0x0E00)
                                    {
                                        Context.Proto.SendQuick(GuiCommand.Ack(req.Category[0], req.Type1));
                                        Context.Ex = new Exception(string.Format("Error: {0:X4}", req.Type2));
                                    }
                                    return false;
                                }
			        };

			// This is the success path, reached only if every yielded command succeeded.
			Context.Callback(Context);
		    yield break;
		}
    }
}
