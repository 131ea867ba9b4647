/*
 * Defines two JSON-mapped data types: ConnectionBroker, an immutable id and address pair with
 * value equality and matching hashing, and DisconnectedGateway, a payload carrying a site id, a
 * gateway id and a fixed config id under explicit JSON keys.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct ConnectionBroker
    {
        [JsonPropertyName("id")]
        public string Id { get; }
        
        [JsonPropertyName("address")]
        public string Address { get; }

        public ConnectionBroker(string id, string address)
        {
            Id = id;
            Address = address;
        }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}";
        }
        
        private bool Equals(ConnectionBroker other)
        {
            // Ordinal, case-sensitive comparison of both strings; two nulls compare equal.
            return string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            // Null or a boxed value of any other type is not equal.
            if (obj is not ConnectionBroker) return false;
            return Equals((ConnectionBroker) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same fields as Equals. Null strings hash as 0, and unchecked lets the
                // multiply by 397 wrap instead of throwing.
                return ((Address != null ? Address.GetHashCode() : 0) * 397) ^ (Id != null ? Id.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ConnectionBroker left, ConnectionBroker right)
        {
            // Value equality, so two default instances with null fields are equal.
            return left.Equals(right);
        }

        public static bool operator !=(ConnectionBroker left, ConnectionBroker right)
        {
            return !left.Equals(right);
        }
    }

    public class DisconnectedGateway
    {
        /// <summary>
        /// JsonInclude is needed because System.Text.Json skips public fields by default.
        /// </summary>
        [JsonPropertyName("id"), JsonInclude]
        public readonly string ConfigId;
        
        [JsonPropertyName("site-id"), JsonInclude]
        public readonly string SiteId;

        [JsonPropertyName("gw-id"), JsonInclude]
        public readonly string GatewayId;

        public DisconnectedGateway(string siteId, string gatewayId)
        {
            // The config id is the same constant for every instance and is not taken from a
            // parameter.
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;
        }
    }
}
