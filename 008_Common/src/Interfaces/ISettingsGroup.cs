/*
 * Tree node of named settings groups. Each group can set and get its parent, list its child groups
 * and settings, find or add or delete subgroups, and read, write or clear settings by a path that
 * may use a caller-chosen delimiter character.
 */
using System;
using System.Collections.Generic;
namespace Common.Interfaces {
    public interface ISettingsGroup {
        String Name { get; set; }
        void SetParent(ISettingsGroup parent);
        ISettingsGroup GetParent();
        IEnumerable<ISettingsGroup> GetGroups();
        ISettingsGroup GetGroup(String groupPath, char? delimiter = null);
        ISettingsGroup FindSubGroup(String groupName);
        IEnumerable<ISetting> GetSettings();
        IEnumerable<ISetting> GetSettings(String settingName);
        ISetting GetSetting(String settingPath, char? delimiter = null);
        void ApplySetting(String settingPath, String value, char? delimiter = null);
        /// <summary>
        /// Writes a typed value at a path, where ApplySetting writes a string.
        /// </summary>
        void ApplyObject<T>(String settingPath, T value);
        ISettingsGroup AddGroup(String groupName);
        bool DeleteGroup(String groupName);
        void ClearSettings(String groupPath, char? delimiter = null);
        void ClearSettings();

    }
}
