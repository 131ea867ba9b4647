using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Signs in with data signed by the user's certificate; each sign-in signs afresh.
/// </summary>
public class CertificateProvider : IdentityProvider, IRememberMe
{
    public CertificateProvider(string name) : base(name)
    {
    }

    public SecureCertificate SecureCertificate { get; set; }

    public bool RememberMe { get; set; }

    public override bool RequireUiAction => SecureCertificate == null;

    /// <summary>
    /// Nothing is held between sign-ins; the cached PIN goes only through RemoveCertificatePin.
    /// </summary>
    public override void DiscardToken(bool keepRefreshToken = true)
    {
    }

    protected override void AddProof(LoginContract contract)
    {
        contract.SignedData = SecureCertificate?.CreateSignedData(SecureCertificate.Pin);
    }

    public override string ToString() => $"{base.ToString()} certificate '{SecureCertificate?.Id}'";
}
