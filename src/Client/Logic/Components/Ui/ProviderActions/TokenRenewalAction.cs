namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to sign in again so that the session can go on: with the password, the certificate (and its
/// PIN), or the external identity provider in a browser.
/// </summary>
public class TokenRenewalAction : UserAction
{
    public enum RenewalKind
    {
        Credentials,
        Certificate,
        External
    }

    public TokenRenewalAction(RenewalKind kind, string? username) : base(Guid.NewGuid().ToString(), null, null, null, false)
    {
        Kind = kind;
        Username = username;
    }

    public RenewalKind Kind { get; }
    public string? Username { get; }
    public string? Password { get; set; }
    public string? Pin { get; set; }

    public override string Type => Kind switch
    {
        RenewalKind.Credentials => "renewCredentials",
        RenewalKind.Certificate => "renewCertificate",
        _ => "renewExternal"
    };
}
