using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc;
using StreamJsonRpc;

namespace Shared.Tests.Vpn;

/// <summary>
/// An in-process gateway on the far end of a site's control channel: answers login,
/// update-tokens and unreachable-sites (with the queued error codes first) and pushes
/// notifications.
/// </summary>
public class FakeGateway
{
    private readonly JsonRpc _rpc;

    public FakeGateway(ITextMessageCommunication channel)
    {
        _rpc = new JsonRpc(new TextMessageJsonRpcHandler(channel, new SystemTextJsonFormatter()));
        _rpc.AddLocalRpcTarget(new Target(this));
        _rpc.StartListening();
    }

    public ConcurrentQueue<(string Method, JsonNode Params)> Requests { get; } = new();

    /// <summary>
    /// Error codes for the next requests, one each.
    /// </summary>
    public ConcurrentQueue<int> Errors { get; } = new();

    /// <summary>
    /// While set, requests are answered only by the cancellation the client asks for.
    /// </summary>
    public bool Silent { get; set; }

    public List<JsonNode> RequestsOf(string method) => Requests.Where(r => r.Method == method).Select(r => r.Params).ToList();

    public Task PushAsync(string method, object parameters) => _rpc.NotifyWithParameterObjectAsync(method, parameters);

    private async Task<bool> Answer(string method, JsonNode parameters, CancellationToken cancellationToken)
    {
        Requests.Enqueue((method, parameters));
        if (Silent)
        {
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }
        if (Errors.TryDequeue(out var code))
        {
            throw new LocalRpcException($"error {code}") { ErrorCode = code };
        }
        return true;
    }

    private class Target
    {
        private readonly FakeGateway _gateway;

        public Target(FakeGateway gateway) => _gateway = gateway;

        [JsonRpcMethod("login", UseSingleObjectParameterDeserialization = true)]
        public Task<bool> Login(JsonNode parameters, CancellationToken cancellationToken) => _gateway.Answer("login", parameters, cancellationToken);

        [JsonRpcMethod("update-tokens", UseSingleObjectParameterDeserialization = true)]
        public Task<bool> UpdateTokens(JsonNode parameters, CancellationToken cancellationToken) => _gateway.Answer("update-tokens", parameters, cancellationToken);

        [JsonRpcMethod("unreachable-sites", UseSingleObjectParameterDeserialization = true)]
        public Task<bool> UnreachableSites(JsonNode parameters, CancellationToken cancellationToken) => _gateway.Answer("unreachable-sites", parameters, cancellationToken);
    }
}
