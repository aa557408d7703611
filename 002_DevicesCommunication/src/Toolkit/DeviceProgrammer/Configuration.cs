using System.Globalization;
using Common.Interfaces;

namespace Devices.Communication.Toolkit.DeviceProgrammer
{
    /// <summary>
    /// The device programmer's settings, each under its name prefixed with "DeviceProgrammer_".
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// The update web service's base address, ending with "/".
        /// </summary>
        public static string UpdateServiceUrl(IApplicationSettingsReader reader)
        {
            return reader.GetSetting("DeviceProgrammer_UpdateServiceUrl");
        }

        /// <summary>
        /// The result code of a device that did not come back after a reconnect.
        /// </summary>
        public static int ResultCodes_WaitForReadinessError(IApplicationSettingsReader reader)
        {
            return ResultCode(reader, "DeviceProgrammer_ResultCodes_WaitForReadinessError");
        }

        /// <summary>
        /// The result code of a failed EEPROM write.
        /// </summary>
        public static int ResultCodes_EepromError(IApplicationSettingsReader reader)
        {
            return ResultCode(reader, "DeviceProgrammer_ResultCodes_EepromError");
        }

        private static int ResultCode(IApplicationSettingsReader reader, string key)
        {
            return int.Parse(reader.GetSetting(key), CultureInfo.InvariantCulture);
        }
    }
}
