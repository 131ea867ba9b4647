namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks for a second factor: a gateway OTP remedy, or MFA while the sign-in is renewed. The seed fields show
/// what to enrol; the UI answers with Otp, with Push, or with FIDO2 (and Fido2Pin when the key asks for one).
/// </summary>
public class OtpAction : UserAction
{
    public OtpAction(string id, string? message, string? title, string? groupId) : base(id, message, title, groupId, false)
    {
    }

    public string? Secret { get; set; }
    public string? Barcode { get; set; }
    public string? OtpAuthUrl { get; set; }
    public string? InputType { get; set; }
    public bool Push { get; set; }
    public bool FIDO2 { get; set; }
    public bool Fido2PinRequired { get; set; }
    public string? Otp { get; set; }
    public string? Fido2Pin { get; set; }

    public override string Type => "mfa";
}
