/*
 * Extends the settings reader with saving one named value and resetting settings.
 */
namespace Common.Interfaces {
    public interface IAppSettingsReaderWriter : IApplicationSettingsReader {
        void SaveSetting(string settingName, string settingValue);
        void ResetSettings();
    }
}
