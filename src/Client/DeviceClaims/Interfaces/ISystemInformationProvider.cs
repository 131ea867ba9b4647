using System.Net.NetworkInformation;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface ISystemInformationProvider
{
    Os OsInformation { get; }
    DeviceInfo DeviceInfo { get; }
    bool IsAdmin();
    string GetClientVersion();
    string GetLocale();
    ComparableDictionary GetCustomClaims();
    ComparableList GetMacAddresses();
    ComparableList GetFilteredMacAddresses();
    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();
    IEnumerable<string> GetDnsSuffixes();
    bool IsFirewallEnabled();

    /// <summary>
    /// Device details sent by a browser client; providers that read the machine ignore them.
    /// </summary>
    void SetWebInformation(string locale, string osName, string deviceId, object browser)
    {
    }
}
