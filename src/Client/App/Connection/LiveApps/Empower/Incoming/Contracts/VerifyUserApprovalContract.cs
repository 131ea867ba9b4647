namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The user approves the pending profile.
/// </summary>
public class VerifyUserApprovalContract
{
}
