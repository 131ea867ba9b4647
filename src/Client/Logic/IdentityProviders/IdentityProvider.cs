using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// A controller identity provider and the proof of identity the client holds for it.
/// </summary>
public abstract class IdentityProvider
{
    protected IdentityProvider(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// True when a new claims token cannot be fetched without the user (or a browser).
    /// </summary>
    public abstract bool RequireUiAction { get; }

    /// <summary>
    /// Drops the proof sent with the last sign-in. With keepRefreshToken false, what would renew it
    /// silently goes too.
    /// </summary>
    public abstract void DiscardToken(bool keepRefreshToken = true);

    /// <summary>
    /// The sign-in body: provider name, device and this provider's proof.
    /// </summary>
    public LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = new LoginContract
        {
            ProviderName = Name,
            DeviceInfo = deviceInfo
        };
        AddProof(contract);
        return contract;
    }

    protected abstract void AddProof(LoginContract contract);

    /// <summary>
    /// Maps the controller's provider type ("saml", "oidc", "certificate", in any case) to a
    /// provider; every other type signs in with username and password.
    /// </summary>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
    {
        switch (contract.Type?.ToLowerInvariant())
        {
            case "saml":
                return new SamlProvider(contract.Name) { RedirectUrl = contract.RedirectUrl };
            case "oidc":
                var oidcProvider = new OidcProvider(contract.Name);
                oidcProvider.UpdateDetails(contract);
                return oidcProvider;
            case "certificate":
                return new CertificateProvider(contract.Name);
            default:
                return new CredentialProvider(contract.Name);
        }
    }

    /// <summary>
    /// Logged with sign-in requests, so it names no secret.
    /// </summary>
    public override string ToString() => $"{GetType().Name} '{Name}'";
}
