using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Makes the browser sign-in handler of a session's external identity provider.
/// </summary>
public class ProviderHandlerFactory
{
    private readonly IActionCenter _actionCenter;

    public ProviderHandlerFactory(IActionCenter actionCenter)
    {
        _actionCenter = actionCenter;
    }

    /// <summary>
    /// A SamlHandler or OidcHandler; null for providers that sign in without a browser. Tokens are kept in memory
    /// only, so disablePersistingTokens changes nothing.
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool disablePersistingTokens = false) =>
        identityProvider switch
        {
            SamlProvider samlProvider => new SamlHandler(_actionCenter, samlProvider),
            OidcProvider oidcProvider => new OidcHandler(_actionCenter, oidcProvider),
            _ => null
        };
}
