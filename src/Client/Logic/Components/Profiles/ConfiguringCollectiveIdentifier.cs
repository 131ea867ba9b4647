namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// The collective that configures profiles: its CA fingerprint and the host of its controller.
/// </summary>
public record ConfiguringCollectiveIdentifier(string CaFingerprint, string ControllerHost);
