namespace Devices.Common.Models
{
    /// <summary>
    /// One thing the update service offers a device, as its JSON carries it: a firmware image, a
    /// file or an EEPROM image to write, a question that the recovery of a device in its
    /// bootloader needs answered, or the news that the device is not supported.
    /// </summary>
    public class DeviceUpdateItem
    {
        /// <summary>"Firmware", "File", "Eeprom", "RecoveryFUILID", "Sku" or "NotSupported".</summary>
        public string Type { get; set; }

        /// <summary>What the step that carries the item out is called.</summary>
        public string Name { get; set; }

        /// <summary>The tuner id (FUIL id) of the model the item is for.</summary>
        public ushort TunerID { get; set; }

        /// <summary>The firmware version a Firmware item brings, "d.dd".</summary>
        public string Version { get; set; }

        public string Sku { get; set; }

        public ushort FileID { get; set; }

        /// <summary>A Firmware item's S file; a File's or an Eeprom's bytes, Base64URL.</summary>
        public string Data { get; set; }
    }
}
