/*
 * Watches the device's network for two things on a timed poll: changes to the set of usable
 * adapter addresses, and whether the trusted DNS suffix from the authorization data is present.
 * Initialize records the starting address set and subscribes to OS address-change notifications,
 * which only reset the check timer. The host then calls Process repeatedly, and each call does
 * nothing until the timer has run out. When it has, Process compares a fresh address set with the
 * stored one and raises OnIpAddressChange on a difference, then suspends or resumes through
 * OnSuspend and OnResume according to the suffix check.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    private readonly ITokenProvider _tokenProvider;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;

    /// <summary>
    /// Paces Process; it is restarted after each completed check and reset by network-change
    /// notifications.
    /// </summary>
    private readonly RetryTimer _checkDeviceNetworkRetryTimer;

    /// <summary>
    /// True while this object has raised OnSuspend without a matching OnResume; it decides both the
    /// early exit in Process and which event fires next.
    /// </summary>
    private bool _suspended;
    /// <summary>
    /// Pairs of lowercased adapter description and address text. Null until Initialize runs, so
    /// Process must not be called before it.
    /// </summary>
    private HashSet<(string, string)> _adapterIps;
    /// <summary>
    /// Static, so the last warned error text is shared by every instance; a repeat of the same text
    /// is logged only at debug level.
    /// </summary>
    private static string? _loggedErrorMessage;
    private const int NetworkCheckFrequency = 30; // How often to check network changes in seconds.

    private INetworkChangeSubscription? _networkChangeSubscription;

    public DeviceNetworkLogic(
        ITokenProvider tokenProvider,
        SiteStatusProvider siteStatusProvider,
        ISystemInformationProvider systemInformationProvider)
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;
        _checkDeviceNetworkRetryTimer =
            new RetryTimer((TimePassed)NetworkCheckFrequency);
    }

    public event Suspend? OnSuspend;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public void Initialize()
    {
        Log.Debug("Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Log.Info($"Initial network: {string.Join(", ", _adapterIps)}");
        // The subscription only resets the timer; the address comparison itself still waits for
        // the next Process call.
        _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
    }

    /// <summary>
    /// Collects usable unicast addresses of adapters that are up. On any exception it logs and
    /// returns an empty set, which Process treats as no information rather than as a change.
    /// </summary>
    private HashSet<(string, string)> GetValidAdapterIps()
    {
        try
        {
            var adapters = new HashSet<(string, string)>();
            var networkAdapters = _systemInformationProvider.GetFilteredNetworkInterfaces();
            foreach (var adapter in networkAdapters)
            {
                Log.Debug($"Checking adapter {adapter.Name}.");
                // The description, not the name, is the first element of each pair, so two
                // adapters with equal descriptions and addresses collapse into one entry.
                var name = adapter.Description.ToLower();
                if (adapter.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug($"Adapter {adapter.Name} is ignored.");
                    continue;
                }

                foreach (var address in adapter.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {address.Address} for adapter {adapter.Name}.");
                    var bytes = address.Address.GetAddressBytes();
                    var ip = address.Address.ToString();
                    // Only IPv4 and IPv6 addresses can be kept; every other address family is
                    // skipped.
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (ip.StartsWith("0.") || ip.StartsWith("127.") || ip.StartsWith("169.254.") ||
                            ip == "255.255.255.255")
                            continue;
                        if ((bytes[0] & 0xf0) == 0xe0) continue; // filter multicast IPs.
                    }
                    else if (address.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // The link-local test matches fe80 through febf: the first byte is 0xFE
                        // and the second byte masked with 0xC0 equals 0x80, so 0xFE80 passes and
                        // 0xFEC0 does not.
                        if (bytes.All(x => x == 0) // unspecified - all zeros.
                            || ip == "::1" // loopback.
                            || (bytes[0] == 0xfe && (bytes[1] & 0xc0) == 0x80) // link-local.
                            || (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0 && bytes[3] == 0)) // TEREDO.
                            continue;
                    }
                    else
                        continue;

                    adapters.Add((name, ip));
                }
            }

            return adapters;
        }
        catch (Exception ex)
        {
            Log.Warn($"GetValidAdapterIps exception: {ex}");
        }

        return new HashSet<(string, string)>();
    }

    public void Process(Time currentTime) {
        // Skips all work while the site status reports a suspension that this object did not
        // cause; once this object has suspended itself, checks continue so that it can later
        // resume.
        if (_siteStatusProvider.Suspended && !_suspended)
            return;

        if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
            return;

        // Check device IP Address has not changed.
        var adapterIps = GetValidAdapterIps();
        // An empty set from a failed or address-less scan never replaces the stored set, so a
        // brief outage does not raise OnIpAddressChange.
        if (adapterIps.Any() && !_adapterIps.SetEquals(adapterIps))
        {
            Log.Info($"Device IP address has changed.\n" +
                     $"Before: {string.Join(", ", _adapterIps)}\n" +
                     $"After: {string.Join(", ", adapterIps)}");
            _adapterIps = adapterIps;
            OnIpAddressChange?.Invoke();
        }

        // The timer restarts whether or not a change was found, so the next check waits a full
        // period unless a network event resets it.
        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime);
        
        // Check Dns suffix
        var trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");
        // Findings are logged only while not suspended, so staying on a trusted network does not
        // log on every poll.
        var logWhatYouFind = !_suspended;
        if (IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind))
        {
            // Already suspended, so OnSuspend is not raised a second time.
            if (_suspended)
                return;
            Log.Info("Running on a trusted network. Suspending.");
            OnSuspend?.Invoke();
            _suspended = true;
        }
        else if (_suspended)
        {
            Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
        }
    }
    
    /// <summary>
    /// Returns false when the suffix lookup throws, so an error counts as an untrusted network and
    /// leads to resuming if suspended.
    /// </summary>
    private bool IsDnsSuffixPresent(string? trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            return _systemInformationProvider.GetDnsSuffixes().ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception ex)
        {
            var msg = "Error when trying to check if DnsSuffix is set to verify if running in a trusted network. " +
                      ex.Message;
            if (msg != _loggedErrorMessage)
            {
                _loggedErrorMessage = msg;
                Log.Warn(msg);
            }
            else 
                Log.Debug(msg);
        }

        return false;
    }

    /// <summary>
    /// Invoked from the network-change callback registered in Initialize.
    /// </summary>
    private void ResetTimer() {
        _checkDeviceNetworkRetryTimer.Reset();
        _checkDeviceNetworkRetryTimer.AddTimeoutBuffer((TimePassed)3d); // Add a little buffer time for linux environment to get in order.
    }
    
    /// <summary>
    /// Does nothing before Initialize, because the subscription is still null then.
    /// </summary>
    public void Dispose() {
        _networkChangeSubscription?.Dispose();
    }
}
