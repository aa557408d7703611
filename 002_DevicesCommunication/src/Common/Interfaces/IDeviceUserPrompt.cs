using Devices.Common.Models;

namespace Devices.Common.Interfaces
{
    /// <summary>Asks the user to answer a prompt or an error that the device shows.</summary>
    public interface IDeviceUserPrompt
    {
        GuiUserResponse GetUserAction(int guiMessageId, string guiMessage, GuiPromptType promptType);
    }
}
