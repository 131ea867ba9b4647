using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Url;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Compares the profiles a collective configures with the stored ones.
/// </summary>
public static class ProfileListExtensions
{
    /// <summary>
    /// Parses profile links; a malformed one throws UrlException (an ArgumentException).
    /// </summary>
    public static List<ProfileConfiguration> ToProfileConfigurations(this IEnumerable<string>? links) =>
        (links ?? Enumerable.Empty<string>()).Select(link =>
        {
            var uri = UrlFormatter.ValidateControllerUrl(link, Array.Empty<string>(), out var config);
            return new ProfileConfiguration(new ControllerUrl(uri, config.Spa), config.CaFingerprint, config.IdentityProviderName,
                config.ProfileName, config.Grouping);
        }).ToList();

    /// <summary>
    /// Configured profiles with no stored profile for the same controller and provider.
    /// </summary>
    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this IEnumerable<ProfileConfiguration> configured, IEnumerable<Profile> existing) =>
        configured.Where(configuration => !existing.Any(profile => configuration.IsSameProfileAs(profile))).ToList();

    /// <summary>
    /// The collective's stored profiles whose configuration changed, rebuilt from it.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this IEnumerable<ProfileConfiguration> configured, IEnumerable<Profile> existing, string caFingerprint) =>
        existing.Where(profile => IsFrom(profile, caFingerprint))
            .Select(profile => (profile, configuration: configured.FirstOrDefault(configuration => configuration.IsSameProfileAs(profile))))
            .Where(pair => pair.configuration != null && Differs(pair.configuration, pair.profile))
            .Select(pair => new Profile(pair.configuration, pair.profile.IdentityProvider, caFingerprint))
            .ToList();

    /// <summary>
    /// Profiles the user added for this collective's CA or controller host.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesAddedByUser(this IEnumerable<Profile> existing, ConfiguringCollectiveIdentifier collective) =>
        existing.Where(profile => string.IsNullOrEmpty(profile.ConfiguringCollective) &&
                                  (string.Equals(profile.CaFingerprint, collective.CaFingerprint, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(profile.ControllerUrl.Url.Host, collective.ControllerHost, StringComparison.OrdinalIgnoreCase)))
            .ToList();

    /// <summary>
    /// The collective's stored profiles it no longer configures.
    /// </summary>
    public static IEnumerable<Profile> SelectRemovedProfiles(this IEnumerable<Profile> existing, IEnumerable<ProfileConfiguration> configured, string caFingerprint) =>
        existing.Where(profile => IsFrom(profile, caFingerprint) && !configured.Any(configuration => configuration.IsSameProfileAs(profile))).ToList();

    private static bool IsFrom(Profile profile, string caFingerprint) =>
        string.Equals(profile.ConfiguringCollective, caFingerprint, StringComparison.OrdinalIgnoreCase);

    private static bool Differs(ProfileConfiguration configuration, Profile profile) =>
        (configuration.ProfileName ?? $"{configuration.ControllerUrl.Url.Host}-{profile.IdentityProvider.Name}") != profile.Name ||
        !string.Equals(configuration.CaFingerprint, profile.CaFingerprint, StringComparison.OrdinalIgnoreCase) ||
        configuration.Grouping?.Name != profile.Grouping?.Name || configuration.Grouping?.Weight != profile.Grouping?.Weight ||
        configuration.ControllerUrl.Spa?.Key != profile.ControllerUrl.Spa?.Key;
}
