namespace Devices.Communication.Selsania.Toolkit.DataAcquisition
{
    using System;
    using global::Devices.Communication.Interfaces.Protocol;
    using Interfaces = global::Common.Interfaces;

    /// <summary>
    /// Represents a Selsania device PID in Dash toolkit. Keeps track of
    /// the PID's Mode and the 2-byte search rate (in ms).
    /// </summary>
    internal class SelsaniaDevicePID
    {
        /// <summary>
        /// The PID's mode.
        /// </summary>
        public byte Mode;

        /// <summary>
        /// The PID, without the mode byte.
        /// </summary>
        public uint PID;

        /// <summary>
        /// The number of bytes expected in response to this PID.
        /// 0 indicates arbitrary number of bytes.
        /// </summary>
        public byte Length;

        /// <summary>
        /// The frequency interval on which to request the PID until it is changed.
        /// </summary>
        public UInt16 Rate;

        /// <summary>
        /// Initializes a new instance of the <see cref="SelsaniaDevicePID" /> class from
        /// a generic <see cref="Common.Interfaces.IPacketIDInfo"/>.
        /// </summary>
        /// <param name="fromGeneric">From <see cref="Common.Interfaces.IPacketIDInfo"/>.</param>
        public SelsaniaDevicePID(Interfaces.IPacketIDInfo fromGeneric)
        {
            // These casts drop the high bits without any check, so a Mode or Length above 255
            // wraps, e.g. 300 becomes 44.
            this.Mode = (byte)fromGeneric.Mode;
            this.PID = fromGeneric.PID;
            this.Length = (byte)fromGeneric.Length;
            // A Rate above 65535 wraps the same way, e.g. 70000 becomes 4464.
            this.Rate = (UInt16)fromGeneric.Rate;
        }
    }
}
