/*
 * Ties the shared browser sign-in flow to one SamlProvider. Its name and redirect URL build the
 * page sent to the UI, and the callback's token parameter becomes its SAML response.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Browser sign-in for a SAML provider: the callback receives the SAML response.
/// </summary>
public class SamlHandler : ProviderHandler
{
    private readonly SamlProvider _samlProvider;

    public SamlHandler(IActionCenter actionCenter, SamlProvider samlProvider) : base(actionCenter)
    {
        _samlProvider = samlProvider;
    }

    protected override string ProviderName => _samlProvider.Name;

    protected override string? SignInPage => _samlProvider.RedirectUrl;

    /// <summary>
    /// Resends the sign-in page, never with prompt=login, for the callback still waiting; when none
    /// waits, the user gets the SAML failure message.
    /// </summary>
    public void Retry(SamlProvider samlProvider, Guid? liveAppInstance)
    {
        if (!SendSignInPage(liveAppInstance, false))
        {
            throw new ErrorMessageException(DisplayMessages.SamlFailed);
        }
    }

    protected override void AcceptToken(IReadOnlyDictionary<string, string> values)
    {
        // A missing parameter sets the token to null, and the Token setter then keeps the previous
        // Username.
        _samlProvider.Token = values.GetValueOrDefault(TokenParameter);
    }
}
