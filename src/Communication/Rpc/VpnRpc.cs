using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Communication.Rpc;

/// <summary>
/// The JSON-RPC 2.0 link to the VPN driver: newline-delimited JSON over the factory's stream. A
/// parameter is sent positionally (`[param]`, or `[]` for none). The target answers the driver's
/// calls.
/// </summary>
public class VpnRpc
{
    private readonly object _target;
    private readonly ITextCommunicationFactory _factory;
    private JsonRpc _rpc;

    /// <summary>
    /// Raised when the driver drops the link (not on Close).
    /// </summary>
    public event Action OnDisconnected;

    public VpnRpc(object target, ITextCommunicationFactory factory)
    {
        _target = target;
        _factory = factory;
    }

    /// <summary>
    /// Replaces any earlier link. Throws IOException when the driver cannot be reached.
    /// </summary>
    public void Connect()
    {
        Close();
        var stream = _factory.Connect();
        var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
        rpc.AddLocalRpcTarget(_target);
        rpc.Disconnected += HandleDisconnected;
        rpc.StartListening();
        _rpc = rpc;
    }

    public void Close()
    {
        var rpc = Interlocked.Exchange(ref _rpc, null);
        if (rpc == null)
        {
            return;
        }
        rpc.Disconnected -= HandleDisconnected;
        rpc.Dispose();
    }

    /// <summary>
    /// Failures surface as AggregateException (or IOException when not connected).
    /// </summary>
    public void Notification(string method, object? param)
    {
        Current().NotifyAsync(method, Arguments(param)).Wait();
    }

    /// <summary>
    /// A remote error surfaces as AggregateException with the RemoteInvocationException inside, as
    /// do transport failures and the timeout (default: CommunicationHelper's).
    /// </summary>
    public void Request(string method, object? param, int? timeoutMilliseconds)
    {
        using var cancel = timeoutMilliseconds.HasValue
            ? new CancellationTokenSource(timeoutMilliseconds.Value)
            : CommunicationHelper.GetTimeoutTokenSource();
        Current().InvokeWithCancellationAsync(method, Arguments(param), cancel.Token).Wait();
    }

    /// <summary>
    /// A remote error surfaces as the bare RemoteInvocationException; any other failure as
    /// IOException.
    /// </summary>
    public T Request<T>(string method, object[] args)
    {
        using var cancel = CommunicationHelper.GetTimeoutTokenSource();
        try
        {
            return Current().InvokeWithCancellationAsync<T>(method, args, cancel.Token).GetAwaiter().GetResult();
        }
        catch (RemoteInvocationException)
        {
            throw;
        }
        catch (Exception e) when (e is not IOException)
        {
            throw new IOException(e.Message, e);
        }
    }

    private JsonRpc Current() => _rpc ?? throw new IOException("Not connected to the VPN driver.");

    private static object[] Arguments(object? param) => param == null ? Array.Empty<object>() : new[] { param };

    private void HandleDisconnected(object? sender, JsonRpcDisconnectedEventArgs args)
    {
        OnDisconnected?.Invoke();
    }
}
