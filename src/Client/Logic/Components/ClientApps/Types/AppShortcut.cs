namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// An app the entitlements offer: its URI and where it came from.
/// </summary>
public record AppShortcut(string Id, string Uri, string Source);
