/*
 * Bridges the OS network-address-changed event to a reset callback and undoes the registration on
 * Dispose. The handler is kept in a field so that the same delegate instance can be removed later.
 */
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

using System;
using System.Net.NetworkInformation;

public class NetworkChangeSubscription : INetworkChangeSubscription
{
    private readonly NetworkAddressChangedEventHandler _handler;
    private readonly bool _subscribed;

    public NetworkChangeSubscription(Action onChangeReset)
    {
        _handler = (sender, args) => {
            onChangeReset?.Invoke();
        };

        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            // Set only when adding the handler succeeded, so Dispose skips removal after a failed
            // subscription.
            _subscribed = true;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn($"Failed to add network address change listener: {ex.GetMessage()}");
        }
    }

    public void Dispose()
    {
        if(!_subscribed) return;
        try
        {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn($"Failed to remove network address change listener: {ex.GetMessage()}");
        }
    }
}
