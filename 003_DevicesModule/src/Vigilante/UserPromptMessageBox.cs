/*
 * Shows device GUI prompts as WPF message boxes and translates the button pressed into a
 * GuiUserResponse. It is exported through MEF as the IDeviceUserPrompt implementation.
 */
using System.ComponentModel.Composition;
using System.Windows;
using Devices.Common.Interfaces;
using Devices.Common.Models;

namespace Vigilante
{
    [Export(typeof(IDeviceUserPrompt))]
    class UserPromptMessageBox : IDeviceUserPrompt
    {
        public GuiUserResponse GetUserAction(int guiMessageId, string guiMessage, GuiPromptType promptType)
        {
            // An empty message is replaced by the ID as four hex digits, so ID 26 gives "Error:
            // 001A".
            if (string.IsNullOrEmpty(guiMessage))
                guiMessage = $"Error: {guiMessageId:X4}";

            var msgresult = MessageBoxResult.Cancel;
            switch (promptType)
            {
                case GuiPromptType.OK_prompt:
                    msgresult = MessageBox.Show(guiMessage, string.Empty, MessageBoxButton.OK);
                    break;

                // Retry prompts offer OK, to retry (Yes), and Cancel (No).
                case GuiPromptType.Retry_Cancel:
                case GuiPromptType.Retry_Ignore_Cancel:
                    msgresult = MessageBox.Show(guiMessage, string.Empty, MessageBoxButton.OKCancel);
                    if (msgresult == MessageBoxResult.Cancel)
                        msgresult = MessageBoxResult.No;
                    break;

                // Yes2_No1 is treated like YesNo, with Yes and No passed straight through.
                case GuiPromptType.YesNo:
                case GuiPromptType.Yes2_No1:
                    msgresult = MessageBox.Show(guiMessage, string.Empty, MessageBoxButton.YesNo);
                    break;

                // Unknown prompt types show a plain box and always report Cancel, so the result is
                // Unknown whatever is clicked.
                default:
                    msgresult = MessageBoxResult.Cancel;
                    MessageBox.Show(guiMessage);
                    break;
            }

            var result = GuiUserResponse.Unknown;
            // None and No map to No, OK and Yes map to Yes, and anything else, Cancel included,
            // maps to Unknown.
            switch (msgresult)
            {
                case MessageBoxResult.None:
                case MessageBoxResult.No:
                    result = GuiUserResponse.No;
                    break;
                case MessageBoxResult.OK:
                case MessageBoxResult.Yes:
                    result = GuiUserResponse.Yes;
                    break;
                default:
                    result = GuiUserResponse.Unknown;
                    break;
            }

            return result;
        }
    }
}
