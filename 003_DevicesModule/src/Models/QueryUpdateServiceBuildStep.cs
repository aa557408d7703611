/*
 * Blocks until the device's update query answers, then walks the answer once. It records the Sku,
 * FuilID, firmware version and status flags on the SimpleProgrammer and builds one follow-up step
 * per item. Unsupported and unknown items add no step. The new steps reach the programmer only
 * through InjectSteps, and only when there is at least one.
 */
using System;
using System.Collections.Generic;
using Common;
using Common.Interfaces;
using Devices.Common.Interfaces;
using Devices.Common.Models;
using Devices.Communication.Interfaces.Toolkit;
using Devices.Communication.Selsania.Toolkit.DeviceProgrammer;
using Devices.Communication.Toolkit.DeviceProgrammer;

namespace DevicesModule.Models
{
    /// <summary>
    /// Asks the update service, through the device (IDevice.CheckForUpdates), what the device
    /// needs, and injects one step for each item of the answer. A device in its bootloader is
    /// recovered: its part number gives its model (QueryRecoveryFUILIDBuildStep) and its SKU
    /// (QueryDeviceSkuBuildStep), then the firmware of that model is burnt.
    /// </summary>
    public class QueryUpdateServiceBuildStep : BuildStep
    {
        private readonly IDevice Device;

        public QueryUpdateServiceBuildStep(IDevice device, long tunerId)
        {
            Device = device;
            Name = "Checking for updates";
        }

        public override int FailureCode
        {
            get { return 505; }
        }

        protected override void ImplementStepBlocking(IProgrammer programmer)
        {
            // WaitTo.Get holds this step until the CheckForUpdates callback passes its list or
            // exception to WaitTo.GetCleanup; the list it returns drives the loop below.
            var items = WaitTo.Get<List<DeviceUpdateItem>>(delegate(IBlockingSignaller token, Holster<List<DeviceUpdateItem>> clos)
            {
                Device.CheckForUpdates((list, ex) => WaitTo.GetCleanup(list, ex, token, clos, Log));
            });
            // Any IProgrammer other than SimpleProgrammer makes this cast throw, so the step only
            // works on that type.
            var update = (SimpleProgrammer)programmer;
            if (Device.TunerID != 0)
                update.FuilID = (ushort)Device.TunerID;

            var cloud = DILocator.Instance.One<IIxravoCloudSession>();
            var steps = new List<BuildStep>();
            foreach (var item in items)
            {
                // When several items carry a Sku, the last non-empty one wins.
                if (!string.IsNullOrEmpty(item.Sku))
                    update.Sku = item.Sku;
                switch (item.Type)
                {
                    case "NotSupported":
                        update.Status.Flags |= StatusFlags.NotSupported;
                        continue;
                    case "RecoveryFUILID":
                        update.IsBootloaderRecovery = true;
                        steps.Add(new QueryRecoveryFUILIDBuildStep(cloud));
                        break;
                    case "Sku":
                        steps.Add(new QueryDeviceSkuBuildStep(cloud, SettingsReader));
                        break;
                    case "Firmware":
                        update.FirmwareVersion = item.Version;
                        steps.Add(new BurnFirmwareBuildStep(item.TunerID, item.Data));
                        break;
                    case "File":
                        // File and Eeprom data arrive as URL-safe Base64 and are decoded here,
                        // while Firmware data goes to its step as given.
                        steps.Add(new BurnFileBuildStep(item.FileID, BinaryHelper.Base64URLDecode(item.Data)));
                        break;
                    case "Eeprom":
                        steps.Add(new BurnEepromBuildStep(item.TunerID, BinaryHelper.Base64URLDecode(item.Data)));
                        break;
                    default:
                        Log.Warn("QueryUpdateService] update item of an unknown type {0} left out", item.Type);
                        continue;
                }
                // Every case that reaches this line has just added a step, so the last entry is
                // this item's step; a non-null item Name replaces that step's default name, and a
                // null Name keeps it.
                steps[steps.Count - 1].Name = item.Name ?? steps[steps.Count - 1].Name;
            }
            // Example: with no steps and Status.NotSupported set this adds 0, so an unsupported
            // device is never also flagged UpToDate; one or more steps add UpdateAvailable.
            update.Status.Flags |= steps.Count > 0 ? StatusFlags.UpdateAvailable : update.Status.NotSupported ? 0 : StatusFlags.UpToDate;
            if (steps.Count > 0)
                update.InjectSteps(steps);
            ReportSuccess();
        }
    }
}
