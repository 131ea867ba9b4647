/*
 * Start binds the socket and runs an accept loop in the background; each accepted socket gets its
 * own JSON-RPC connection, tracked in a list that PingAsync and Dispose work on. The
 * StatusProvider's shutdown event is passed on as this listener's OnShutdown until Dispose
 * unsubscribes it.
 */
using System.Net;
using System.Net.Sockets;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Service;

/// <summary>
/// The UI's JSON-RPC endpoint on 127.0.0.1: newline-delimited JSON, one EmpowerRpcService and one
/// set of outgoing notifications per connection.
/// </summary>
public class ServiceListener : IServiceListener
{
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerIncomingContractLogic _incomingContractLogic;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Live connections, guarded by locking the list itself; Serve adds each one and its
    /// Disconnected handler removes it.
    /// </summary>
    private readonly List<JsonRpc> _connections = new();

    public ServiceListener(StatusProvider statusProvider, int port)
    {
        _statusProvider = statusProvider;
        _incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _statusProvider.OnShutdown += RaiseShutdown;
    }

    public event Action OnShutdown;

    public void Start()
    {
        _listener.Start();
        Log.Info($"Listening for the UI on {_listener.LocalEndpoint}.");
        // The accept loop is not awaited, so Start returns as soon as the socket listens.
        _ = AcceptAsync();
    }

    public async Task<bool> PingAsync(int timeoutMs)
    {
        JsonRpc[] connections;
        // Snapshot under the lock, so the pings run without holding it while disconnect handlers
        // remove entries.
        lock (_connections) connections = _connections.ToArray();
        if (connections.Length == 0)
        {
            // With no UI connected, health means only that the socket is still bound.
            return _listener.Server.IsBound;
        }

        // One timeout is shared by all pings: with 500 ms, every UI must answer within the same
        // 500 ms window.
        using var timeout = new CancellationTokenSource(timeoutMs);
        var answers = await Task.WhenAll(connections.Select(async rpc =>
        {
            try
            {
                await rpc.InvokeWithCancellationAsync("ping", null, timeout.Token);
                return true;
            }
            catch (Exception e) when (e is OperationCanceledException or RemoteRpcException or ConnectionLostException or ObjectDisposedException)
            {
                return false;
            }
        }));
        // One answer suffices: with two UIs, one timed out and one answering, the result is true.
        return answers.Contains(true);
    }

    public void Dispose()
    {
        _statusProvider.OnShutdown -= RaiseShutdown;
        // Cancelling first lets the accept loop see the stop; stopping the listener also ends a
        // pending accept with an exception the loop catches.
        _stop.Cancel();
        _listener.Stop();
        JsonRpc[] connections;
        // Iterates over a copy because disconnect handlers remove entries from the list.
        lock (_connections) connections = _connections.ToArray();
        foreach (var rpc in connections)
        {
            rpc.Dispose();
        }
    }

    private void RaiseShutdown() => OnShutdown?.Invoke();

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                // Stop or disposal ends the loop quietly.
                return;
            }

            // Serve returns once listening starts, so the loop accepts the next client right away.
            Serve(client);
        }
    }

    private void Serve(TcpClient client)
    {
        var stream = client.GetStream();
        var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
        // One id shared by the RPC service and the notifications of this connection, also used in
        // the log lines.
        var instance = Guid.NewGuid();
        rpc.AddLocalRpcTarget(new EmpowerRpcService(_statusProvider, _incomingContractLogic,
            _statusProvider.AppSettings.ClientType == ClientType.Web, instance));
        var notifications = new EmpowerNotifications(_statusProvider, rpc, instance);
        // Registered before listening starts so an early disconnect still disposes the
        // notifications, drops the list entry and closes the socket.
        rpc.Disconnected += (_, _) =>
        {
            notifications.Dispose();
            lock (_connections) _connections.Remove(rpc);
            client.Dispose();
            Log.Debug($"UI {instance} disconnected.");
        };
        lock (_connections) _connections.Add(rpc);
        rpc.StartListening();
        Log.Debug($"UI {instance} connected.");
    }
}
