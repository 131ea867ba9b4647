namespace Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// The outcome of one GatewayLogic pass.
/// </summary>
public enum ProcessResult
{
    Success,
    Failed,
    Continue,
    Aborted
}
