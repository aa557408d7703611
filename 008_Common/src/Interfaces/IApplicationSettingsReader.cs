namespace Common.Interfaces {
    /// <summary>
    /// Reads a named application setting; null when it is not set.
    /// </summary>
    public interface IApplicationSettingsReader {
        string GetSetting(string settingName);
    }
}
