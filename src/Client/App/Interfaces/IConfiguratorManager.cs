namespace Shared.Client.App.Interfaces;

/// <summary>
/// Supplies sign-in answers when the client runs as a service (or PLAP) with no user at a UI.
/// </summary>
public interface IConfiguratorManager
{
    ConfiguratorCredentials? GetCredentials();
}
