/*
 * Sets a programmer's SKU by posting its model as the partNumber form field to the Update/GetSku
 * endpoint of the configured update service. The blocking path sends the request through WaitTo.
 * The async path handles the reply in its own callback. Both paths keep the model when the reply
 * is blank, then call ReportSuccess.
 */
using System;
using Devices.Communication.Toolkit.DeviceProgrammer;
using Common.Interfaces;
using Common;
using Devices.Communication.Interfaces.Toolkit;

namespace DevicesModule.Models
{
    public class QueryDeviceSkuBuildStep : BuildStep
    {
        /// <summary>
        /// Set only by the constructor; every run uses it to send the request.
        /// </summary>
        IIxravoCloudSession Cloud;
        /// <summary>
        /// Used on every run to build the service URL.
        /// </summary>
        IApplicationSettingsReader SettingsReader;

        public QueryDeviceSkuBuildStep(IIxravoCloudSession cloud, IApplicationSettingsReader settingsReader)
        {
            Cloud = cloud;
            SettingsReader = settingsReader;
        }

        /// <summary>
        /// Same failure code as the recovery ID step.
        /// </summary>
        public override int FailureCode
        {
            get { return 505; }
        }

        protected override void ImplementStepBlocking(IProgrammer programmer)
        {
            // The callback forwards the reply, any error, the signaller and the holder to
            // WaitTo.GetCleanup; the string WaitTo.Get returns becomes result.
            string result = WaitTo.Get<string>(delegate(IBlockingSignaller token, Holster<string> clos)
            {
                Cloud.StringResult(
                   Configuration.UpdateServiceUrl(SettingsReader) + "Update/GetSku",
                   "partNumber=" + programmer.Model,
                   IxravoCloudSessionMimes.URLENCODED,
                   delegate(string r, Exception ex)
                   {
                       WaitTo.GetCleanup(r, ex, token, clos, Log);
                   });
            });
            // A null, empty or whitespace-only response keeps the part number as the SKU: " "
            // gives Sku = Model.
            programmer.Sku = string.IsNullOrWhiteSpace(result)
                ? programmer.Model
                : result;
            ReportSuccess();
        }

        protected override void ImplementStepAsync(IProgrammer programmer, Action<Exception> errorCallback)
        {
            Cloud.StringResult(
              Configuration.UpdateServiceUrl(SettingsReader) + "Update/GetSku",
              "partNumber=" + programmer.Model,
              IxravoCloudSessionMimes.URLENCODED,
              delegate(string r, Exception ex)
              {
                  // An error goes to errorCallback and returns before ReportSuccess, so Sku keeps
                  // its earlier value.
                  if (ex != null)
                  {
                      errorCallback(ex);
                      return;
                  }
                  programmer.Sku = string.IsNullOrWhiteSpace(r)
                      ? programmer.Model
                      : r;
                  ReportSuccess();
              });
        }
    }
}
