namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The user actions waiting for the user changed.
/// </summary>
public delegate void PendingConsumerActionsUpdatedDelegate();
