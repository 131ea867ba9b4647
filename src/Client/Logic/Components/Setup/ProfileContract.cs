/*
 * Maps a Profile to and from its JSON form in the setup file. From turns the controller URL into a
 * string and reduces the identity provider to its name, type and redirect URL, and ToProfile
 * rebuilds the profile from those fields. SessionCollection serializes this form to compare
 * profiles.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// A profile as the setup file keeps it. The identity provider is kept as the controller
/// describes it, so it is rebuilt without asking the controller.
/// </summary>
public class ProfileContract
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("controllerUrl")] public string ControllerUrl { get; set; }
    [JsonPropertyName("spa")] public SpaConfig? Spa { get; set; }
    [JsonPropertyName("caFingerprint")] public string CaFingerprint { get; set; }
    [JsonPropertyName("identityProvider")] public ProviderNameObject IdentityProvider { get; set; }
    [JsonPropertyName("grouping")] public Grouping? Grouping { get; set; }
    [JsonPropertyName("configuringCollective")] public string? ConfiguringCollective { get; set; }

    /// <summary>
    /// SAML, OIDC and certificate providers get their own type strings, and any other provider type
    /// is stored as "password". RedirectUrl is set only for SAML and OIDC providers.
    /// </summary>
    public static ProfileContract From(Profile profile) => new()
    {
        Name = profile.Name,
        ControllerUrl = profile.ControllerUrl.Url.ToString(),
        Spa = profile.ControllerUrl.Spa,
        CaFingerprint = profile.CaFingerprint,
        IdentityProvider = new ProviderNameObject
        {
            Name = profile.IdentityProvider.Name,
            Type = profile.IdentityProvider switch
            {
                SamlProvider => "saml",
                OidcProvider => "oidc",
                CertificateProvider => "certificate",
                _ => "password"
            },
            RedirectUrl = (profile.IdentityProvider as SamlProvider)?.RedirectUrl ?? (profile.IdentityProvider as OidcProvider)?.RedirectUrl
        },
        Grouping = profile.Grouping,
        ConfiguringCollective = profile.ConfiguringCollective
    };

    /// <summary>
    /// new Uri throws UriFormatException on a stored URL that is not an absolute, well-formed URI.
    /// </summary>
    public Profile ToProfile() =>
        new(Name, new ControllerUrl(new Uri(ControllerUrl), Spa), CaFingerprint, IdentityProviders.IdentityProvider.CreateDefaultProviderFromContract(IdentityProvider),
            Grouping, ConfiguringCollective);
}
