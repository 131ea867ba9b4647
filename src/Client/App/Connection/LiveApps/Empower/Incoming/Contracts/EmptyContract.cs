namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// An endpoint that takes nothing.
/// </summary>
public class EmptyContract
{
}
