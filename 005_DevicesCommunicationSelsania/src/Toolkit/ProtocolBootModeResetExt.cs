/*
 * Puts a device into bootloader mode as a command sequence run by RunCommandList. A
 * BootModeResetContext carries the cipher, protocol, programmer, mode flag and callback between
 * steps. InitEncryption either finds the device already in bootloader mode or syncs the cipher; if
 * needed, SecureRead then supplies bytes that are sent with EnterBootMode. The sequence ends by
 * closing the channel and calling the callback, and a failed command or read error reaches the
 * same callback with Ex set.
 */
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Interfaces.Toolkit;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using static Devices.Communication.Selsania.Protocol.ToolkitLogging;
using System;
using System.Collections.Generic;
using Common.Interfaces;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolBootModeResetExt
    {
        /// <summary>
        /// Every public getter passes its field through the inherited Throws helper, and the
        /// setters are internal, so only this extension fills the context.
        /// </summary>
        public class BootModeResetContext : global::Devices.Communication.Protocol.ToolkitResult { 
            private ICipher _Decrypt;
            private IProtocol _Proto;
            private bool _InBootLoaderMode;
            private Action<BootModeResetContext> _Callback;
            private IProgrammer _Programmer;

            public ICipher Decrypt {
                get {
                    return this.Throws<ICipher>(_Decrypt);
                }
                internal set {
                    this._Decrypt = value;
                }
            }

            public IProtocol Proto {
                get { return this.Throws<IProtocol>(_Proto);}
                internal set {
                    this._Proto = value;
                }
            }

            public bool InBootLoaderMode {
                get {
                    return this.Throws<bool>(_InBootLoaderMode);
                }
                internal set {
                    this._InBootLoaderMode = value;
                }
            }

            internal Action<BootModeResetContext> Callback {
                get { return this._Callback; }
                set {
                    this._Callback = value;
                }
            }

            public IProgrammer Programmer {  
                get { return this.Throws<IProgrammer>(_Programmer); }
                internal set {
                    this._Programmer = value;
                }
            }
        }

        public static void BootModeReset(this IProtocol Proto, ICipher Encrypter, Action<BootModeResetContext> Callback, IProgrammer programmer = null) {
            var context = new BootModeResetContext() { Decrypt = Encrypter == null ? Proto.Crypto : Encrypter, Callback = Callback, Proto = Proto, Programmer = programmer };
            Log.Diag("dev_tkit", "Preparing tuner for bootloader mode...");
            // A command failure that arrives without an exception gets a CommandBatchException
            // naming the failed command, so the callback always sees a non-null Ex on this path.
            Proto.RunCommandList(BootModeResetStatic, context,
                (msg) => true, 
                (failedCmd, ex) => {
                    if (ex == null)
                        ex = new global::Devices.Communication.Protocol.CommandBatchException(failedCmd, null);
                    context.Ex = ex;
                    Callback(context);
                });
        }

        /// <summary>
        /// The code between yields runs when RunCommandList pulls the next command, so checks such
        /// as InBootLoaderMode read what the earlier command's handlers set.
        /// </summary>
        private static IEnumerator<AtomicCommand> BootModeResetStatic(object context) {
            BootModeResetContext Context = (BootModeResetContext)context;
            Context.Proto.ModeHint = MessageStreamReader.MODE_INDETERMINATE;
            yield return new AtomicCommand()
            {
                Command = (_) => SerialCommand.InitEncryption,
                Result = ExpectedType.Is<SerialAckMessage>(),
                DispositionOverride = (global::Devices.Communication.Protocol.CommandResult result, global::Devices.Communication.Protocol.Message.ProtocolMessage msg) =>
                {
                    // A BootLoaderMessage with a Processed result is promoted to Completed and
                    // marks the device as already in bootloader mode.
                    if (result == global::Devices.Communication.Protocol.CommandResult.Processed && msg is BootLoaderMessage)
                    {
                        Context.InBootLoaderMode = true;
                        return global::Devices.Communication.Protocol.CommandResult.Completed;
                    }
                    if (result == global::Devices.Communication.Protocol.CommandResult.Completed)
                        Context.Proto.ModeHint = 2;
                    return result;
                },
                OnExpectedResult = (result, msg) => {
                    // The cipher is synchronised only when the disposition above did not set
                    // InBootLoaderMode.
                    if (Context.InBootLoaderMode)
                        Log.Diag("dev_tkit", "Device already in bootloader mode");
                    else
                    {
                        Context.Decrypt.Synchronize();
                        Log.Diag("dev_tkit", "Device encryption sync'ed with host");
                    }
                }
            };
            // The flag is set before the channel is closed at the end, and only when a programmer
            // was given.
            if (Context.Programmer != null) {
                Context.Programmer.PlannedDisconnect = true;
            }
            if (!Context.InBootLoaderMode) {
                byte[] encrypted = null;
                // The callback may run later, so the two captured variables are polled below
                // instead of being read right away.
                Context.Decrypt.SecureRead(64, (bytes, exception) =>
                {
                    if(exception != null)
                        Context.Ex = exception;
                    else
                        encrypted = bytes;
                });
                // If SecureRead fails, encrypted stays null and the error in Context.Ex ends the
                // wait and the reset.
                var waitFor = AtomicCommand.WaitFor(()=>encrypted != null || Context.Ex != null);
                while (waitFor.MoveNext())
                    yield return waitFor.Current;
                // On a read error the callback is called here and the sequence stops, so the
                // channel is not closed.
                if (Context.Ex != null) {
                    Context.Callback(Context);
                    yield break;
                }
                yield return new AtomicCommand()
                {
                    Command = (_) => SerialCommand.EnterBootMode.AndChunk(encrypted, 0, 8),
                    Result = ExpectedType.Is<SerialAckMessage>(),
                    OnExpectedResult = (result, msg) => {
                        Log.Diag("dev_tkit", "Device now in bootloader mode");
                        Context.InBootLoaderMode = true;
                    }
                };
            }
            // Reached both when the device was already in bootloader mode and after EnterBootMode;
            // the channel is closed and ModeHint changed before the callback runs.
            Context.Proto.CloseChannel();
            Context.Proto.ModeHint = 3;
            Context.Callback(Context);
        }
    }
}
