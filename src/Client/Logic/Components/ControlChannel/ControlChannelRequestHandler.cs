using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Communication;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Holds the result of one control-channel request, set from the thread that completes it and
/// polled by GatewayLogic.
/// </summary>
public class ControlChannelRequestHandler : IControlChannelRequestHandler
{
    private readonly string _debugName;
    private volatile AsyncRequestResult<bool> _result;

    public ControlChannelRequestHandler(string debugName)
    {
        _debugName = debugName;
    }

    /// <summary>
    /// The callback that stores the result of the request (and names its method for the log).
    /// </summary>
    public Action<AsyncRequestResult<bool>, string> CreateResultCallback() => (result, method) =>
    {
        Log.Debug(_debugName.CreateCallerLog($"Result of '{method}': {result.Result} {result.Exception?.GetType().Name}"));
        _result = result;
    };

    public bool ResultCollected() => _result != null;

    public bool GetResult()
    {
        var result = _result ?? throw new InvalidOperationException("The request has not completed.");
        if (result.Exception != null)
        {
            throw result.Exception;
        }
        return result.Result;
    }
}
