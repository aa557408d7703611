namespace Devices.Communication.Selsania.Toolkit.DataAcquisition
{
    using System.Collections.Generic;
    using global::Devices.Communication.Interfaces.Protocol;
    using System;

    /// <summary>
    /// Stores metadata or completion callbacks for 'configure PIDs' messages.
    /// </summary>
    internal class ConfigurePidsInfo
    {
        /// <summary>
        /// The list of PIDs to apply this protocol-specific configuration to.
        /// </summary>
        public IEnumerable<SelsaniaDevicePID> PidList;

        /// <summary>
        /// A delegate to execute when the configure message returns a positive response.
        /// </summary>
        public Action SuccessCallback;

        /// <summary>
        /// The Protocol object that this configure dump should be sent to.
        /// </summary>
        public IProtocol Proto;
    }
}
