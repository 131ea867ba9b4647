namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The UI should drop the state it shows.
/// </summary>
public delegate void CleanUpStateDelegate();
