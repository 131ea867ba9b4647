using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// The answer to an enter-password (or reason) remedy: one proof out of password, SAML token, ID token or
/// signed data.
/// </summary>
public class EnterPasswordInfo
{
    public RemedyProperties RemedyProperties { get; init; }
    public string? Password { get; init; }
    public string? SamlToken { get; init; }
    public string? IdToken { get; init; }
    public SignedData? SignedData { get; init; }

    public override string ToString()
    {
        return $"RemedyProperties: {RemedyProperties}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}, " +
               $"SamlToken: {!string.IsNullOrEmpty(SamlToken)}, IdToken: {!string.IsNullOrEmpty(IdToken)}, " +
               $"SignedData: {SignedData != null}";
    }
}
