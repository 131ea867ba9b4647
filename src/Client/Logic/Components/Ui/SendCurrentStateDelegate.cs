namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The state the UI shows changed.
/// </summary>
public delegate void SendCurrentStateDelegate();
