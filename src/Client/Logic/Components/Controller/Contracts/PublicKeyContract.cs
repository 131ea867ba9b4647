/*
 * JSON body holding one public key under the key publicKey.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class PublicKeyContract
{
    [JsonPropertyName("publicKey")] public string PublicKey { get; set; }
}
