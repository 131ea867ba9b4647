using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Reads the user's idle seconds from the platform's source and lets each session evaluate its
/// inactivity timeout.
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    private readonly Func<int> _userSecondsIdle;

    public ClientIdleLogic(Func<int> userSecondsIdle)
    {
        _userSecondsIdle = userSecondsIdle;
    }

    public async Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        var secondsIdle = _userSecondsIdle();
        foreach (var sessionLogic in sessionLogics.ToList())
        {
            await sessionLogic.EvaluateIdleTimeoutAsync(secondsIdle, currentTime);
        }
    }
}
