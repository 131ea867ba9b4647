using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An identity provider as the controller describes it. RedirectUrl is the sign-in page of
/// SAML and OIDC providers. Type is "saml", "oidc", "certificate", or else a password provider.
/// </summary>
public class ProviderNameObject
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("redirectUrl")] public string RedirectUrl { get; set; }
}
