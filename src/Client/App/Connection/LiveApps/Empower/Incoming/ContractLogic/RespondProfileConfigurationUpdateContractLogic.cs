/*
 * Nothing is applied here; submitting the ProfileConfigurationUpdateAction with that id is left to
 * do it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Applies the profile configuration the controller sent.
/// </summary>
public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    /// <summary>
    /// An id that finds no pending action of this type throws, so the UI gets an error.
    /// </summary>
    protected override void Run() => Answer<ProfileConfigurationUpdateAction>(Contract.Id);
}
