using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// What one session's sign-in works with and leaves behind: consumables to show once signed in, the
/// KeepMeSignedIn policy, and the on-boarding OTP seed with its message.
/// </summary>
public class LoginData
{
    public ControllerUrl ControllerUrl { get; set; }

    public IdentityProvider IdentityProvider { get; set; }

    public List<IConsumable> Consumables { get; } = new();

    public Toggle? ForceKeepMeSignedIn { get; set; }

    public string? OnBoardingOtpMessage { get; set; }

    public IOtpSeed? OnBoardingOtpSeed { get; set; }
}
