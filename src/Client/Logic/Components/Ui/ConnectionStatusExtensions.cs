namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A suspended session counts both as logged in and as disconnected.
/// </summary>
public static class ConnectionStatusExtensions
{
    public static bool IsLoggedIn(this ConnectionStatus status) =>
        status is ConnectionStatus.Connecting or ConnectionStatus.Connected or ConnectionStatus.Suspended;

    public static bool IsDisconnected(this ConnectionStatus status) =>
        status is ConnectionStatus.Idle or ConnectionStatus.Disconnecting or ConnectionStatus.Suspended;
}
