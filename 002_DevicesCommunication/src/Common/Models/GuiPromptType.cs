namespace Devices.Common.Models
{
    /// <summary>The buttons a device prompt or error offers.</summary>
    public enum GuiPromptType
    {
        OK_prompt,
        Retry_Cancel,
        Retry_Ignore_Cancel,
        YesNo,
        Yes2_No1,
    }
}
