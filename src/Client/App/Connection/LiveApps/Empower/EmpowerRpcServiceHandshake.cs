using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// Base of the UI's RPC target. StatusProvider is protected: StreamJsonRpc serves every public member as an endpoint.
/// </summary>
public abstract class EmpowerRpcServiceHandshake
{
    protected EmpowerRpcServiceHandshake(StatusProvider statusProvider)
    {
        StatusProvider = statusProvider;
    }

    protected StatusProvider StatusProvider { get; }
}
