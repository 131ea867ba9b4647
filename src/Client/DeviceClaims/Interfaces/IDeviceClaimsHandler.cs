using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Evaluates the device claims the controller asks for and holds the resulting token.
/// </summary>
public interface IDeviceClaimsHandler
{
    DeviceClaimsToken DeviceClaimsToken { get; }

    /// <summary>
    /// Null lists count as empty. downloadFunction fetches the named scripts from the controller.
    /// </summary>
    Task StartDeviceClaimsUpdateAsync(
        List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);

    void CleanUp();
}
