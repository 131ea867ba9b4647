/*
 * Describes a browser-based client whose locale, OS name, device id and browser details arrive
 * through SetWebInformation rather than from the machine. Until that call, OsInformation carries a
 * null name and an empty family, GetLocale returns null and the custom claims hold a null browser.
 * MAC addresses, network interfaces and DNS suffixes are always empty, and the admin and firewall
 * checks always report false. The client version comes from the application version, and the log
 * paths are fixed subfolders of the directory given at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Utility;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

public class WebSystemInformationProvider : ISystemInformationProvider
{
    private readonly string _logDirectory;

    private string _locale;
    private string _osName;
    private BrowserInformation _browser;

    public WebSystemInformationProvider(string logDirectory)
    {
        _logDirectory = logDirectory;
        // DeviceId is left unset here and filled in by SetWebInformation; the property has no
        // setter, so this same instance is updated in place.
        DeviceInfo = new DeviceInfo
        {
            MachineName = Environment.MachineName,
            Platform = "web"
        };
    }

    public DeviceInfo DeviceInfo { get; }

    public Os OsInformation
    {
        get
        {
            var family = ParseFamily(_osName);
            // Only the name, family, device type and machine name vary; the version and
            // architecture are fixed strings.
            return new Os(_osName, family,"unknown", _browser?.DeviceType, "unknown", DeviceInfo.MachineName);
        }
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

    public string GetClientVersion()
    {
        return Shared.Utility.Version.ApplicationVersion.Current().Version;
    }

    public ComparableDictionary GetCustomClaims()
    {
        return new ComparableDictionary(new Dictionary<string, object>() { { "browser", _browser } });
    }

    private static string ParseFamily(string osName)
    {
        // Matches substrings of the lowercased name in order: "Fedora Workstation" gives "linux",
        // "macOS Sonoma" gives "macOS", and an unmatched name such as "ChromeOS" is returned
        // lowercased as "chromeos".
        var osLower = osName?.ToLower();
        if (osLower == null)
        {
            return "";
        }

        if (osLower.Contains("ubuntu") || osLower.Contains("fedora") || osLower.Contains("centos"))
        {
            return "linux";
        }

        if (osLower.Contains("macos"))
        {
            return "macOS";
        }

        if (osLower.Contains("windows"))
        {
            return "windows";
        }

        return osLower;
    }

    public string GetLocale()
    {
        return _locale;
    }

    public bool IsAdmin()
    {
        return false;
    }

    public bool IsFirewallEnabled()
    {
        return false;
    }

    public void SetWebInformation(string locale, string osName, string deviceId, object browser)
    {
        // locale must not be null, since ToLower is called on it; browser must be a
        // BrowserInformation or null, because the cast throws InvalidCastException for any other
        // type.
        _locale = locale.ToLower();
        _osName = osName;
        DeviceInfo.DeviceId = deviceId;
        _browser = (BrowserInformation)browser;
        
        if (_browser != null)
        {
            Log.Info($"Browser: {_browser.Name} {_browser.Version}, " +
                     $"Web Engine: {_browser.Engine}, " +
                     $"TimeZone: {_browser.TimeZone}, " +
                     $"DeviceType: {_browser.DeviceType}, " +
                     $"CPUArch: {_browser.CpuArch}, " +
                     $"IsJavaEnabled: {_browser.IsJavaEnabled}, " +
                     $"ScreenResolution: {_browser.ScreenWidth}x{_browser.ScreenHeight}, " +
                     $"Nr. of Plugins: {_browser.Plugins?.Length}");
        }
    }

    public IEnumerable<(string path, string name)> GetLogPaths()
    {
        // Yields two entries, application and driver, each pairing a folder under the log
        // directory with its name.
        return new []
        {
            (Path.Combine(_logDirectory, "application"), "application"),
            (Path.Combine(_logDirectory, "driver"), "driver")
        };
    }
}
