namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A RADIUS challenge: the message to show and the state to send back with the answer.
/// </summary>
public class RadiusChallenge : OtpSeedWithTimeout
{
    public RadiusChallenge(string responseMessage, string state, int timeout, string inputType) : base(timeout)
    {
        ResponseMessage = responseMessage;
        State = state;
        InputType = inputType;
    }

    public string ResponseMessage { get; }
    public string State { get; }
    public string InputType { get; }
}
