/*
 * Holds one site's configuration as read-only properties, set once by the constructor and
 * serialized under the JSON names given. It covers addresses, gateways, connection brokers, routes
 * and SpaConfigWithMode. SitesLogic matches Id against the driver's statuses and its gateway
 * logics.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// One site of the site config, built from its entitlement token by SiteParser.
/// </summary>
public class Site
{
    /// <summary>
    /// System.Text.Json builds the object through this constructor and binds each parameter to the
    /// property of the same name, ignoring case. Renaming a parameter so it no longer matches a
    /// property makes deserialization throw.
    /// </summary>
    [JsonConstructor]
    public Site(string id, string allocatedIpv4, string allocatedIpv6, List<Gateway.Types.Gateway> gateways,
        List<ConnectionBroker> connectionBrokers, bool entitlementBasedRouting, List<string> routes,
        List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
    {
        Id = id;
        AllocatedIpv4 = allocatedIpv4;
        AllocatedIpv6 = allocatedIpv6;
        Gateways = gateways;
        ConnectionBrokers = connectionBrokers;
        EntitlementBasedRouting = entitlementBasedRouting;
        Routes = routes;
        ExcludedRoutes = excludedRoutes;
        SpaConfigWithMode = spaConfigWithMode;
    }

    /// <summary>
    /// The site name (SiteInfo.Name), the key of the site everywhere.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; }

    [JsonPropertyName("allocatedIpv4")]
    public string AllocatedIpv4 { get; }

    [JsonPropertyName("allocatedIpv6")]
    public string AllocatedIpv6 { get; }

    [JsonPropertyName("gateways")]
    public List<Gateway.Types.Gateway> Gateways { get; }

    [JsonPropertyName("connectionBrokers")]
    public List<ConnectionBroker> ConnectionBrokers { get; }

    [JsonPropertyName("entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; }

    [JsonPropertyName("routes")]
    public List<string> Routes { get; }

    [JsonPropertyName("excludedRoutes")]
    public List<string> ExcludedRoutes { get; }

    /// <summary>
    /// Stored under the JSON key "spa"; the constructor still binds through the property name.
    /// </summary>
    [JsonPropertyName("spa")]
    public SpaConfigWithMode SpaConfigWithMode { get; }
}
