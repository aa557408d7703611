/*
 * Reads and writes application settings under both the reader and writer interfaces. GetSetting
 * checks the app.config appSettings first. Only when the key is absent there does it fall back to
 * one user setting, Setting1, which packs many entries as name=value pairs joined by '|'.
 * SaveSetting writes only into Setting1, so a key that also exists in appSettings keeps returning
 * the appSettings value. A pipe inside a value is stored as PIPE_KEY so that it does not split
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Interfaces;
using Common;

namespace WindowsCommon
{
    [IOCBinder(typeof(IApplicationSettingsWriter))]
    [IOCBinder(typeof(IApplicationSettingsReader))]
    class AppConfigSettingsReaderAndWriter : IApplicationSettingsWriter, IApplicationSettingsReader
    {
        /// <summary>
        /// Encoded form of '|' inside a stored value: SaveSetting writes it and GetSetting turns it
        /// back into '|'.
        /// </summary>
        private const String PIPE_KEY = "!*~~&#";

        public string GetSetting(string settingName)
        {
            string ret = System.Configuration.ConfigurationManager.AppSettings[settingName];

            if (ret == null)
            {
                // Try the hacky overflow setting space
                if (!string.IsNullOrWhiteSpace(Settings.Default.Setting1))
                {
                    var keyValuePairs = Settings.Default.Setting1.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                    if (keyValuePairs != null && keyValuePairs.Length > 0)
                    {
                        // The first entry starting with the name plus '=' wins, so "ab=1" does not
                        // match "a". An unknown name leaves ret null.
                        var matchingName = keyValuePairs.Where(s => s.StartsWith(settingName + "=")).FirstOrDefault();

                        if (matchingName != null)
                        {
                            // The limit of 2 keeps any '=' inside the value, e.g. Setting1
                            // "a=1|b=x=y" gives "x=y" for "b".
                            var valuePair = matchingName.Split(new[] { '=' }, 2);

                            if (valuePair != null && valuePair.Length >= 2)
                            {
                                ret = valuePair[1].Replace(PIPE_KEY, "|");
                            }
                        }
                    }
                }
            }

            return ret;
        }

        public void SaveSetting(string settingName, string settingValue)
        {
            // Build a list of whats going in
            var keyValuePairs = new List<string>();

            if (!string.IsNullOrWhiteSpace(Settings.Default.Setting1))
            {
                var originalKeyValuePairs = Settings.Default.Setting1.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                if (originalKeyValuePairs != null && originalKeyValuePairs.Length > 0)
                {
                    // The entry of the same name is dropped, so the new entry takes its place.
                    keyValuePairs = originalKeyValuePairs.Where(s => !s.StartsWith(settingName + "=")).ToList(); 
                }

            }

            // Setting values may contain pipes, so pipes are replaced
            var safeSetting = settingValue.Replace("|", PIPE_KEY);   
            keyValuePairs.Add(settingName + "=" + safeSetting);

            // Aggregate yields a leading pipe, e.g. "|a=1|b=2", which Substring(1) drops. The list
            // always holds the new entry, so it is never empty here.
            var theSetting1 = keyValuePairs.Aggregate<string, string>(String.Empty, (accum, next) => accum + "|" + next).Substring(1);
            Settings.Default["Setting1"] = theSetting1;

            // Save persists the user setting; without it the change would last only for this
            // process.
            Settings.Default.Save();
        }
    }
}
