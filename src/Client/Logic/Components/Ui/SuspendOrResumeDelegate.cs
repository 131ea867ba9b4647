namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The current session was suspended or resumed.
/// </summary>
public delegate void SuspendOrResumeDelegate();
