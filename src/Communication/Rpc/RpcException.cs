namespace Shared.Communication.Rpc;

/// <summary>
/// A request the remote side answered with a JSON-RPC error.
/// </summary>
public class RpcException : Exception
{
    public RpcException(RpcError rpcError) : base(rpcError.Message)
    {
        RpcError = rpcError;
    }

    public RpcError RpcError { get; }
}
