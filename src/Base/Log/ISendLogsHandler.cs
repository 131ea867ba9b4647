namespace Shared.Base.Log;

/// <summary>
/// Collects the client's logs and uploads them under the id a gateway's send-logs gave.
/// </summary>
public interface ISendLogsHandler
{
    void SendLogs(string id, string hostname);
}
