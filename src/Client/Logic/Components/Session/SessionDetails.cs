/*
 * Serializable snapshot of the signed-in session for the UI. System.Text.Json writes each property
 * under the camel-case name in its attribute, and the two lists start empty rather than null.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the UI shows about the signed-in session.
/// </summary>
public class SessionDetails
{
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("claimsTokenExpired")] public bool ClaimsTokenExpired { get; set; }
    [JsonPropertyName("sites")] public List<SiteDetails> Sites { get; set; } = new();
    /// <summary>
    /// Names of sites whose state was Disconnected at the last change, filled in by
    /// SessionDetailsHandler.UpdateSites.
    /// </summary>
    [JsonPropertyName("unreachableSites")] public List<string> UnreachableSites { get; set; } = new();
    [JsonPropertyName("suspended")] public bool Suspended { get; set; }
    [JsonPropertyName("suspendedByPolicy")] public bool SuspendedByPolicy { get; set; }
    [JsonPropertyName("portalBannerShown")] public bool PortalBannerShown { get; set; }
}
