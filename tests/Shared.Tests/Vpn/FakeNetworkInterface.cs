/*
 * Gives the code under test a network adapter that is always up and carries the listed unicast
 * addresses. It is built from a chain of small overrides: the interface returns one properties
 * object, and that object's unicast collection wraps each parsed address. Every value the fake
 * does not model either returns a fixed neutral answer or throws NotSupportedException, so reading
 * it fails the test rather than passing on invented data.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Shared.Tests.Vpn;

/// <summary>
/// An adapter that is up and has the given addresses; only what DeviceNetworkLogic reads.
/// </summary>
public class FakeNetworkInterface : NetworkInterface
{
    private readonly Properties _properties;

    public FakeNetworkInterface(string name, params string[] addresses)
    {
        Name = name;
        // Addresses are parsed once, here; a string that is not an IP address makes the
        // constructor throw FormatException.
        _properties = new Properties(addresses.Select(IPAddress.Parse).ToList());
    }

    public override string Name { get; }
    /// <summary>
    /// Description simply repeats the name.
    /// </summary>
    public override string Description => Name;
    public override OperationalStatus OperationalStatus => OperationalStatus.Up;
    public override IPInterfaceProperties GetIPProperties() => _properties;

    private class Properties : IPInterfaceProperties
    {
        private readonly Addresses _addresses;

        public Properties(List<IPAddress> addresses) => _addresses = new Addresses(addresses);

        public override UnicastIPAddressInformationCollection UnicastAddresses => _addresses;
        public override string DnsSuffix => "";
        public override bool IsDnsEnabled => false;
        public override bool IsDynamicDnsEnabled => false;
        /// <summary>
        /// This member and every one after it in the class throw, so any caller that reads them
        /// fails instead of seeing empty data.
        /// </summary>
        public override MulticastIPAddressInformationCollection MulticastAddresses => throw new NotSupportedException();
        public override IPAddressInformationCollection AnycastAddresses => throw new NotSupportedException();
        public override IPAddressCollection DnsAddresses => throw new NotSupportedException();
        public override GatewayIPAddressInformationCollection GatewayAddresses => throw new NotSupportedException();
        public override IPAddressCollection DhcpServerAddresses => throw new NotSupportedException();
        public override IPAddressCollection WinsServersAddresses => throw new NotSupportedException();
        public override IPv4InterfaceProperties GetIPv4Properties() => throw new NotSupportedException();
        public override IPv6InterfaceProperties GetIPv6Properties() => throw new NotSupportedException();
    }

    /// <summary>
    /// Only Count and enumeration are overridden, and they yield the addresses in the order given.
    /// </summary>
    private class Addresses : UnicastIPAddressInformationCollection
    {
        private readonly List<UnicastIPAddressInformation> _items;

        /// <summary>
        /// The cast widens each wrapper to the base type so the list matches the collection's
        /// element type.
        /// </summary>
        public Addresses(List<IPAddress> addresses) => _items = addresses.Select(a => (UnicastIPAddressInformation)new UnicastAddress(a)).ToList();

        public override int Count => _items.Count;
        public override IEnumerator<UnicastIPAddressInformation> GetEnumerator() => _items.GetEnumerator();
    }

    private class UnicastAddress : UnicastIPAddressInformation
    {
        private readonly IPAddress _address;

        public UnicastAddress(IPAddress address) => _address = address;

        public override IPAddress Address => _address;
        public override bool IsDnsEligible => true;
        public override bool IsTransient => false;
        /// <summary>
        /// All lifetimes are zero and both origins are Manual, as for a statically set address.
        /// </summary>
        public override long AddressPreferredLifetime => 0;
        public override long AddressValidLifetime => 0;
        public override long DhcpLeaseLifetime => 0;
        public override DuplicateAddressDetectionState DuplicateAddressDetectionState => DuplicateAddressDetectionState.Preferred;
        public override PrefixOrigin PrefixOrigin => PrefixOrigin.Manual;
        public override SuffixOrigin SuffixOrigin => SuffixOrigin.Manual;
        public override IPAddress IPv4Mask => IPAddress.Any;
    }
}
