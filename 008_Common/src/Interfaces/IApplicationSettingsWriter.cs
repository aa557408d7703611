/*
 * Extends the settings reader with saving a single named string setting value.
 */
namespace Common.Interfaces {
    public interface IApplicationSettingsWriter : IApplicationSettingsReader {
        void SaveSetting(string settingName, string settingValue);
    }
}
