namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A session's connection as the UI shows it.
/// </summary>
public enum ConnectionStatus
{
    Idle,
    Connecting,
    Connected,
    Suspended,
    Disconnecting
}
