using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration;

/// <summary>
/// The platform services a session uses.
/// </summary>
public class AppConfiguration
{
    public ISettingsManager SettingsManager { get; init; }
    public ISecureStorage SecureStorage { get; init; }
    public IPlatformTools PlatformTools { get; init; }
}
