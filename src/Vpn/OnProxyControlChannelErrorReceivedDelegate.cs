namespace Shared.Vpn;

/// <summary>
/// A control-channel message to the site's gateway could not be sent.
/// </summary>
public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
