using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// A second factor is required while the claims token is renewed. The callbacks report a new claims token, an
/// expired first step (renewal must restart), a failure (log out) and a controller fault (fail over).
/// </summary>
public class RenewalMfaConsumable : IConsumable
{
    public RenewalMfaConsumable(string otpMessage, Action<PostAuthenticationResponse> onNewClaimsToken,
        Action onMfaExpired, Action onFailure, Action onFailover)
    {
        OtpMessage = otpMessage;
        OnNewClaimsToken = onNewClaimsToken;
        OnMfaExpired = onMfaExpired;
        OnFailure = onFailure;
        OnFailover = onFailover;
    }

    public string OtpMessage { get; }
    public Action<PostAuthenticationResponse> OnNewClaimsToken { get; }
    public Action OnMfaExpired { get; }
    public Action OnFailure { get; }
    public Action OnFailover { get; }
}
