using System.Text.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using StreamJsonRpc;

namespace Shared.Stubs.VpnDriver;

/// <summary>
/// The client -> driver methods; the client sends each parameter positionally.
/// </summary>
public class DriverRpcService(StandInVpnDriver driver)
{
    [JsonRpcMethod("hello")]
    public void Hello() => driver.Log("Hello from the client.");

    [JsonRpcMethod("setloglevel")]
    public int SetLogLevel(string level)
    {
        driver.Log($"Log level '{level}'.");
        return 0;
    }

    [JsonRpcMethod("deploy")]
    public void Deploy(SiteConfig siteConfig) => driver.Deploy(siteConfig);

    [JsonRpcMethod("undeploy")]
    public void Undeploy() => driver.Undeploy();

    /// <summary>
    /// A DisconnectedGateway: {"id", "site-id", "gw-id"}.
    /// </summary>
    [JsonRpcMethod("disconnect")]
    public void Disconnect(JsonElement gateway) => driver.Disconnect(gateway.GetProperty("site-id").GetString());

    [JsonRpcMethod("log-extra-info")]
    public void LogExtraInfo() => driver.LogExtraInfo();

    [JsonRpcMethod("send-to")]
    public void SendTo(VpnDriverControlChannelMessageContract contract) => driver.SendTo(contract);
}
