/*
 * Clears a vehicle's stored DTCs on a GUI-protocol device in two steps: it sends the clear command
 * and waits for its ack, then waits for the function-complete message and acknowledges it.
 * ClearDTCs builds the context and runs the iterator through RunCommandList. The caller's callback
 * gets the context either when the iterator ends or from the failure handler with Ex set.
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
using System.Timers;

namespace Devices.Communication.Selsania.Toolkit
{
	public static class ProtocolGUICommClearDTCsExt
	{
		#region Clear DTCs 
		public class GUICommClearDTCsContext : ToolkitResult
		{
			private IProtocol _Proto;
			public IProtocol Proto
			{
				get { return Throws<IProtocol>(_Proto); }
				internal set { _Proto = value; }
			}
			private Action<GUICommClearDTCsContext> _Callback;
			internal Action<GUICommClearDTCsContext> Callback
			{
				get { return _Callback; }
				set { _Callback = value; }
			}
		}
		public static void ClearDTCs(this IProtocol proto, Action<GUICommClearDTCsContext> Callback)
		{
			GUICommClearDTCsContext context = new GUICommClearDTCsContext()
			{
				Callback = Callback,
				Proto = proto
			};
			proto.ModeHint = 1;
			proto.RunCommandList(ClearDTCsIterator, context,
				message => true,
				(failedCmd, ex) =>
				{
					// No step here sets Ex itself, so a failure that arrives without an exception
					// is reported as a CommandBatchException for the failed command.
					if (ex == null)
						ex = new CommandBatchException(failedCmd);
					context.Ex = ex;
					Callback(context);
				});
		}

		public static IEnumerator<AtomicCommand> ClearDTCsIterator(object context)
		{
			GUICommClearDTCsContext Context = (GUICommClearDTCsContext)context;

			yield return new AtomicCommand
			{
				Command = _ => GuiCommand.ClearVehicleDTCs,
				JunkMessageTolerance = 2,
				Result = ExpectedType.Is<GuiAckMessage>()
			};

			// The no-op send only gives the runner a step in which to wait for the device's
			// completion message.
			yield return new AtomicCommand
			{
				Command = _ => new NopCommand(),
				JunkMessageTolerance = 2,
				Result = ExpectedType.Is<GuiFunctionCompleteMessage>(),
				OnExpectedResult = (a, msg) =>
				{
					Context.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.Complete, GuiCommand.ClearVehicleDTCs.Function));
				}
			};

			Context.Callback(Context);
		}
		#endregion
	}
}
