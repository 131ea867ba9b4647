/*
 * Immutable gateway description read from JSON, with value equality and hashing over all four of
 * its fields: id, address, protocol and weight.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct Gateway
    {
        [JsonPropertyName("id")]
        public string Id { get; }
        
        [JsonPropertyName("address")]
        public string Address { get; }
        
        [JsonPropertyName("protocol")]
        public string Protocol { get; }

        [JsonPropertyName("weight")]
        public int Weight { get; }
        
        /// <summary>
        /// With get-only properties, System.Text.Json fills this value by matching the JSON keys to
        /// these parameters by name.
        /// </summary>
        [JsonConstructor]
        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
        }
        
        private bool Equals(Gateway other)
        {
            // All four fields must match. The string comparisons are ordinal and treat two nulls
            // as equal.
            return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (obj is not Gateway) return false;
            return Equals((Gateway) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Weight seeds the hash, then each string is folded in as hash*397 XOR its hash,
                // with null as 0. Example: weight 1 and all-null strings give 397, then 157609,
                // then 62570773. Unchecked lets larger values wrap.
                var hashCode = Weight;
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(Gateway left, Gateway right)
        {
            // Delegates to value equality, so default instances compare equal.
            return left.Equals(right);
        }

        public static bool operator !=(Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
    }
}
