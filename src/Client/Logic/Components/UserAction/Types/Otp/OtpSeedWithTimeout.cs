namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A seed whose check may take a while on the controller side; Timeout (seconds) is added to the request timeout.
/// </summary>
public abstract class OtpSeedWithTimeout : IOtpSeed
{
    protected OtpSeedWithTimeout(int timeout)
    {
        Timeout = timeout;
    }

    public int Timeout { get; }
}
