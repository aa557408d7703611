/*
 * Sends two device requests over the GUI protocol, and both follow the same pattern: build a
 * GUICommDeviceInfoContext, set ModeHint, and run a one-step iterator through RunCommandList.
 * ReadDongleInformationAndVersion sends the dongle information request. AutoLog sends the enable
 * or disable command, chosen from its flag. In both, an ack counts only when its Type1 matches the
 * Function of the command sent, and the caller's callback gets the context either after the step
 * or from the failure handler with Ex set.
 */
using System;
using System.Collections.Generic;

using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit
{
	 
	public static class ProtocolGUICommDeviceInfoExt
	{
		 
		#region Read Device Information
		/// <summary>
		/// Shared by both requests; AutoLogEnabled is set and read only by the auto-log path.
		/// </summary>
		public class GUICommDeviceInfoContext : ToolkitResult
		{
			private bool _AutoLogEnabled;
			public bool AutoLogEnabled
			{
				get { return Throws<bool>(_AutoLogEnabled); }
				internal set { _AutoLogEnabled = value; }
			}
			private Action<GUICommDeviceInfoContext> _Callback;
			internal Action<GUICommDeviceInfoContext> Callback
			{
				get { return _Callback; }
				set { _Callback = value; }
			}
			private IProtocol _Proto;
			public IProtocol Proto
			{
				get { return Throws<IProtocol>(_Proto); }
				internal set { _Proto = value; }
			}
		}
		public static void ReadDongleInformationAndVersion(this IProtocol proto, Action<GUICommDeviceInfoContext> Callback)
		{
			GUICommDeviceInfoContext context = new GUICommDeviceInfoContext()
			{
				Callback = Callback,
				Proto = proto
			};
			proto.ModeHint = 1;
			proto.RunCommandList(ReadDongle, context,
				message => true,
				(failedCmd, ex) =>
				{
					// A failure reported without an exception still reaches the caller, wrapped in
					// a CommandBatchException for the failed command.
					if (ex == null)
						ex = new CommandBatchException(failedCmd);
					context.Ex = ex;
					Callback(context);
				});
		}
		private static IEnumerator<AtomicCommand> ReadDongle(object context)
		{
			GUICommDeviceInfoContext Context = (GUICommDeviceInfoContext)context;
			// The command is fetched once and captured, so the step's Command lambda returns this
			// same instance whenever it is invoked.
			ProtocolCommand gc = GuiCommand.ReadDongleInformationAndVersion;
			yield return new AtomicCommand()
			{
				Command = a => gc,
				Result = ExpectedType.Is<GuiAckMessage>(),
				JunkMessageTolerance = 5,
				DispositionOverride = (result, msg) =>
				{
					if (result == CommandResult.Success && msg is GuiMessage)
					{
						// This converts an expected result (e.g., checksum mismatch) to a failure 
						// result because the Function on the receive message does not match the 
						// Function of the send message. 
						ushort function = GuiCommand.ReadDongleInformationAndVersion.Function;
						if (((GuiMessage)msg).Type1 == function)
							result = CommandResult.Success;
						else
							result = CommandResult.MismatchedResponse;
					}
					return result;
				}
			};
			// Nothing from the ack is copied into the context, so reaching this line tells the
			// caller only that the step finished.
			Context.Callback(Context);
		}
		#endregion
		#region Auto-Log Control
		public static void AutoLog(this IProtocol proto, Action<GUICommDeviceInfoContext> Callback, bool autoLogEnabled)
		{
			GUICommDeviceInfoContext context = new GUICommDeviceInfoContext()
			{
				AutoLogEnabled = autoLogEnabled,
				Callback = Callback,
				Proto = proto
			};
			proto.ModeHint = 1;
			proto.RunCommandList(AutoLogSender, context,
				message => true,
				(failedCmd, ex) =>
				{
					if (ex == null)
						ex = new CommandBatchException(failedCmd);
					context.Ex = ex;
					Callback(context);
				});
		}
		private static IEnumerator<AtomicCommand> AutoLogSender(object context)
		{
			GUICommDeviceInfoContext Context = (GUICommDeviceInfoContext)context;
			// For example, autoLogEnabled true sends AutoLogEnable, and the check below then
			// requires the ack's Type1 to equal AutoLogEnable.Function; false uses the disable
			// command and its Function.
			ProtocolCommand gc = GuiCommand.AutoLogDisable;
			if (Context.AutoLogEnabled)
				gc = GuiCommand.AutoLogEnable;

			yield return new AtomicCommand()
			{
				Command = a => gc,
				Result = ExpectedType.Is<GuiAckMessage>(),
				JunkMessageTolerance = 5,
				DispositionOverride = (result, msg) =>
				{
					if (result == CommandResult.Success && msg is GuiMessage)
					{
						// This converts an expected result (e.g., checksum mismatch) to a failure 
						// result because the Function on the receive message does not match the 
						// Function of the send message. 
						if (((GuiMessage)msg).Type1 == (Context.AutoLogEnabled ?
								GuiCommand.AutoLogEnable.Function : GuiCommand.AutoLogDisable.Function))
							result = CommandResult.Success;
						else
							result = CommandResult.MismatchedResponse;
					}
					return result;
				}
			};
			// Reached once the runner resumes the iterator after its single step.
			Context.Callback(Context);
		}
		#endregion
	}
}
