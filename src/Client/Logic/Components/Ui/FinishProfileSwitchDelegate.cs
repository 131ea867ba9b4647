namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A profile switch ended.
/// </summary>
public delegate void FinishProfileSwitchDelegate();
