using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;

/// <summary>
/// Helpers that every toolkit operation shares.
/// </summary>
public static class ToolkitHelpers
{
    /// <summary>
    /// A device error still waiting for its acknowledgement (the latest message is an 'E' GUI
    /// packet) would answer the next request: the step that acknowledges it, to run first, or
    /// null when none is pending.
    /// </summary>
    public static AtomicCommand ErrorGuard(this IProtocol proto)
    {
        var error = proto.MostRecentMessage as GuiMessage;
        if (error == null || error.Category != "E")
            return null;
        return new AtomicCommand { Command = _ => GuiCommand.Ack('E', error.Type1) };
    }
}
