/*
 * Starts a client update for a URL and reports its progress to UpdateStateChanged subscribers.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

public interface IVersionUpdateLogic
{
    event Action<UpdateClientResult> UpdateStateChanged;

    void TriggerVersionUpdate(string clientUpdateUrl, bool forceClientUpdate);
}
