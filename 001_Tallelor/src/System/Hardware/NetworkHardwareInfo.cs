using Tallelor.Services.Network;
using Tallelor.Utility;

namespace Tallelor.System.Hardware;

/// <summary>
///     Provides Network Hardware Information.   This software provides adapter and friendly name information,
///     and MAC address information where appropriate.
/// </summary>
public class NetworkHardwareInfo : ICanDeserializeBase
{
    public List<AdapterInfo> AdapterInfoList { get; set; } = new List<AdapterInfo>();

    /// <summary>
    /// Each "adapterInfoList" element appends a new adapter before it is filled, preserving order.
    /// Other names return null.
    /// </summary>
    internal override ICanDeserializeBase CreatePropertyObject(string propertyName)
    {
        if (propertyName == "adapterInfoList")
        {
            var adapterInfo = new AdapterInfo();
            AdapterInfoList.Add(adapterInfo);
            return adapterInfo;
        }

        return null;
    }
}
