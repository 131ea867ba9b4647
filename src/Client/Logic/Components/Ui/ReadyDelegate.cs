namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The UI is ready for state.
/// </summary>
public delegate void ReadyDelegate();
