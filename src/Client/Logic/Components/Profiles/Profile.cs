using System.Security.Cryptography;
using System.Text;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A controller and identity provider the user signs in with. The id is taken from both, so it
/// stays the same across restarts and renames.
/// </summary>
public class Profile
{
    public Profile(string name, ControllerUrl controllerUrl, string caFingerprint, IdentityProvider identityProvider,
        Grouping? grouping = null, string? configuringCollective = null)
    {
        Name = name;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProvider = identityProvider;
        Grouping = grouping;
        ConfiguringCollective = configuringCollective;
        ExtractedId = CreateId(controllerUrl.Url, identityProvider.Name);
    }

    public Profile(ProfileConfiguration configuration, IdentityProvider identityProvider, string configuringCollective)
        : this(configuration.ProfileName ?? $"{configuration.ControllerUrl.Url.Host}-{identityProvider.Name}", configuration.ControllerUrl,
            configuration.CaFingerprint, identityProvider, configuration.Grouping, configuringCollective)
    {
    }

    public string ExtractedId { get; }
    public string Name { get; }
    public ControllerUrl ControllerUrl { get; }

    /// <summary>
    /// Changes when the controller's CA is migrated.
    /// </summary>
    public string CaFingerprint { get; set; }

    public IdentityProvider IdentityProvider { get; }
    public Grouping? Grouping { get; }

    /// <summary>
    /// CA fingerprint of the collective that configured this profile; null for one the user added.
    /// </summary>
    public string? ConfiguringCollective { get; set; }

    public string ToLogString() => $"profile '{Name}' ({ExtractedId})";

    /// <summary>
    /// 16 hex digits of the SHA-256 of the controller address and the provider name.
    /// </summary>
    public static string CreateId(Uri controllerUrl, string identityProviderName)
    {
        var key = $"{controllerUrl.GetLeftPart(UriPartial.Path).TrimEnd('/').ToLowerInvariant()}|{identityProviderName.ToLowerInvariant()}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant();
    }
}
