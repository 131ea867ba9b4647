/*
 * Handles the UI's request to remove a profile by finding it by its extracted id and passing it to
 * the setup's removal.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Removes the profile with that id.
/// </summary>
public class RemoveProfileContractLogic(SetProfileContract contract) : ContractLogic<SetProfileContract>(contract)
{
    /// <summary>
    /// An unknown id throws from FindProfile before RemoveProfileAsync is called; the removal is
    /// not awaited, so the UI gets the default success result.
    /// </summary>
    protected override void Run() => StatusProvider.SetupLogic.RemoveProfileAsync(FindProfile(Contract.Profile));
}
