/*
 * Sets a programmer's recovery ID by posting its model as partNumber to the
 * Update/GetRecoveryFUILID endpoint of the update service. It parses the text reply as a 16-bit
 * hex value. All the work happens inside the cloud session's callback. A request error or a parse
 * error calls ReportFailure and returns; otherwise FuilID is set and ReportSuccess follows.
 */
using System;
using Common.Interfaces;
using System.Globalization;
using Devices.Communication.Toolkit.DeviceProgrammer;
using Devices.Communication.Interfaces.Toolkit;

namespace DevicesModule.Models
{
    public class QueryRecoveryFUILIDBuildStep : BuildStep
    {
        IIxravoCloudSession Cloud;

        public QueryRecoveryFUILIDBuildStep(IIxravoCloudSession cloud)
        {
            Cloud = cloud;
        }

        /// <summary>
        /// Shares failure code 505 with the SKU step.
        /// </summary>
        public override int FailureCode
        {
            get { return 505; }
        }

        protected override void ImplementStepBlocking(IProgrammer programmer)
        {
            Cloud.StringResult(
               Configuration.UpdateServiceUrl(SettingsReader) + "Update/GetRecoveryFUILID",
               "partNumber=" + programmer.Model,
               IxravoCloudSessionMimes.URLENCODED,
               delegate(string responseString, Exception ex)
               {
                   // A request error gets the same message as a parse error and leaves FuilID
                   // unchanged.
                   if (ex != null)
                   {
                       ReportFailure("GetRecoveryFUILID failed!", ex);
                       return;
                   }
                   // Parsed as bare hex with no 0x prefix: "1A2B" gives 6699. Values above FFFF,
                   // empty or non-hex text fail the step.
                   try
                   {
                       programmer.FuilID = ushort.Parse(
                           responseString,
                           NumberStyles.HexNumber);
                   }
                   catch (Exception x)
                   {
                       ReportFailure("GetRecoveryFUILID failed!", x);
                       return;
                   }
                   ReportSuccess();
               });
        }
    }
}
