namespace Devices.Common.Models
{
    /// <summary>
    /// The kind of prompt, error or message the device shows, by the device's own code: the
    /// toolkit sends it as the function of its acknowledgements and answers, and compares it with
    /// the function of the device's replies.
    /// </summary>
    public enum GuiPromptType : ushort
    {
        OK_prompt = 0,
        Retry_Cancel = 1,
        Retry_Ignore_Cancel = 2,
        YesNo = 3,
        Yes2_No1 = 4,
    }
}
