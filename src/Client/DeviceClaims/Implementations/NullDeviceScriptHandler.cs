/*
 * Does no script work. CheckScripts ignores its input and reports nothing to download and nothing
 * already present. SaveScriptsAsync returns an already completed task without waiting for the
 * download. RunDeviceScriptAsync returns an already completed empty string rather than null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Client.DeviceClaims.Implementations;

public class NullDeviceScriptHandler : Interfaces.IDeviceScriptHandler
{
    public Dictionary<string, string> CheckScripts(List<Logic.Components.Controller.Contracts.DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
    {
        scriptsAlreadyExist = new Dictionary<string, string>();
        return new Dictionary<string, string>();
    }

    public Task SaveScriptsAsync(Task<List<Logic.Components.Controller.Contracts.DeviceScriptFileContract>> downloadTask)
    {
        return Task.FromResult(true);
    }

    public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout, CancellationToken token)
    {
        return Task.FromResult("");
    }
}
