namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The user is already enrolled and types a code.
/// </summary>
public class NoSeed : IOtpSeed
{
    public NoSeed(string inputType)
    {
        InputType = inputType;
    }

    public string InputType { get; }
}
