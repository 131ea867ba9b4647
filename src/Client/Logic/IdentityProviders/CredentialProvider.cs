using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Signs in with username and password. The password is kept after sign-in only when the user
/// asked to be remembered; otherwise a renewal asks for it again.
/// </summary>
public class CredentialProvider : IdentityProvider, IRememberMe
{
    public CredentialProvider(string name) : base(name)
    {
    }

    public Credentials Credentials { get; set; } = new Credentials();

    public bool RememberMe { get; set; }

    public override bool RequireUiAction => string.IsNullOrEmpty(Credentials?.Password);

    /// <summary>
    /// Replaces the credentials rather than clearing them in place, so holders of the old object
    /// keep the password.
    /// </summary>
    public override void DiscardToken(bool keepRefreshToken = true)
    {
        if (!RememberMe)
        {
            Credentials = new Credentials { Username = Credentials?.Username };
        }
    }

    protected override void AddProof(LoginContract contract)
    {
        contract.Username = Credentials?.Username;
        contract.Password = Credentials?.Password;
    }

    public override string ToString() => $"{base.ToString()} user '{Credentials?.Username}'";
}
