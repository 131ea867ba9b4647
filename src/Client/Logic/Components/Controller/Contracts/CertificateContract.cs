/*
 * JSON body holding one PEM certificate, mapped by System.Text.Json under the key certificate.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class CertificateContract
{
    /// <summary>
    /// PEM certificate.
    /// </summary>
    [JsonPropertyName("certificate")] public string Certificate { get; set; }
}
