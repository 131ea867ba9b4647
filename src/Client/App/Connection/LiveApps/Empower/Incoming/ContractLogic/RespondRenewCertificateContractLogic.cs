/*
 * Renews the sign-in by answering a TokenRenewalAction for the contract's id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renews the sign-in with the certificate.
/// </summary>
public class RespondRenewCertificateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    /// <summary>
    /// Nothing is set on the action here, unlike the certificate PIN and password renewals.
    /// </summary>
    protected override void Run() => Answer<TokenRenewalAction>(Contract.Id);
}
