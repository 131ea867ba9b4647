using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The device-claims token as gateways need it: the current token and a notice when it changes.
/// </summary>
public interface IDeviceClaimsTokenConsumer
{
    DeviceClaimsToken DeviceClaimsToken { get; }

    event Action<DeviceClaimsToken> DeviceClaimsUpdated;
}
