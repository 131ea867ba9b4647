using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

public interface IClientIdleLogic
{
    /// <summary>
    /// Hands the user's idle time to every session, which signs out when past its timeout.
    /// </summary>
    Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics);
}
