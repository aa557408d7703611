/*
 * Runs a device handshake as a command batch: the Handshake extension builds a HandshakeContext
 * and hands the private Handshake iterator to the protocol's RunCommandList, which executes each
 * yielded AtomicCommand in turn. The iterator first drives EnsureSerial, which looks at the most
 * recent message and repeats itself up to four times to bring the device into serial mode or
 * detect its bootloader. It then reads the tuner ID, optionally raises the baud rate, and performs
 * a key exchange through the supplied ICipher. Results and errors collect on the shared context,
 * and the caller's callback receives that context when the handshake ends, stops early or is
 * aborted.
 */
namespace Devices.Communication.Selsania.Toolkit
{
    using System;
    using System.Collections.Generic;
    using global::Common.Interfaces;
    using global::Devices.Communication;
    using global::Devices.Communication.Interfaces.Protocol;
    using global::Devices.Communication.Protocol;
    using global::Devices.Communication.Protocol.Command;
    using global::Devices.Communication.Protocol.Message;
    using global::Devices.Communication.Selsania.Protocol;
    using global::Devices.Communication.Selsania.Protocol.Command;
    using global::Devices.Communication.Selsania.Protocol.Message;
    using static global::Devices.Communication.Selsania.Protocol.ToolkitLogging;
    using ToolkitHelpers = global::ToolkitHelpers;

    public static class ProtocolHandshakeExt
    {
        /// <summary>
        /// State shared by one handshake run: iterator steps and their callbacks write the values,
        /// and the caller reads them in its callback. Every public getter passes its value through
        /// the inherited Throws, and the setters are internal.
        /// </summary>
        public class HandshakeContext : ToolkitResult
        {
            /// <summary>
            /// Filled from the QueryFuilId reply and later passed to CalcComKey.
            /// </summary>
            private ushort _TunerID;
            private ushort _ComSeed;
            private ushort _RInterim;
            /// <summary>
            /// Zero means the key has not been computed yet; the iterator waits for a non-zero
            /// value after the seed request.
            /// </summary>
            private ushort _ComKey;
            private bool _BootloaderMode;
            private bool _SerialMode;
            /// <summary>
            /// Invoked when the handshake completes, stops early or is aborted; unlike the other
            /// members, its getter does not go through Throws.
            /// </summary>
            private Action<HandshakeContext> _Callback;
            private ICipher _Decrypt;
            private IProtocol _Proto;

            public ushort TunerID { 
                get { return Throws(_TunerID); } 
                internal set { _TunerID = value; } 
            }

            public ushort ComSeed { 
                get { return Throws(_ComSeed); } 
                internal set { _ComSeed = value; } 
            }

            public ushort RInterim {
                get { return Throws(_RInterim); }
                internal set { _RInterim = value; }
            }

            public ushort ComKey {
                get { return Throws(_ComKey); }
                internal set { _ComKey = value; }
            }

            public bool BootloaderMode {
                get { return Throws(_BootloaderMode); }
                internal set { _BootloaderMode = value; }
            }

            public bool SerialMode {
                get { return Throws(_SerialMode); }
                internal set { _SerialMode = value; }
            }

            internal Action<HandshakeContext> Callback {
                get { return _Callback; }
                set { _Callback = value; }
            }

            public ICipher Decrypt {
                get { return Throws(_Decrypt); }
                internal set { _Decrypt = value; }
            }

            public IProtocol Proto {
                get { return Throws(_Proto); }
                internal set { _Proto = value; }
            }
        }

        /// <summary>
        /// Callback receives the context on success and on failure alike, so a failure shows up as
        /// Ex being set. Decrypt supplies the key material used during the exchange.
        /// </summary>
        public static void Handshake(this IProtocol Proto, ICipher Decrypt, Action<HandshakeContext> Callback)
        {
            var context = new HandshakeContext
            {
                Callback = Callback,
                Decrypt = Decrypt,
                Proto = Proto
            };

            // Every command ends the batch on its first result. Any abort stores an exception in
            // Ex before calling back: the runner's, else one a step stored, else one wrapping the
            // failed command.
            Proto.RunCommandList(Handshake, context,
                TerminatePredicate: _ => true,
                Abort: (failedCmd, ex) =>
                {
                    if (ex == null)
                        ex = context.Ex ?? new CommandBatchException(failedCmd);
                    context.Ex = ex;
                    // Reports the abort through the same callback that reports success.
                    Callback(context);
                });
        }

        /// <summary>
        /// Yields the commands that bring the device into serial mode, choosing a path from the
        /// most recent message. A bootloader message sets BootloaderMode and stops, a GUI message
        /// leads to a GUI-side exchange, and anything else, including no message, leads to a serial
        /// ping. Disposition callbacks set repeatMethod when the reply calls for another look, and
        /// the method then reruns itself with reentrancyCount + 1.
        /// </summary>
        private static IEnumerator<AtomicCommand> EnsureSerial(HandshakeContext Context, int reentrancyCount, bool serialRequestSent)
        {
            // Written by the disposition callbacks below, which capture it. It is read at the end,
            // once the iterator has resumed past those commands.
            bool repeatMethod = false;
            var mostRecentGui = Context.Proto.MostRecentMessage as GuiMessage;
            // The last-chance note appears at reentrancyCount 4. The first call passes 0, and
            // retries happen only while the count is at most 3, so passes run with counts 0
            // through 4: five at most.
            Log.Diag("dev_tkit2", "EnsureSerial: Begin (reentrancyCount={0}{1})", reentrancyCount, reentrancyCount > 3 ? ", last chance!" : "");
            Log.Diag("dev_tkit2", "EnsureSerial: mostRecentIsGui={0}", mostRecentGui != null);
            if (Context.Proto.MostRecentMessage is BootLoaderMessage)
            {
                Context.BootloaderMode = true;
                yield break;
            }
            else if (mostRecentGui != null)
            {
                // ErrorGuard may return null, and then no extra command is issued before the GUI
                // checks.
                var errorGuard = ToolkitHelpers.ErrorGuard(Context.Proto);
                if (errorGuard != null)
                    yield return errorGuard;

                // The method treats this message pattern as serial mode already reached, so it
                // ends without sending anything and without retrying.
                if (mostRecentGui.Category[0] == 'F' && mostRecentGui.Type1 == 7 && mostRecentGui.Type2 == 0x55AA)
                {
                    Context.SerialMode = true;
                    repeatMethod = false;
                    yield break;
                }

                else if (mostRecentGui.Category[0] == 'S' && mostRecentGui.Type2 >= 0x0E00 && mostRecentGui.Type2 <= 0x0EFF)
                {
                    // An 'S' message with Type2 from 0x0E00 to 0x0EFF is treated as an error
                    // status. After the wait, control still falls through to the SecurityI request
                    // below.
                    Log.Diag("dev_tkit2", "EnsureSerial: Error idle message detected, waiting for status to clear (up to 3sec)");
                    yield return AtomicCommand.Delay(3000, log: Log);
                }

                else if (mostRecentGui.Category[0] == 'S' && mostRecentGui.Type1 == 1 && mostRecentGui.Type2 == 0x55FF)
                {
                    // Sends a no-op while the device keeps reporting Type2 0x55FF. That reply
                    // counts as a non-fatal failure, any other GUI message ends the wait, and a
                    // bootloader message is accepted but flags BootloaderMode.
                    yield return new AtomicCommand
                    {
                        Command = _ => new NopCommand(),
                        Result = ExpectedType.Is<GuiAckMessage>(),
                        JunkMessageTolerance = 3,
                        DispositionOverride = (result, msg) =>
                        {
                            if (msg is BootLoaderMessage)
                            {
                                Context.BootloaderMode = true;
                                return CommandResult.Success;
                            }

                            if (msg is GuiMessage)
                            {
                                GuiMessage gmsg = (GuiMessage)msg;
                                if (gmsg.Type2 == 0x55FF)
                                    return CommandResult.NonFatalFail;
                                else
                                    return CommandResult.Success;
                            }

                            // Any message that is neither bootloader nor GUI keeps the runner's
                            // own verdict.
                            return result;
                        }
                    };

                    // Only the no-op's disposition can set BootloaderMode on this path, so this
                    // check ends the pass before the serial request when the device answered from
                    // its bootloader.
                    if (Context.BootloaderMode)
                        yield break;
                }

                serialRequestSent = true;
                // Every GUI path that did not return reaches this request. A successful reply
                // counts only with Type1 7, which also sets SerialMode; any other acknowledged GUI
                // reply becomes a non-fatal failure. An early retry failure on an 'E' category
                // message is turned into success with repeatMethod set, so the whole method runs
                // again instead of the command failing.
                yield return new AtomicCommand
                {
                    Order = 790255,
                    Command = _ => GuiCommand.SecurityI,
                    Result = ExpectedType.Is<GuiAckMessage>(),
                    JunkMessageTolerance = 25,
                    DispositionOverride = (result, msg) =>
                    {
                        // Non-GUI messages, such as a bootloader message, keep the runner's result
                        // unchanged.
                        if (!(msg is GuiMessage))
                            return result;

                        var gmsg = (GuiMessage)msg;
                        switch (result)
                        {
                            case CommandResult.Success:
                                if (0x07 == gmsg.Type1)
                                {
                                    Context.SerialMode = true;
                                    return CommandResult.Success;
                                }
                                return CommandResult.NonFatalFail;

                            case CommandResult.EarlyRetryFail:
                                if ('E' == gmsg.Category[0])
                                {
                                    Log.Diag("dev_tkit2", "EnsureSerial: GUI Error spam detected.");
                                    repeatMethod = true;
                                    return CommandResult.Success;
                                }
                                return result;

                            default:
                                return result;
                        }
                    }
                };
            }
            else
            {
                // No GUI message is pending, so the device is pinged in serial mode with a 4000 ms
                // timeout. A GUI message arriving instead, or a timeout, is accepted as success
                // and sets repeatMethod, so the next pass looks at the newest message again.
                yield return new AtomicCommand
                {
                    Command = _ => SerialCommand.Ping.Timeout(4000),
                    Result = ExpectedType.Is<SerialAckMessage>(),
                    DispositionOverride = (result, msg) =>
                    {
                        if (msg is BootLoaderMessage)
                        {
                            Context.BootloaderMode = true;
                            // Accepted, as for the NopCommand above, so the batch goes on and
                            // the caller stops cleanly on BootloaderMode.
                            return CommandResult.Success;
                        }

                        if (result == CommandResult.EarlyRetryFail && msg is GuiMessage)
                        {
                            Log.Diag("dev_tkit2", "EnsureSerial: GUI message seen after Serial ping send.");
                            repeatMethod = true;
                            return CommandResult.Success;
                        }

                        if (result == CommandResult.Timeout)
                        {
                            Log.Diag("dev_tkit2", "EnsureSerial: No response after Serial ping send, trying again.");
                            repeatMethod = true;
                            return CommandResult.Success;
                        }

                        // Only a successful ping result sets SerialMode; every other result passes
                        // through to the runner.
                        if (result == CommandResult.Success)
                            Context.SerialMode = true;

                        return result;
                    }
                };
            }

            // The nested iterator is drained inline, so its commands join the same batch. Once the
            // retry budget is spent, the method ends, and Handshake finds SerialMode false unless
            // an earlier step set it.
            if (repeatMethod && reentrancyCount <= 3)
            {
                var retry = EnsureSerial(Context, reentrancyCount + 1, serialRequestSent);
                while (retry.MoveNext())
                    yield return retry.Current;
            }
        }

        /// <summary>
        /// Asks the device to switch to 500000 baud and changes the local port on the
        /// acknowledgement, falling back to 115200 when that local change fails. A confirmation
        /// command follows, sent only after the local rate has been set.
        /// </summary>
        private static IEnumerator<AtomicCommand> BaudRateChangePiece(HandshakeContext context)
        {
            var baud = 500000u;

            yield return new AtomicCommand
            {
                Command = _ => SerialCommand.SetBaudRate.AndVal(SerialCommand.GetBaudRateChoice(baud)),
                Result = ExpectedType.Is<SerialAckMessage>(),
                OnExpectedResult = (result, msg) =>
                {
                    if (context.Proto.SetBaud(baud))
                        Log.Diag("dev_tkit", string.Format("Baud rate set to {0}", baud));
                    else
                    {
                        Log.Diag("dev_tkit", "Baudrate change failed. Defaulting to " + 115200);
                        context.Proto.SetBaud(115200);
                    }
                }
            };

            yield return new AtomicCommand
            {
                Command = _ => new SerialCommand
                {
                    CommandString = "b"
                },
                Result = ExpectedType.Is<SerialAckMessage>(),
                OnExpectedResult = (result, msg) =>
                {
                    Log.Diag("dev_tkit", "Device confirmed baudrate");
                }
            };
        }

        /// <summary>
        /// Body of the command batch; context_ is the HandshakeContext that the public Handshake
        /// passes to RunCommandList. Each early exit calls Callback itself, and the normal path
        /// calls it after the key exchange.
        /// </summary>
        private static IEnumerator<AtomicCommand> Handshake(object context_)
        {
            HandshakeContext context = (HandshakeContext)context_;
            // Resets the reader's mode and drops the remembered message before the 2000 ms pause,
            // so EnsureSerial does not act on a message left over from earlier traffic.
            context.Proto.ModeHint = MessageStreamReader.MODE_INDETERMINATE;
            context.Proto.FlushMostRecentMessage();
            yield return AtomicCommand.Delay(2000, log: Log);

            {
                // Close out any pending GUI transaction, and poke into serial mode so we can issue a
                // request that can be responded to.
                var ensureSerial = EnsureSerial(context, 0, serialRequestSent: false);
                while (ensureSerial.MoveNext())
                    yield return ensureSerial.Current;
            }

            // A bootloader device ends the handshake without keys and without an error set; the
            // caller recognises this case by BootloaderMode.
            if (context.BootloaderMode)
            {
                context.Callback(context);
                yield break;
            }

            if (! context.SerialMode)
            {
                // Throwing and catching gives the stored exception a stack trace before it goes
                // into Ex.
                try { throw new ProtocolException("Could not enter serial mode"); }
                catch (Exception ex) { context.Ex = ex; }

                context.Callback(context);
                yield break;
            }

            // Speed things up as much as possible, after goal has been reached.
            context.Proto.ModeHint = 2L;

            // The ushort in the reply becomes TunerID, which CalcComKey needs later.
            yield return new AtomicCommand
            {
                Command = _ => SerialCommand.QueryFuilId,
                Result = ExpectedType.Is<UShortMessage>(),
                OnExpectedResult = (result, msg) =>
                {
                    context.TunerID = ((UShortMessage)msg).ID;
                    Log.Diag("dev_tkit", string.Format("tunerID={0}", context.TunerID));
                }
            };

            // Only change baud rate if we are able to.
            if (context.Proto.CanChangeBaudRate)
            {
                var baudRateFixup = BaudRateChangePiece(context);
                while (baudRateFixup.MoveNext())
                    yield return baudRateFixup.Current;
            }

            // Zero means the keys have not arrived yet. The wait ends once the callback stores a
            // non-zero value, or an error, which ends the handshake.
            int interimKeys = 0;
            // GetKeys reports through a callback; interimKeys and context.Ex are captured so the
            // WaitFor below sees the outcome.
            context.Decrypt.GetKeys((keys, exception) =>
            {
                if (exception != null)
                    context.Ex = exception;
                else
                    interimKeys = keys;
            });
            yield return AtomicCommand.WaitFor(() => !(interimKeys == 0) || context.Ex != null);
            if (context.Ex != null)
            {
                context.Callback(context);
                yield break;
            }


            // Reset so the wait after the seed request ends only on a key computed in this run.
            context.ComKey = 0;
            // interimKeys is narrowed to its low 16 bits; for example, 0x12345 is sent as 0x2345.
            // The reply's two ushorts become ComSeed and RInterim.
            yield return new AtomicCommand
            {
                Command = _ => SerialCommand.SeedRequest.AndVal((ushort)interimKeys),
                Result = ExpectedType.Is<UIntMessage>(),
                OnExpectedResult = (result, msg) =>
                {
                    context.ComSeed = ((UIntMessage)msg).UShort0;
                    context.RInterim = ((UIntMessage)msg).UShort1;
                    // The seed is split into bytes for the cipher; for example, ComSeed 0xA1B2
                    // gives hi 0xA1 and lo 0xB2.
                    byte hi = (byte)(context.ComSeed >> 8),
                         lo = (byte)(context.ComSeed & 0xff);

                    // The computed key is narrowed to 16 bits and stored in ComKey, which ends the
                    // wait below; an error goes to Ex instead.
                    context.Decrypt.CalcComKey(hi, lo, context.TunerID, (keys, exception) =>
                    {
                        if (exception != null)
                            context.Ex = exception;
                        else
                            context.ComKey = (ushort)keys;
                    });
                }
            };
            yield return AtomicCommand.WaitFor(() => ! (context.ComKey == 0));


            // RInterim has to reach the cipher before the key is sent. The flag is set whatever
            // the callback reports; an error is kept in Ex, and the next read of the context
            // ends the handshake with it.
            bool encryptionKeySent = false;
            context.Decrypt.SenderEncryptionKey(context.RInterim, ex => { context.Ex = ex; encryptionKeySent = true; });
            yield return AtomicCommand.WaitFor(() => encryptionKeySent);


            // The placeholders are numbered against the argument order, so ComSeed prints first
            // even though RInterim is the first argument.
            Log.Diag("dev_tkit", string.Format("ComSeed={1}, RInterim={0}", context.RInterim, context.ComSeed));
            ushort garble = 1234;
            // Sends ComKey followed by the fixed value in garble. A Fail flag on the
            // acknowledgement stores a KeyExchangeException whatever the result, and a successful
            // result without Pass is turned into Fatal.
            yield return new AtomicCommand
            {
                Command = _ => SerialCommand.KeySend.AndVal(context.ComKey).AndVal(garble),
                Result = ExpectedType.Is<SerialAckMessage>(),
                DispositionOverride = (result, msg) =>
                {
                    if (msg is SerialAckMessage && ((SerialAckMessage)msg).Fail)
                        context.Ex = new KeyExchangeException();

                    if (result != CommandResult.Success)
                        return result;
                    else if (!((SerialAckMessage)msg).Pass)
                        return CommandResult.Fatal;
                    else
                        return CommandResult.Success;
                },
                OnExpectedResult = (result, msg) =>
                {
                    var serialAck = (SerialAckMessage)msg;
                    Log.Diag("dev_tkit", string.Format("Device {0} authenticated", context.Proto.DeviceDetails.PrettyName));
                }
            };

            // Normal end: the caller receives the context holding TunerID, the key values and the
            // mode flags.
            context.Callback(context);
        }
    }
}
