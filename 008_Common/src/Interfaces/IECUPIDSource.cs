/*
 * Yields packet ID entries for a given OEM name and group id.
 */
using System.Collections;
using System.Collections.Generic;
namespace Common.Interfaces {
    public interface IECUPIDSource {
        IEnumerable<IPacketIDInfo> LoadPidsWithECUInfo(string oemName, int oemGroupId); 
    }
}
