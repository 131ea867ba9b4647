namespace Shared.Communication.Rpc;

/// <summary>
/// A JSON-RPC error as the remote side sent it.
/// </summary>
public class RpcError
{
    public int Code { get; set; }
    public string Message { get; set; }

    public override string ToString() => $"{Code}: {Message}";
}
