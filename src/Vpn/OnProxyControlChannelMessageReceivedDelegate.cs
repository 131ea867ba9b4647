namespace Shared.Vpn;

/// <summary>
/// A control-channel message (a JsonNode) from the gateway of the site.
/// </summary>
public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, object message);
