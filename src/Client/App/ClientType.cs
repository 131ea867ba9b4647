namespace Shared.Client.App;

/// <summary>
/// Which client this service runs for: the desktop app, a browser UI, a connector, an SSO
/// (sign-in at log-on) client, or a headless service.
/// </summary>
public enum ClientType
{
    Desktop,
    Web,
    Connector,
    Sso,
    Headless
}
