using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using Common.Extensions;
using Common.Interfaces;

namespace Infrastructure.SettingsManager
{
    /// <summary>
    /// A class which manages a hierarchy of settings
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ISettingsManager))]
    public class SettingsManager : ISettingsManager
    {
        #region Private Fields

        /// <summary>
        /// Separator between names in a settings path, so "a.b.c" names group "c" inside "b" inside
        /// "a". Every lookup below passes this constant rather than the PathDelimiter property.
        /// </summary>
        private const char pathDelimiter = '.';

        #endregion

        #region constructors

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="settingsPath">The current filename of the settings document</param>
        public SettingsManager(string settingsPath)
        {
            PathDelimiter = pathDelimiter;
            Settings = new Settings();
            LastLoadLocation = settingsPath;

            // A missing or empty path is not an error here. The manager keeps an empty Settings
            // root and LastLoadLocation still records the path.
            if (!string.IsNullOrEmpty(settingsPath) && File.Exists(settingsPath))
            {
                using (var settingsStream = new FileStream(settingsPath, FileMode.Open))
                {
                    Load(settingsStream);
                }
            }

        }


        /// <summary>
        /// The import constructor for MEF
        /// </summary>
        [ImportingConstructor]
        public SettingsManager()
        {
            PathDelimiter = pathDelimiter;
            Settings = new Settings();
            string currentAssemblyPath = AppDomain.CurrentDomain.BaseDirectory;
            // Reads the "SettingsFile" key from the application's config file. This throws if the
            // key is absent.
            string settingsFileName = new AppSettingsReader().GetValue("SettingsFile", typeof (string)).ToString();
            var fileName = Path.Combine(currentAssemblyPath, settingsFileName);
            // Unlike the other constructor, a missing file is fatal here, so MEF composition of
            // this part fails without the file.
            if (File.Exists(fileName))
            {
                LastLoadLocation = fileName;
                // ReadWrite sharing lets the file stay open elsewhere while it is being loaded.
                using (var input = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    Load(input);
                }
            }
            else
            {
                throw new FileNotFoundException("Settings file was not found in bin folder!");
            }

        }


        #endregion

        #region Properties

        public char PathDelimiter { get; set; }
        private string LastLoadLocation { get; set; }
        private ISettingsGroup Settings { get; set; }

        #endregion

        #region Settings

        /// <summary>
        /// Gets the Settings Groups for this settings manager
        /// </summary>
        /// <returns></returns>
        public ISettingsGroup GetSettings()
        {
            return Settings;
        }

        #endregion

        #region ISettingsManager

        /// <summary>
        /// Loads a settings file
        /// </summary>
        /// <param name="input">The stream of the settings file</param>
        public void Load(Stream input)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(input))
                {
                    // Each Deserialize call consumes the root element. A later pass that finds
                    // another root would replace Settings, so the last root read wins.
                    while (reader.Read())
                    {
                        var serializer = new XmlSerializer(typeof (Settings));
                        Settings = (ISettingsGroup) serializer.Deserialize(reader);
                    }
                }

                // Parent links are not part of the XML, so they are rebuilt after every load.
                // Without this step, child groups have no parent.
                SetupGroupParent(Settings);

            }
            catch (Exception ex)
            {
                // Any failure, whether a parse error, an I/O error or a bad cast, is wrapped so
                // callers only have to catch SettingsException.
                throw new SettingsException("Error loading settings from file", ex);
            }
        }

        private void SetupGroupParent(ISettingsGroup parentGroup)
        {
            foreach (var childGroup in parentGroup.GetGroups())
            {
                childGroup.SetParent(parentGroup);
                SetupGroupParent(childGroup);
            }
        }

        /// <summary>
        /// Saves a settings file to the specified location
        /// </summary>
        /// <param name="output">The stream of the settings file</param>
        public void Save(Stream output)
        {
            try
            {
                var xmlSettings = new XmlWriterSettings();
                // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
                xmlSettings.Encoding = new UTF8Encoding(false);

                using (XmlWriter writer = XmlWriter.Create(output, xmlSettings))
                {
                    var serializer = new XmlSerializer(typeof (Settings));
                    serializer.Serialize(writer, Settings);
                }
            }
            catch (Exception ex)
            {
                throw new SettingsException("Error savings settings to file", ex);
            }
        }

        /// <summary>
        /// Gets a settings group
        /// </summary>
        /// <param name="groupPath">The path of a settings group</param>
        /// <returns>Returns the given group</returns>
        public ISettingsGroup GetGroup(string groupPath)
        {
            return Settings.GetGroup(groupPath, pathDelimiter);
        }

        /// <summary>
        /// Gets a setting from a settings group
        /// </summary>
        /// <param name="settingPath">The path of a setting</param>
        /// <returns>Returns the given setting</returns>
        public ISetting GetSetting(string settingPath)
        {
            return Settings.GetSetting(settingPath, pathDelimiter);
        }


        /// <summary>
        /// Applys a setting to the parent group
        /// </summary>
        /// <param name="settingPath">The path of the setting</param>
        /// <param name="value">The value for the setting</param>
        public void ApplySetting(string settingPath, string value)
        {
            Settings.ApplySetting(settingPath,value, pathDelimiter);
        }

        /// <summary>
        /// Clears all the settings in a given group
        /// </summary>
        /// <param name="groupPath">The path for the group of settings</param>
        public void ClearSettings(string groupPath)
        {
            Settings.ClearSettings(groupPath, pathDelimiter);
        }


        /// <summary>
        /// Saves the current settings file to the last save location
        /// </summary>
        public void Save()
        {
            // Create rewrites the file in place, or creates it when it does not exist yet. It
            // throws if LastLoadLocation is null.
            using (var output = File.Open(LastLoadLocation, FileMode.Create))
            {
                Save(output);
            }
        }



        /// <summary>
        /// Gets a setting object from a group
        /// </summary>
        /// <typeparam name="T">The type to cast the setting object as</typeparam>
        /// <param name="group">The settings group to retrieve the object from</param>
        /// <param name="groupPath">The path of the object within the setting group</param>
        /// <returns>The typed settings object</returns>
        public T GetSettingObject<T>(ISettingsGroup group, string groupPath) where T : new()
        {
            return GetSettingObjectGeneric(group, groupPath, new T());
        }

        /// <summary>
        /// Gets a setting object from a group
        /// </summary>
        /// <typeparam name="T">The type to cast the setting object as</typeparam>
        /// <param name="group">The settings group to retrieve the object from</param>
        /// <param name="groupPath">The path of the object within the setting group</param>
        /// <returns>The typed settings object</returns>
        public T GetSettingObjectGeneric<T>(ISettingsGroup group, string groupPath, T value) where T : new()
        {

            // A type with no public properties has nothing to map, so a fresh instance is
            // returned.
            if (value.GetType().GetProperties().Count() == 0)
                return new T();


            var groupSettings = group.GetGroup(groupPath, pathDelimiter);
            // A group that was never stored leaves the object as it was created.
            if (groupSettings == null)
                return value;

            foreach (var setting in groupSettings.GetSettings())
            {
                // Settings are matched to properties by exact, case-sensitive name. Settings with
                // no matching property are ignored.
                var prop = value.GetType().GetProperties().Where(n => n.Name == setting.Name).FirstOrDefault();
                if (prop != null)
                {

                    var propType = prop.PropertyType.FullName;
                    // Parsing uses the current culture, so a value such as "1.5" can fail to parse
                    // in a culture that uses a comma as the decimal separator. A value that cannot
                    // be parsed throws.
                    switch (propType)
                    {
                        case "System.String":
                            prop.SetValue(value, setting.Value, null);
                            break;
                        case "System.Int32":
                            prop.SetValue(value, int.Parse(setting.Value), null);
                            break;
                        case "System.Decimal":
                            prop.SetValue(value, decimal.Parse(setting.Value), null);
                            break;
                        case "System.Double":
                            prop.SetValue(value, double.Parse(setting.Value), null);
                            break;
                        // No CLR type is named System.Float. Float properties arrive as
                        // System.Single and are handled by the next case.
                        case "System.Float":
                            prop.SetValue(value, float.Parse(setting.Value), null);
                            break;
                        case "System.Single":
                            prop.SetValue(value, float.Parse(setting.Value), null);
                            break;
                        default:
                            // Other value types (bool, long, enums, nullables...), which ApplyObject
                            // stores as their text, are converted back from it.
                            if (prop.PropertyType.IsValueType)
                            {
                                prop.SetValue(value, TypeDescriptor.GetConverter(prop.PropertyType).ConvertFromString(setting.Value), null);
                                break;
                            }
                            // Any other property type is treated as a nested settings object at
                            // path groupPath + "." + name. The call fills the existing property
                            // instance in place, and a null property value would fail.
                            var generic = GetType().GetMethod("GetSettingObjectGeneric").MakeGenericMethod(prop.PropertyType);
                            generic.Invoke(this, new object[] {group, groupPath + "." + setting.Name, prop.GetValue(value, null)});
                            break;
                    }
                }

            }

            // ApplyObject stores nested objects as child groups, so each child group named after a
            // property fills that property's object in place.
            foreach (var subGroup in groupSettings.GetGroups())
            {
                var prop = value.GetType().GetProperty(subGroup.Name);
                if (prop != null)
                {
                    var generic = GetType().GetMethod("GetSettingObjectGeneric").MakeGenericMethod(prop.PropertyType);
                    generic.Invoke(this, new object[] {group, groupPath + "." + subGroup.Name, prop.GetValue(value, null)});
                }
            }

            return value;
        }

        #endregion




    }
}
