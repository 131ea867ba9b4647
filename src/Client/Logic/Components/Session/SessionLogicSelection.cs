using Shared.Client.Logic.Components.Profiles;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Picks the session of a profile group to use. Profiles with a weight above 0 come first, in an
/// order drawn by weight; weight 0 marks a fallback. A profile without a group weighs 1.
/// </summary>
public static class SessionLogicSelection
{
    /// <summary>
    /// A session whose controller failed within this time is tried after the others.
    /// </summary>
    private static readonly TimeSpan RecentlyUnavailable = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Probes the controllers in priority order and returns the first reachable session. On a local
    /// network problem, or when none is reachable, it returns the first in priority order. Throws
    /// OperationCanceledException when cancelled.
    /// </summary>
    public static async Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> sessionLogics,
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (sessionLogics.Count == 1)
        {
            return sessionLogics[0];
        }

        var candidates = OrderByPriority(sessionLogics, now);
        foreach (var sessionLogic in candidates)
        {
            var reachable = await sessionLogic.IsControllerReachable(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (reachable == true)
            {
                return sessionLogic;
            }

            if (reachable == null)
            {
                Log.Info("Local network problem, not probing further profiles.");
                break;
            }

            Log.Info($"Controller of {sessionLogic.Profile.ToLogString()} is unreachable.");
        }

        return candidates[0];
    }

    /// <summary>
    /// A random pick in proportion to weight; the first session when no weight is above 0.
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random)
    {
        var draw = random.NextDouble() * sessionLogics.Sum(Weight);
        foreach (var sessionLogic in sessionLogics.Where(s => Weight(s) > 0))
        {
            draw -= Weight(sessionLogic);
            if (draw < 0)
            {
                return sessionLogic;
            }
        }

        return sessionLogics.LastOrDefault(s => Weight(s) > 0) ?? sessionLogics[0];
    }

    private static List<ISessionLogic> OrderByPriority(List<ISessionLogic> sessionLogics, DateTimeOffset now)
    {
        var remaining = sessionLogics.Where(s => Weight(s) > 0).ToList();
        var ordered = new List<ISessionLogic>();
        while (remaining.Count > 0)
        {
            var pick = remaining.SelectSessionLogicOnWeight(Random.Shared);
            ordered.Add(pick);
            remaining.Remove(pick);
        }

        ordered.AddRange(sessionLogics.Where(s => Weight(s) <= 0));
        // OrderBy is stable, so the recently unavailable keep their order at the end.
        return ordered.OrderBy(s => now - s.UnavailableAt < RecentlyUnavailable).ToList();
    }

    private static double Weight(ISessionLogic sessionLogic) => sessionLogic.Profile.Grouping?.Weight ?? 1;
}
