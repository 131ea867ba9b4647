using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using OperatingSystem = Shared.Debug.OperatingSystem;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Reads this machine: OS, network interfaces (without loopback and tunnels), their MAC addresses
/// and DNS suffixes.
/// </summary>
public class SystemInformationProvider : ISystemInformationProvider
{
    public SystemInformationProvider()
    {
        var machineId = "/etc/machine-id";
        DeviceInfo = new DeviceInfo
        {
            DeviceId = File.Exists(machineId) ? File.ReadAllText(machineId).Trim() : Environment.MachineName,
            MachineName = Environment.MachineName,
            Platform = "all"
        };
    }

    public DeviceInfo DeviceInfo { get; }

    public Os OsInformation => new(RuntimeInformation.OSDescription, PlatformInformation.DetectOs() switch
        {
            OperatingSystem.Windows => "windows",
            OperatingSystem.MacOs => "macOS",
            OperatingSystem.Linux => "linux",
            _ => "other"
        }, Environment.OSVersion.Version.ToString(), "desktop",
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), Environment.MachineName);

    public bool IsAdmin() => Environment.IsPrivilegedProcess;

    public string GetClientVersion() => Shared.Utility.Version.ApplicationVersion.Current().Version;

    /// <summary>
    /// For example "en_us".
    /// </summary>
    public string GetLocale() => CultureInfo.CurrentUICulture.Name.Replace('-', '_').ToLowerInvariant();

    public ComparableDictionary GetCustomClaims() => new(new Dictionary<string, object>());

    public ComparableList GetMacAddresses() => MacAddresses(NetworkInterface.GetAllNetworkInterfaces());

    public ComparableList GetFilteredMacAddresses() => MacAddresses(GetFilteredNetworkInterfaces());

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(adapter =>
            adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));

    /// <summary>
    /// The DNS suffixes of the interfaces that are up (on Linux, the search domain of resolv.conf).
    /// </summary>
    public IEnumerable<string> GetDnsSuffixes() =>
        GetFilteredNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .Select(adapter => adapter.GetIPProperties().DnsSuffix)
            .Where(suffix => !string.IsNullOrEmpty(suffix))
            .Distinct()
            .ToList();

    /// <summary>
    /// On Linux: whether any iptables table is loaded. Elsewhere false.
    /// </summary>
    public bool IsFirewallEnabled()
    {
        const string tables = "/proc/net/ip_tables_names";
        return File.Exists(tables) && File.ReadAllText(tables).Trim().Length > 0;
    }

    /// <summary>
    /// Lower-case, colon-separated; interfaces without an address are left out.
    /// </summary>
    private static ComparableList MacAddresses(IEnumerable<NetworkInterface> adapters) =>
        new(adapters
            .Select(adapter => adapter.GetPhysicalAddress().GetAddressBytes())
            .Where(bytes => bytes.Length > 0 && bytes.Any(b => b != 0))
            .Select(bytes => string.Join(":", bytes.Select(b => b.ToString("x2"))))
            .Distinct()
            .ToList());
}
