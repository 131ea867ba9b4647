using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with the username and password, or with the stored credentials.
/// </summary>
public class LoginCredentialsContractLogic : ContractLogic<LoginCredentialsContract>
{
    /// <summary>
    /// The password arrives in plain text and is kept as SecureBytes, which takes no key: cryptoKey is not needed.
    /// </summary>
    public LoginCredentialsContractLogic(LoginCredentialsContract contract, byte[] cryptoKey) : base(contract)
    {
    }

    protected override void Run() => SubmitLogin<CredentialsLoginAction>(action =>
    {
        action.Username = Contract.Username;
        action.Password = Contract.Password == null ? null : new SecureBytes(Contract.Password);
        action.RememberMe = Contract.RememberMe;
        action.UseStoredCredentials = Contract.UseStoredCredentials;
    });
}
