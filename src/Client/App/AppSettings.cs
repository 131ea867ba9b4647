using System.Security.Cryptography;

namespace Shared.Client.App;

/// <summary>
/// The client's settings as they are in use now.
/// </summary>
public class AppSettings
{
    public bool AutoSaml { get; set; }

    public bool PinCaching { get; set; }

    public bool NoIntroMessage { get; set; }

    public bool AutoStart { get; set; }

    public bool KeepCredentials { get; set; }

    /// <summary>
    /// The host a web UI is served from.
    /// </summary>
    public string? BrowserHost { get; set; }

    public ClientType ClientType { get; init; }

    /// <summary>
    /// A key made per run, for secrets the UI hands in.
    /// </summary>
    public byte[] CryptoKey { get; } = RandomNumberGenerator.GetBytes(32);

    public SwitchingProfileInformation LastProfileSwitch { get; set; } = new();

    public Logic.Components.Setup.Setup Setup { get; init; }
}
