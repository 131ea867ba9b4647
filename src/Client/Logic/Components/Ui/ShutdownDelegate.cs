namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The user asked the service to quit.
/// </summary>
public delegate void ShutdownDelegate();
