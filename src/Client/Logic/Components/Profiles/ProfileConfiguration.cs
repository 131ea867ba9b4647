using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A profile as a collective configures it, before its identity provider is fetched.
/// </summary>
public class ProfileConfiguration
{
    public ProfileConfiguration(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string? profileName, Grouping? grouping)
    {
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProviderName = identityProviderName;
        ProfileName = profileName;
        Grouping = grouping;
    }

    public ControllerUrl ControllerUrl { get; }
    public string CaFingerprint { get; }
    public string IdentityProviderName { get; }
    public string? ProfileName { get; }
    public Grouping? Grouping { get; }

    /// <summary>
    /// Same controller address and identity provider, so the same profile id.
    /// </summary>
    public bool IsSameProfileAs(Profile profile) => Profile.CreateId(ControllerUrl.Url, IdentityProviderName) == profile.ExtractedId;

    public string ToLogString() => $"profile configuration '{ProfileName}' ({ControllerUrl}, {IdentityProviderName})";
}
