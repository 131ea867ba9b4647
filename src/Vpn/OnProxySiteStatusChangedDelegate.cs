using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Vpn;

/// <summary>
/// The proxy device's site statuses changed; ip4 and ip6 are the client's allocated addresses.
/// </summary>
public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);
