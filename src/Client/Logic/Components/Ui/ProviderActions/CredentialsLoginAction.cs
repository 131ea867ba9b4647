/*
 * Credentials login whose service response takes the username and a cloned secure password from
 * the configurator manager. It sets RememberMe, clears UseStoredCredentials, then submits.
 */
using Shared.Client.App.Interfaces;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
    public string? Username { get; set; }

    public SecureBytes? Password { get; set; }

    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        var credentials = configurationManager.GetCredentials();
        Username = credentials?.Username;
        Password = credentials?.SecurePassword?.Clone();
        RememberMe = true;
        UseStoredCredentials = false;
        Submit();
    }
}
