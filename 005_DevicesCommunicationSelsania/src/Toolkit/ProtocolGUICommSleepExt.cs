/*
 * Puts the dongle into sleep mode and acknowledges its reply. Sleep builds a context and runs
 * SleepIterator through RunCommandList. The iterator first sends a sleep request that must be
 * answered with a GuiAckMessage. It then waits for a GuiMessage with the expected Type2 and acks
 * that message at once with SendQuick. The iterator calls the callback when both steps finish;
 * otherwise the failure handler sets Ex and calls it.
 */
using System;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;

using Common.Interfaces;

namespace Devices.Communication.Selsania.Toolkit
{
	public static class ProtocolGUICommSleepExt
	{
		public class GUICommSleepContext : ToolkitResult
		{
			private IProtocol _Proto;
			public IProtocol Proto
			{
				get
				{
					return Throws(_Proto);
				}
				internal set
				{
					_Proto= value;
				}
			}

			internal Action<GUICommSleepContext> Callback { get; set; }

		}

		public static void Sleep( this IProtocol proto, Action<GUICommSleepContext> Callback, ILog log = null )
		{
			var context = new GUICommSleepContext
			{
				Callback = Callback,
				Proto = proto
			};
			proto.ModeHint = 1L;
			proto.RunCommandList( SleepIterator, context, msg => true, (failedCmd, ex) =>
			 {
			     if (ex == null)
			         ex = new CommandBatchException(failedCmd);
			     context.Ex = ex;
			     Callback(context);
			 }
			);
		}

		public static System.Collections.Generic.IEnumerator<AtomicCommand> SleepIterator( object context )
		{
			GUICommSleepContext ctx = (GUICommSleepContext)context;
			yield return new AtomicCommand
			{
				Command=_=>GuiCommand.PutDongleIntoSleepMode,
				JunkMessageTolerance=2,
				Result=ExpectedType.Is<GuiAckMessage>()
			};

			// This step sends a NopCommand and then waits. The override returns Ok only for a
			// GuiMessage whose Type2 is 21982 and returns Retry for any other message, so
			// unrelated traffic keeps the step waiting.
			yield return new AtomicCommand
			{
				Command=_=>new NopCommand(),
				JunkMessageTolerance=2,
				Result=ExpectedType.Is<GuiMessage>(),
				DispositionOverride=(_,msg)=>msg is GuiMessage && ((GuiMessage)msg).Type2==21982?CommandResult.Ok:CommandResult.Retry,
				OnExpectedResult=(_,msg)=>
				{
					// @GUI-SLEEP@ Ack the sleep message to allow the device to advertise BLE again
					ctx.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.PANEL_REQUEST,GuiMessage.GUI_MESSAGE_CODE_SLEEP));
				}
			};

			ctx.Callback( ctx );
		}

	}
}
