// Stand-in for the update web service (see UpdateServiceHost.cs): its update endpoints and the
// catalogue they answer from, Releases: tuner id -> the newest firmware for that model, the files
// that come with it, and the EEPROM calibration the model should hold.
//
// UPDATE API. POSTs of URL-encoded forms, as in UpdateServiceHost.cs. Lists are JSON arrays of
// update items (the program's DeviceUpdateItem):
//     { "Type": "Firmware" | "File" | "Eeprom" | "RecoveryFUILID" | "Sku" | "NotSupported",
//       "Name": the step's name, "TunerID": the model it is for, "Version": a Firmware's "d.dd",
//       "Sku": the model's SKU, "FileID": a File's id,
//       "Data": a Firmware's S file (as TunerBootloader.cs takes it); a File's or an Eeprom's bytes,
//               Base64URL }
//   Update/CheckForUpdates        body: tunerid, structure (the EEPROM as read, Base64URL)
//       reply: the list for that EEPROM: an Eeprom item (the structure with the catalogue's
//       calibration at 0x100) when its calibration differs; then, when the release is newer than
//       the version in the structure (bytes 18..21), a File item for each of the release's files
//       and the Firmware item, last. [] when up to date; [NotSupported] for a model not in the
//       catalogue.
//   Update/RecoverFromBootloader  body: serial, bootmessage (the bootloader's banner)
//       reply: when the catalogue holds models with that bootloader: RecoveryFUILID and Sku items
//       (the program asks for the part number on the device's label), then the Firmware item of
//       each such model; else [].
//   Update/GetRecoveryFUILID      body: partNumber      reply: its tuner id, 4 hex digits (404 unknown)
//   Update/GetSku                 body: partNumber      reply: its SKU, or "" when unknown
//   Update/NeedsUpdateEmail       body: email           (kept in CoverageRequests: to be told of coverage)
//   DataCapture/EmailLog          body: fileContents (Base64URL), serial   (logged)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Common;
using TunerSimulator;

namespace UpdateService
{
    /// <summary>The newest release for a tuner model.</summary>
    public class FirmwareRelease
    {
        public FirmwareRelease(ushort tunerId, string version)
        {
            Version = version;
            PartNumber = tunerId.ToString(CultureInfo.InvariantCulture);
            Files = new Dictionary<ushort, byte[]>();
        }

        /// <summary>"d.dd".</summary>
        public string Version { get; set; }

        /// <summary>As printed on the device's label; the tuner id in decimal unless set.</summary>
        public string PartNumber { get; set; }

        public string Sku { get; set; }

        /// <summary>The files that come with this firmware, by file id.</summary>
        public IDictionary<ushort, byte[]> Files { get; private set; }

        /// <summary>The EEPROM bytes from CalibrationOffset on that the model should hold, or null.</summary>
        public byte[] Calibration { get; set; }
    }

    public partial class UpdateServiceHost
    {
        public const int CalibrationOffset = 0x100;
        private const int VersionOffset = 18;

        private class Item
        {
            public string Type { get; set; }
            public string Name { get; set; }
            public ushort TunerID { get; set; }
            public string Version { get; set; }
            public string Sku { get; set; }
            public ushort FileID { get; set; }
            public string Data { get; set; }
        }

        private readonly ConcurrentDictionary<ushort, FirmwareRelease> releases = new ConcurrentDictionary<ushort, FirmwareRelease>();

        /// <summary>The catalogue: tuner id -> its newest release.</summary>
        public IDictionary<ushort, FirmwareRelease> Releases { get { return releases; } }

        private readonly ConcurrentQueue<string> coverageRequests = new ConcurrentQueue<string>();

        /// <summary>The e-mail addresses left to be told when coverage is ready.</summary>
        public IEnumerable<string> CoverageRequests { get { return coverageRequests; } }

        private void AddUpdateEndpoints()
        {
            endpoints.Add("Update/CheckForUpdates", CheckForUpdates);
            endpoints.Add("Update/RecoverFromBootloader", RecoverFromBootloader);
            endpoints.Add("Update/GetRecoveryFUILID", form => Model(form).Key.ToString("X4"));
            endpoints.Add("Update/GetSku", form => releases.Values.Where(r => r.PartNumber == Text(form, "partNumber")).Select(r => r.Sku).FirstOrDefault() ?? "");
            endpoints.Add("Update/NeedsUpdateEmail", form =>
            {
                coverageRequests.Enqueue(Text(form, "email"));
                return Logged("{0} asks to be told when coverage is ready", Text(form, "email"));
            });
            endpoints.Add("DataCapture/EmailLog", form => Logged("log of {0}: {1} bytes", Text(form, "serial"), BinaryHelper.Base64URLDecode(Text(form, "fileContents")).Length));
        }

        private string CheckForUpdates(IDictionary<string, string> form)
        {
            var tunerId = Field(form, "tunerid");
            var structure = BinaryHelper.Base64URLDecode(Text(form, "structure"));
            FirmwareRelease release;
            if (!releases.TryGetValue(tunerId, out release))
                return Json(new Item { Type = "NotSupported", Name = "Not supported", TunerID = tunerId });
            var items = new List<Item>();
            var calibration = release.Calibration;
            if (calibration != null && structure.Length >= CalibrationOffset + calibration.Length &&
                !structure.Skip(CalibrationOffset).Take(calibration.Length).SequenceEqual(calibration))
            {
                var image = (byte[])structure.Clone();
                Buffer.BlockCopy(calibration, 0, image, CalibrationOffset, calibration.Length);
                items.Add(new Item { Type = "Eeprom", Name = "Writing the calibration", TunerID = tunerId, Sku = release.Sku, Data = BinaryHelper.Base64URLEncode(image) });
            }
            var installed = structure.Length >= VersionOffset + 4 ? Encoding.ASCII.GetString(structure, VersionOffset, 4) : "";
            if (VersionNumber(release.Version) > VersionNumber(installed))
            {
                foreach (var file in release.Files)
                    items.Add(new Item { Type = "File", Name = "Writing file " + file.Key, TunerID = tunerId, Sku = release.Sku, FileID = file.Key, Data = BinaryHelper.Base64URLEncode(file.Value) });
                items.Add(FirmwareItem(tunerId, release));
            }
            return Json(items.ToArray());
        }

        private string RecoverFromBootloader(IDictionary<string, string> form)
        {
            var banner = Regex.Replace(Text(form, "bootmessage"), "[0-9]", "X").Trim();
            var models = releases.Where(r => FirmwareImage.Banner(r.Key).Trim() == banner).ToList();
            Note("{0} in its bootloader: {1} model(s) use it", Text(form, "serial"), models.Count);
            if (models.Count == 0)
                return Json();
            var items = new List<Item>
            {
                new Item { Type = "RecoveryFUILID", Name = "Looking up the part number" },
                new Item { Type = "Sku", Name = "Looking up the model" },
            };
            items.AddRange(models.Select(r => FirmwareItem(r.Key, r.Value)));
            return Json(items.ToArray());
        }

        private static Item FirmwareItem(ushort tunerId, FirmwareRelease release)
        {
            return new Item
            {
                Type = "Firmware", Name = "Updating the firmware to " + release.Version, TunerID = tunerId,
                Version = release.Version, Sku = release.Sku, Data = FirmwareImage.SFile(tunerId, release.Version)
            };
        }

        private KeyValuePair<ushort, FirmwareRelease> Model(IDictionary<string, string> form)
        {
            var partNumber = Text(form, "partNumber");
            foreach (var release in releases)
                if (release.Value.PartNumber == partNumber)
                    return release;
            throw new Refusal(HttpStatusCode.NotFound, "Unknown part number " + partNumber);
        }

        private string Logged(string format, params object[] args)
        {
            Note(format, args);
            return "";
        }

        private static string Text(IDictionary<string, string> form, string name)
        {
            string text;
            if (!form.TryGetValue(name, out text))
                throw new Refusal(HttpStatusCode.BadRequest, "Field " + name + " is missing");
            return text;
        }

        /// <summary>"d.dd" as a number; 0 for anything else.</summary>
        private static decimal VersionNumber(string version)
        {
            decimal number;
            return decimal.TryParse(version, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        private static string Json(params Item[] items)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(items);
        }
    }
}
