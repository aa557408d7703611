/*
 * Starts a vehicle-file build on a GUI-protocol device and reports progress through one caller
 * callback. BuildVehicle puts the protocol and callback into a context and hands the iterator to
 * RunCommandList. The iterator sends the build command, polls for percent-complete messages, then
 * waits for the function-complete message and acknowledges it. The callback fires on every
 * progress report, after the last step, and from the failure handler, so the caller tells these
 * apart by CompletionPercent, IsComplete and Ex.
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

	public static class ProtocolGUICommBuildExt
	{
		/// <summary>
		/// Passed to the caller's callback on every report; the setters are internal, so only this
		/// class fills it in.
		/// </summary>
		public class GUICommBuildVehicleContext : ToolkitResult
		{
			private IProtocol _Proto;
			public IProtocol Proto
			{
				get { return Throws<IProtocol>(_Proto); }
				internal set { _Proto = value; }
			}
			private Action<GUICommBuildVehicleContext> _Callback;
			internal Action<GUICommBuildVehicleContext> Callback
			{
				get { return _Callback; }
				set { _Callback = value; }
			}
			private double _CompletionPercent;
			public double CompletionPercent
			{
				get { return Throws<double>(_CompletionPercent); }
				internal set { _CompletionPercent = value; }
			}
			private bool _IsComplete;
			public bool IsComplete
			{
				get { return Throws<bool>(_IsComplete); }
				internal set { _IsComplete = value; }
			}
		}

		#region Build Vehicle
		public static void BuildVehicle(this IProtocol proto, Action<GUICommBuildVehicleContext> callback)
		{
			GUICommBuildVehicleContext context = new GUICommBuildVehicleContext()
			{
				Proto = proto,
				Callback = callback
			};
			proto.ModeHint = 1;
			proto.RunCommandList(BuildVehicleIterator, context,
				message => true,
				(failedCmd, ex) =>
				{
					// Prefers an exception already put on the context by the error check in the
					// progress step, so the caller sees that error rather than a generic batch
					// failure.
					if (ex == null)
						ex = context.Ex ?? new CommandBatchException(failedCmd);
					context.Ex = ex;
					callback(context);
				});
		}
		private static IEnumerator<AtomicCommand> BuildVehicleIterator(object context)
		{
			GUICommBuildVehicleContext Context = (GUICommBuildVehicleContext)context;

			yield return new AtomicCommand
			{
				Command = _ => GuiCommand.BuildVehicleFile,
				JunkMessageTolerance = 2,
				Result = ExpectedType.Is<GuiAckMessage>()
			};
			double completionPercent = 0;
			// The loop sees each new value because the step's handler writes this captured local
			// before the iterator is resumed; for example, a report of 40 polls again, while 100
			// or more moves on to the completion step.
			while (completionPercent < 100)
			{
				// A no-op command with a 20000 timeout gives the runner a step in which to wait
				// for the device's next progress message.
				yield return new AtomicCommand
				{
					Command = _ => new global::Devices.Communication.Protocol.Command.NopCommand().Timeout(20000),
					JunkMessageTolerance = 4,
					Result = ExpectedType.Is<GuiPercentCompleteMessage>(),
					OnExpectedResult = (result, msg) =>
					{
						completionPercent = ((GuiPercentCompleteMessage)msg).PercentComplete;
						Context.CompletionPercent = completionPercent;
						Context.Callback(Context);
					},
					DispositionOverride = (result, msg) =>
					{
						// If we got an Error, we need to abort. 
						GuiMessage GuiMsg = msg as GuiMessage;
						// Only the first character of the category is checked; the step fails, and
						// the failure handler calls back once with this Ex.
						if (GuiMsg != null && GuiMsg.Category[0] == 'E' && Context.Callback != null)
						{
							Context.Ex = new Exception("Error state");
							return CommandResult.Failed;
						}
						return result;
					}
				};
			}

			yield return new AtomicCommand
			{
				Command = _ => new NopCommand(),
				JunkMessageTolerance = 2,
				Result = ExpectedType.Is<GuiFunctionCompleteMessage>(),
				OnExpectedResult = (a, msg) =>
				{
					// The device's completion is acknowledged before IsComplete is set and before
					// the final callback below.
					Context.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.Complete, GuiCommand.BuildVehicleFile.Function));
					Context.IsComplete = true;
				}
			};

			Context.Callback(Context);
		}
		#endregion

	}
}
