/*
 * Supplies fixed system information: not admin, version "1.0", locale "en_us", firewall off, a
 * single custom claim, and empty MAC, interface and DNS suffix lists.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

public class NullSystemInformationProvider : ISystemInformationProvider
{
    public Os OsInformation
    {
        get
        {
            var osDescription = PlatformInformation.PrintOs();
            // Reads DeviceInfo, which builds a new object with MachineName null on each read, so
            // the last Os argument is always null; the OS description fills both name and family.
            return new Os(osDescription, osDescription, "x", "desktop", "x64", DeviceInfo.MachineName);
        }
    }

    public DeviceInfo DeviceInfo
    {
        get
        {
            // A new object on every access, so DeviceId is a fresh GUID each time and two reads
            // differ.
            return new DeviceInfo
            {
                DeviceId = Guid.NewGuid().ToString(),
                MachineName = null,
                Platform = "all"
            };
        }
    }

    public bool IsAdmin()
    {
        return false;
    }

    public string GetClientVersion()
    {
        return "1.0";
    }

    public string GetLocale()
    {
        return "en_us";
    }

    public ComparableDictionary GetCustomClaims()
    {
        return new ComparableDictionary(new Dictionary<string, object>() {{"custom", "custom1"}});
    }

    public ComparableList GetMacAddresses()
    {
        return new ComparableList();
    }

    public ComparableList GetFilteredMacAddresses()
    {
        return GetMacAddresses();
    }

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
    {
        return Array.Empty<NetworkInterface>();
    }

    public IEnumerable<string> GetDnsSuffixes()
    {
        return Array.Empty<string>();
    }

    public bool IsFirewallEnabled()
    {
        return false;
    }
}
