namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The secure storage blob a web UI keeps for the service.
/// </summary>
public delegate void SendStoredSettingsDelegate(string? secureStorageBlob);
