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
    /// Same sequence as the file-slot writer but with data type 0x0D. There is no per-command
    /// timeout and no device-error recovery, so a device error fails the batch without an error
    /// code in Ex.
    /// </summary>
    public static class ProtocolGUICommSetOptionsExt
    {
	    
		public class GUICommSetOptionsContext : global::Devices.Communication.Protocol.ToolkitResult
		{		

			private global::Devices.Communication.Interfaces.Protocol.IProtocol _Proto;
			private System.Action<ProtocolGUICommSetOptionsExt.GUICommSetOptionsContext> _Callback;

			/// <summary>
			/// The calling protocol, inherits all calling protocol properties
			/// </summary>
			public global::Devices.Communication.Interfaces.Protocol.IProtocol Proto { get { return Throws(this._Proto); } internal set { this._Proto = value; } }
			internal System.Action<ProtocolGUICommSetOptionsExt.GUICommSetOptionsContext> Callback { get { return this._Callback; } set { this._Callback = value; } }
			
			/// <summary>
			/// The vehicle option settings XML sent to the tool
			/// </summary>
			public string Xml { get { return Throws(this._Xml); } internal set { this._Xml = value; } }
			string _Xml = string.Empty;		}

		/// <summary>
		/// Builds the file slot XML for a single vehicle file slot
		/// </summary>
		public static string GenerateHarleyXml(int vehicleNumber, int fileSlotNumber, int csum, int swl)
		{
			return string.Format("<SCXML Version=\"1.00\" OEM=\"HARLEY\" Type=\"FileSlotCurrent\"><Vehicle Number=\"{0}\"><FileSlot Number=\"{1}\"><FileSlotData CSUM=\"{2}\" SWL=\"{3}\"/></FileSlot></Vehicle></SCXML>", vehicleNumber, fileSlotNumber, csum, swl);
		}
		
		/// <summary>
		/// Writes the vehicle option settings XML to the tool
		/// </summary>
		/// <param name="proto">A protocol handle</param>
		/// <param name="optionsxml">The vehicle option settings XML</param>
		/// <param name="callback">A delegate</param>
		public static void SetOptions(this global::Devices.Communication.Interfaces.Protocol.IProtocol proto, string optionsxml, System.Action<GUICommSetOptionsContext> callback)
		{	
			var context = new GUICommSetOptionsContext() { Proto = proto, Callback = callback };
			context.Xml = optionsxml;
			proto.ModeHint = 1;
			proto.RunCommandList(SetOptionsIterator, context,
			    _cmd => true,
			    /// Called when a batch fails
			    /// Second argument is an exception origin: if ex is defined then the exception resulted from an iteration exception: otherwise trying failedCmd.Exception will yield the exception from within a command
			    (failedCmd, ex) =>
			    {
			        // Without this, a command-side failure would reach the callback with a null
			        // Ex.
			        if(ex == null)
				        ex = new global::Devices.Communication.Protocol.CommandBatchException(failedCmd, null);
			        context.Ex = ex;
			        callback(context);
			    });        }
		
		static System.Collections.Generic.IEnumerator<global::Devices.Communication.Protocol.AtomicCommand> SetOptionsIterator(object context)
		{
			global::Devices.Communication.Protocol.AtomicCommand resultGuiErrorCode;

			var Context = (GUICommSetOptionsContext)context;
			var length = new byte[4];
			byte[] payload = null;
			ushort pageCount = 0;

			var bCount = new byte[2];

			// The length is the character count. It matches the byte count because of the ASCII
			// encoding below.
			BinaryHelper.WriteBigEndianUInt(length, 0, (uint)Context.Xml.Length);
			// The page count rounds up: 5000 characters give 2 pages.
			BinaryHelper.WriteBigEndianShort(bCount, 0, (ushort)Math.Ceiling((double)Context.Xml.Length / 0x1000));

			// Report a pending tool error first
			resultGuiErrorCode = ToolkitHelpers.ErrorGuard(Context.Proto);
			if (null != resultGuiErrorCode)
				yield return resultGuiErrorCode;

			// Announce the option settings
			yield return
			    new AtomicCommand() { Command = _ => GuiCommand.WriteSelectedVehicleOptionSettings(length)
			            , JunkMessageTolerance = 0x02
			            , Result = ExpectedType.Is<GuiAckMessage>()
			    };

			// Header: 4-byte length, 2-byte page count and 2-byte page size, all big-endian.
			payload = new byte[8];
			System.Buffer.BlockCopy(length, 0, payload, 0, 4);
			System.Buffer.BlockCopy(bCount, 0, payload, 4, 2);
			BinaryHelper.WriteBigEndianShort(payload, 6, 0x1000);

			// Send new image initial command
			yield return
			    new AtomicCommand() { Command = _ => GuiCommand.XMLHeaderMessage(0x0D, payload)
			            , JunkMessageTolerance = 0x02
			            , Result = ExpectedType.Is<GuiAckMessage>()
			    };

			// Begin payload writing
			var xmlBytes = new System.Text.ASCIIEncoding().GetBytes(Context.Xml);
			var xmlLength = Context.Xml.Length;
			
			// The first page sent is numbered 0x7001.
			pageCount = 0x7000;
			for(int pos = 0; pos < xmlLength; ) {

			    // pageCount is captured by the lambda, so the command must run before the next
			    // iteration changes it.
			    ++pageCount;
			    // read this amount of bytes from the xml string				
			    var xmlPage = new byte[Math.Min(xmlLength - pos, 0x1000)];
				System.Buffer.BlockCopy(xmlBytes, pos, xmlPage, 0, xmlPage.Length);
				pos += xmlPage.Length;

				yield return
				    new AtomicCommand() { Command = _ => GuiCommand.XMLPageMessage(0x0D, pageCount, xmlPage)
				            , JunkMessageTolerance = 0x02
				            , Result = ExpectedType.Is<GuiAckMessage>()
				    };
			}

			// All data written
		    yield return
				new AtomicCommand() { Command = _ => new NopCommand()
			            , JunkMessageTolerance = 5
			            , Result = ExpectedType.Is<GuiMessage>()
			            , DispositionOverride = (_,msg) => 
                                ((msg is GuiMessage) && (((GuiMessage)msg).Type2 == 21982)) // Signals the last Ack, which is nonstandard
                                ? default(CommandResult)
                                : CommandResult.Ok | CommandResult.ExpectedResult // Typical ACK
				            , OnExpectedResult = (a,msg) =>
				                {
				                    // The final message is acked with the options data type
				                    // 0x000D.
				                    Context.Proto.SendQuick(
                                    GuiCommand.Ack(GuiMessageCategory.Complete, 0x000D));
				                }
				                
			        };

			// Reached only when all preceding commands succeeded.
			Context.Callback(Context);
		    yield break;
		}
    }
}
