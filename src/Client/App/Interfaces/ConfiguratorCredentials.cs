using Shared.Cryptography;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Credentials handed over by the configurator.
/// </summary>
public class ConfiguratorCredentials
{
    public string? Username { get; init; }

    public SecureBytes? SecurePassword { get; init; }
}
