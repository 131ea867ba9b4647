using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// What the VPN driver deploys (the `deploy` parameter): the sites with their gateways and
/// allocated IPs, and the client's VPN certificate and the CA that verifies the gateways.
/// </summary>
public class SiteConfig
{
    public SiteConfig(List<Site> sites, string clientCertificateP12, string caCert)
    {
        Sites = sites;
        ClientCertificateP12 = clientCertificateP12;
        CaCert = caCert;
    }

    [JsonPropertyName("sites")]
    public List<Site> Sites { get; }

    /// <summary>
    /// The VPN certificate as the certificate provider holds it (base64 PKCS#12).
    /// </summary>
    [JsonPropertyName("clientCertificateP12")]
    public string ClientCertificateP12 { get; }

    /// <summary>
    /// PEM.
    /// </summary>
    [JsonPropertyName("caCert")]
    public string CaCert { get; }
}
