using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The profiles, the selected one, and one session per profile with the current session. Profile
/// changes are queued as session additions, removals and selections, which SessionCollectionLogic
/// applies on its pass. Profiles are told apart by ExtractedId; a group is the profiles with the
/// same Grouping.Name.
/// </summary>
public class SessionCollection
{
    private readonly object _lock = new();
    private readonly List<Profile> _profiles = new();
    private readonly List<Profile> _additions = new();
    private readonly Queue<ISessionLogic> _removals = new();
    private readonly Queue<Profile> _selections = new();
    private ISessionLogic? _currentSessionLogic;

    public event Action<ISessionLogic?> OnSessionChanging;
    public event Action OnStartProfileSwitch;

    public List<ISessionLogic> SessionLogics { get; } = new();

    public IEnumerable<Profile> Profiles
    {
        get
        {
            lock (_lock)
            {
                return _profiles.ToList();
            }
        }
    }

    public Profile? SelectedProfile { get; private set; }

    /// <summary>
    /// OnSessionChanging is raised with the new session while the old one is still current.
    /// </summary>
    public ISessionLogic? CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    /// <summary>
    /// A profile with the same id is replaced in the list, and the selection with it; a session is queued for a
    /// new profile, and replaces the session of one that changed in what its session is built from (e.g. grouped
    /// by a collective).
    /// </summary>
    public void AddProfile(Profile profile)
    {
        lock (_lock)
        {
            var index = _profiles.FindIndex(p => p.ExtractedId == profile.ExtractedId);
            if (index >= 0)
            {
                if (SessionForm(_profiles[index]) != SessionForm(profile) && TryGetSessionLogic(profile, out var sessionLogic))
                {
                    _removals.Enqueue(sessionLogic);
                    _additions.Add(profile);
                }

                _profiles[index] = profile;
                if (SelectedProfile?.ExtractedId == profile.ExtractedId)
                {
                    SelectedProfile = profile;
                }
                return;
            }

            _profiles.Add(profile);
            _additions.Add(profile);
        }
    }

    /// <summary>
    /// The stored form of the profile, without the collective that configures it, which no session uses.
    /// </summary>
    private static string SessionForm(Profile profile)
    {
        var contract = ProfileContract.From(profile);
        contract.ConfiguringCollective = null;
        return Serializer.ToJson(contract);
    }

    /// <summary>
    /// Drops the profile, a pending addition for it, and queues its session for removal.
    /// </summary>
    public void RemoveProfile(Profile profile)
    {
        lock (_lock)
        {
            _profiles.RemoveAll(p => p.ExtractedId == profile.ExtractedId);
            _additions.RemoveAll(p => p.ExtractedId == profile.ExtractedId);
            if (SelectedProfile?.ExtractedId == profile.ExtractedId)
            {
                SelectedProfile = null;
            }

            if (TryGetSessionLogic(profile, out var sessionLogic))
            {
                _removals.Enqueue(sessionLogic);
            }
        }
    }

    public void SelectProfile(Profile profile)
    {
        SelectedProfile = profile;
        OnStartProfileSwitch?.Invoke();
        QueueSessionSelection(profile);
    }

    /// <summary>
    /// A null profile queues nothing.
    /// </summary>
    public void QueueSessionSelection(Profile? profile)
    {
        if (profile == null)
        {
            return;
        }

        lock (_lock)
        {
            _selections.Enqueue(profile);
        }
    }

    public bool HasQueuedSessionSelections()
    {
        lock (_lock)
        {
            return _selections.Count > 0;
        }
    }

    public bool TryDequeueSessionAddition(out Profile profile)
    {
        lock (_lock)
        {
            profile = _additions.FirstOrDefault();
            if (profile == null)
            {
                return false;
            }

            _additions.RemoveAt(0);
            return true;
        }
    }

    public bool TryDequeueSessionRemoval(out ISessionLogic sessionLogic)
    {
        lock (_lock)
        {
            return _removals.TryDequeue(out sessionLogic);
        }
    }

    public bool TryDequeueSessionSelection(out Profile profile)
    {
        lock (_lock)
        {
            return _selections.TryDequeue(out profile);
        }
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        sessionLogic = SessionLogics.Find(s => s.Profile.ExtractedId == profile.ExtractedId);
        return sessionLogic != null;
    }

    /// <summary>
    /// The sessions of the profile's group, or of the profile alone when it has no group. False
    /// when there are none.
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        sessionLogics = profile.Grouping == null
            ? SessionLogics.Where(s => s.Profile.ExtractedId == profile.ExtractedId).ToList()
            : SessionLogics.Where(s => s.Profile.Grouping?.Name == profile.Grouping.Name).ToList();
        return sessionLogics.Count > 0;
    }

    /// <summary>
    /// The selected profile, else the first one.
    /// </summary>
    public Profile? GetFirstPrioritizedProfile()
    {
        lock (_lock)
        {
            return SelectedProfile ?? _profiles.FirstOrDefault();
        }
    }

    /// <summary>
    /// As above, leaving out the given profile: its replacement, then another profile of its group comes
    /// before the rest.
    /// </summary>
    public Profile? GetFirstPrioritizedProfile(Profile except)
    {
        lock (_lock)
        {
            var others = _profiles.Where(p => !ReferenceEquals(p, except)).ToList();
            if (SelectedProfile != null && !ReferenceEquals(SelectedProfile, except))
            {
                return SelectedProfile;
            }

            return others.FirstOrDefault(p => p.ExtractedId == except.ExtractedId)
                   ?? others.FirstOrDefault(p => except.Grouping != null && p.Grouping?.Name == except.Grouping.Name)
                   ?? others.FirstOrDefault();
        }
    }

    /// <summary>
    /// Disposes every session; there is no current session afterwards.
    /// </summary>
    public void ClearSessions()
    {
        CurrentSessionLogic = null;
        foreach (var sessionLogic in SessionLogics)
        {
            sessionLogic.Dispose();
        }

        SessionLogics.Clear();
    }
}
