/*
 * Checks a controller URL given by the user and splits it into the controller address and a
 * UrlConfigContract holding its query settings. The rules run in order: scheme and host, CA
 * fingerprints, identity provider, weight, then the collective check, so the first rule that fails
 * decides the message. Every rejection is a UrlException that carries a display message for the
 * user.
 */
using System.Text.RegularExpressions;
using System.Web;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Utility.Url;

namespace Shared.Client.Url;

/// <summary>
/// Format: https://host[:port][/path]?caFingerprint=HEX64[&amp;nextCaFingerprint=HEX64]&amp;identityProvider=NAME[&amp;profileName=..][&amp;spaName=..&amp;spaKey=..][&amp;group=..&amp;weight=N];
/// the scheme evsatix:// (a provisioning link) reads as https://.
/// </summary>
public static class UrlFormatter
{
    /// <summary>
    /// Exactly 64 hex digits in either case, the length of a SHA-256 digest in hex.
    /// </summary>
    private static readonly Regex Fingerprint = new("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

    /// <summary>
    /// Returns the controller address (scheme, host, port and path). Throws UrlException when the URL
    /// is malformed or its CA fingerprint belongs to a collective that controls the profiles.
    /// </summary>
    public static Uri ValidateControllerUrl(string url, IEnumerable<string> profilesControlledByCollectives, out UrlConfigContract urlConfig)
    {
        // Set to null first so the out value is null on every path that throws.
        urlConfig = null;
        // The trimmed text is used for both checks, and any scheme other than https or evsatix,
        // such as http, is rejected even when the URL is well formed.
        if (!EvsatixUrlValidator.IsSafeUrl(url?.Trim()) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != "evsatix") || string.IsNullOrEmpty(uri.Host))
        {
            throw Invalid(url, "not an https or evsatix URL");
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        var caFingerprint = query["caFingerprint"];
        var nextCaFingerprint = query["nextCaFingerprint"];
        // caFingerprint is required, while nextCaFingerprint is optional but must also be 64 hex
        // digits when present.
        if (caFingerprint == null || !Fingerprint.IsMatch(caFingerprint) ||
            (!string.IsNullOrEmpty(nextCaFingerprint) && !Fingerprint.IsMatch(nextCaFingerprint)))
        {
            throw Invalid(url, "missing or malformed CA fingerprint");
        }

        if (string.IsNullOrWhiteSpace(query["identityProvider"]))
        {
            throw Invalid(url, "no identity provider");
        }

        // Weight defaults to 1 when absent; "weight=0" passes, while "weight=-2" or "weight=x"
        // throws.
        int weight = 1;
        if (query["weight"] != null && (!int.TryParse(query["weight"], out weight) || weight < 0))
        {
            throw Invalid(url, "malformed weight");
        }

        // Matched ignoring case, so a collective fingerprint stored in upper case still blocks a
        // lower-case URL.
        if (profilesControlledByCollectives.Contains(caFingerprint, StringComparer.OrdinalIgnoreCase))
        {
            throw new UrlException($"Profiles of collective '{caFingerprint.ToLowerInvariant()}' are controlled by its admin.", DisplayMessages.ProfilesControlledByAdmin);
        }

        // Fingerprints are stored lower-case and a blank profileName becomes null. Spa is set only
        // when spaKey is given (spaName may be null), and Grouping only when group is given, so
        // weight is otherwise unused.
        urlConfig = new UrlConfigContract
        {
            CaFingerprint = caFingerprint.ToLowerInvariant(),
            NextCaFingerprint = string.IsNullOrEmpty(nextCaFingerprint) ? null : nextCaFingerprint.ToLowerInvariant(),
            IdentityProviderName = query["identityProvider"],
            ProfileName = string.IsNullOrWhiteSpace(query["profileName"]) ? null : query["profileName"],
            Spa = string.IsNullOrEmpty(query["spaKey"]) ? null : new SpaConfig { Name = query["spaName"], Key = query["spaKey"] },
            Grouping = string.IsNullOrEmpty(query["group"]) ? null : new Grouping { Name = query["group"], Weight = weight }
        };

        return new UriBuilder(Uri.UriSchemeHttps, uri.Host, uri.IsDefaultPort ? -1 : uri.Port, uri.AbsolutePath).Uri;
    }

    private static UrlException Invalid(string url, string reason) =>
        new($"Invalid controller URL '{url}': {reason}.", DisplayMessages.InvalidControllerUrl);
}
