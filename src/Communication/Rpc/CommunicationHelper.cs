namespace Shared.Communication.Rpc;

public static class CommunicationHelper
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A token source that cancels after the request timeout (30 s).
    /// </summary>
    public static CancellationTokenSource GetTimeoutTokenSource() => new(RequestTimeout);
}
