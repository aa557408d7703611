/*
 * Exposes a root settings group, loads and saves it through streams or a default target, offers
 * path-based lookups and writes, and builds a new T from a group path.
 */
using System;
using System.IO;
namespace Common.Interfaces {
    public interface ISettingsManager {
        ISettingsGroup GetSettings();
        void Load(Stream stream);
        void Save(Stream stream);
        void Save();
        ISettingsGroup GetGroup(String groupPath);
        ISetting GetSetting(String settingPath);
        T GetSettingObject<T>(ISettingsGroup group, string groupPath) where T : new();
        void ApplySetting(String settingPath, String value);
        void ClearSettings(String groupPath);
    }
}
