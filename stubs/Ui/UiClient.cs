/*
 * Talks to the service over loopback TCP, one JSON object per line: CallAsync registers a
 * completion under a fresh id before sending, and the background reader settles it from the
 * matching answer, raises notifications, answers each service request with true, and fails pending
 * calls with IOException when the stream ends.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Shared.Stubs.Ui;

/// <summary>
/// Stands in for the UI (the live app): speaks the service's newline-delimited JSON-RPC over TCP on
/// 127.0.0.1. Calls go out with positional arguments; notifications are raised as they come; the
/// service's own requests (ping) are answered with true.
/// </summary>
public sealed class UiClient : IDisposable
{
    private readonly TcpClient _client;
    private readonly StreamWriter _writer;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> _calls = new();
    private int _nextId;

    private UiClient(TcpClient client)
    {
        _client = client;
        _writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        _ = ReadAsync(new StreamReader(client.GetStream()));
    }

    /// <summary>
    /// Method name and params of each notification.
    /// </summary>
    public event Action<string, JsonNode?>? OnNotification;

    public static async Task<UiClient> ConnectAsync(int port)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        return new UiClient(client);
    }

    /// <summary>
    /// The call's result; an error answer throws with its message.
    /// </summary>
    public async Task<JsonNode?> CallAsync(string method, params JsonNode?[] args)
    {
        var id = Interlocked.Increment(ref _nextId);
        var answer = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _calls[id] = answer;
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = new JsonArray(args) });
        return await answer.Task;
    }

    public void Dispose() => _client.Dispose();

    private void Send(JsonNode message)
    {
        lock (_writer)
        {
            _writer.WriteLine(message.ToJsonString());
        }
    }

    private async Task ReadAsync(StreamReader reader)
    {
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                var message = JsonNode.Parse(line)!.AsObject();
                var method = message["method"];
                if (method != null && message["id"] is { } requestId)
                {
                    Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = requestId.DeepClone(), ["result"] = true });
                }
                else if (method != null)
                {
                    OnNotification?.Invoke(method.GetValue<string>(), message["params"]);
                }
                else if (_calls.TryRemove(message["id"]!.GetValue<int>(), out var answer))
                {
                    if (message["error"] is { } error)
                    {
                        answer.SetException(new InvalidOperationException($"{error["code"]}: {error["message"]}"));
                    }
                    else
                    {
                        answer.SetResult(message["result"]);
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }

        foreach (var answer in _calls.Values)
        {
            answer.TrySetException(new IOException("The service closed the connection."));
        }
    }
}
