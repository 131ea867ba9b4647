/*
 * Ties the shared browser sign-in flow to one OidcProvider. The provider's name and redirect URL
 * build the page sent to the UI, and the callback's token parameter becomes its id token.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Browser sign-in for an OIDC provider: the callback receives the id token.
/// </summary>
public class OidcHandler : ProviderHandler
{
    private readonly OidcProvider _oidcProvider;

    public OidcHandler(IActionCenter actionCenter, OidcProvider oidcProvider) : base(actionCenter)
    {
        _oidcProvider = oidcProvider;
    }

    protected override string ProviderName => _oidcProvider.Name;

    protected override string? SignInPage => _oidcProvider.RedirectUrl;

    /// <summary>
    /// Resends the sign-in page only while a callback still waits; otherwise the user gets the SAML
    /// failure message.
    /// </summary>
    public void Retry(bool switchUser, Guid? liveAppInstance)
    {
        if (!SendSignInPage(liveAppInstance, switchUser))
        {
            throw new ErrorMessageException(DisplayMessages.SamlFailed);
        }
    }

    protected override void AcceptToken(IReadOnlyDictionary<string, string> values)
    {
        // A callback without the parameter sets the id token to null, and the IdToken setter then
        // keeps the previous Username.
        _oidcProvider.IdToken = values.GetValueOrDefault(TokenParameter);
    }
}
