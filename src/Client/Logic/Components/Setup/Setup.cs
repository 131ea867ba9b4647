using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profile store: profiles and pending collective configurations in one JSON file in the data
/// folder, written on every change. Profiles reach the session collection through Preload,
/// SynchronizeProfile and SetProfile; removals go there at once.
/// </summary>
public class Setup
{
    private const string FileName = "setup.json";

    private readonly object _lock = new();
    private readonly string _path;
    private readonly SessionCollection _sessionCollection;
    private readonly ISecureStorage _secureStorage;
    private readonly List<Profile> _profiles = new();
    private SetupContract _data;

    public Setup(string dataFolder, SessionCollection sessionCollection, ISecureStorage secureStorage)
    {
        _path = Path.Combine(dataFolder, FileName);
        _sessionCollection = sessionCollection;
        _secureStorage = secureStorage;
    }

    /// <summary>
    /// True until the first load, and again while a reload is pending; SetupLogic clears it.
    /// </summary>
    public bool Loading { get; set; } = true;

    /// <summary>
    /// True once there is a profile.
    /// </summary>
    public bool Created => Profiles.Any();

    /// <summary>
    /// The last error met while creating profiles, for the user; null when there was none.
    /// </summary>
    public string? ErrorMessage { get; set; }

    public IEnumerable<Profile> Profiles => FetchAllProfiles();

    public Profile? SelectedProfile => _sessionCollection.SelectedProfile;

    private SetupContract Data
    {
        get
        {
            lock (_lock)
            {
                if (_data == null)
                {
                    _data = File.Exists(_path) ? Serializer.ToObject<SetupContract>(File.ReadAllText(_path)) : new SetupContract();
                    _profiles.Clear();
                    _profiles.AddRange(_data.Profiles.Select(profile => profile.ToProfile()));
                }

                return _data;
            }
        }
    }

    /// <summary>
    /// Loads the file if not yet loaded and hands every profile to the session collection.
    /// </summary>
    public void Preload()
    {
        foreach (var profile in FetchAllProfiles())
        {
            _sessionCollection.AddProfile(profile);
        }
    }

    public IList<Profile> FetchAllProfiles()
    {
        lock (_lock)
        {
            _ = Data;
            return _profiles.ToList();
        }
    }

    public Profile FindProfile(Uri controllerUrl, string identityProviderName) =>
        FetchAllProfiles().FirstOrDefault(profile => profile.ControllerUrl.Url == controllerUrl &&
                                                     profile.IdentityProvider.Name.Equals(identityProviderName, StringComparison.InvariantCultureIgnoreCase));

    /// <summary>
    /// An unknown id selects nothing.
    /// </summary>
    public void SetProfile(string id)
    {
        var profile = FetchAllProfiles().FirstOrDefault(p => p.ExtractedId == id);
        if (profile == null)
        {
            Log.Warn($"No profile with id '{id}' to select.");
            return;
        }

        SetProfile(profile);
    }

    public void SetProfile(Profile profile) => _sessionCollection.SelectProfile(profile);

    public void SynchronizeProfile(Profile profile) => _sessionCollection.AddProfile(profile);

    /// <summary>
    /// Adds the profile, or replaces the one with its id. A CA certificate just fetched from the
    /// controller is kept in secure storage for the controller's host.
    /// </summary>
    public void StoreProfile(Profile profile, string? caCertificate)
    {
        if (!string.IsNullOrEmpty(caCertificate))
        {
            _secureStorage.StoreCaCertificate(profile.ControllerUrl.Url.Host, caCertificate);
        }

        Update(() =>
        {
            var index = _profiles.FindIndex(p => p.ExtractedId == profile.ExtractedId);
            if (index >= 0)
            {
                _profiles[index] = profile;
            }
            else
            {
                _profiles.Add(profile);
            }
        });
        Log.Info($"Stored {profile.ToLogString()}.");
    }

    /// <summary>
    /// Drops the profile, its session and its stored credentials.
    /// </summary>
    public void RemoveProfile(Profile profile)
    {
        Update(() => _profiles.RemoveAll(p => p.ExtractedId == profile.ExtractedId));
        _sessionCollection.RemoveProfile(profile);
        _secureStorage.RemoveCredentials(profile.ExtractedId);
        Log.Info($"Removed {profile.ToLogString()}.");
    }

    /// <summary>
    /// Records, in the setup file, that the user approved the setup.
    /// </summary>
    public void AcceptUserApproval() => Update(() => _data.UserApproved = true);

    /// <summary>
    /// Moves profiles, and the configurations of collectives, from the current CA fingerprint to the
    /// next one after the controller's CA was migrated.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string currentCaFingerprint, string nextCaFingerprint)
    {
        Update(() =>
        {
            foreach (var profile in _profiles)
            {
                if (string.Equals(profile.CaFingerprint, currentCaFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    profile.CaFingerprint = nextCaFingerprint;
                }

                if (string.Equals(profile.ConfiguringCollective, currentCaFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    profile.ConfiguringCollective = nextCaFingerprint;
                }
            }

            foreach (var configuration in _data.ProfileConfigurations.Where(c => string.Equals(c.CaFingerprint, currentCaFingerprint, StringComparison.OrdinalIgnoreCase)))
            {
                configuration.CaFingerprint = nextCaFingerprint;
            }
        });
        Log.Info($"Migrated profiles from CA '{currentCaFingerprint}' to '{nextCaFingerprint}'.");
    }

    /// <summary>
    /// The collective releases its profiles; they stay as if the user had added them.
    /// </summary>
    public void RemoveConfiguringCollectiveForCaFingerprint(string caFingerprint)
    {
        Update(() =>
        {
            foreach (var profile in _profiles.Where(p => string.Equals(p.ConfiguringCollective, caFingerprint, StringComparison.OrdinalIgnoreCase)))
            {
                profile.ConfiguringCollective = null;
            }
        });
    }

    /// <summary>
    /// Keeps a collective's profile links until they are applied, replacing earlier ones.
    /// </summary>
    public void StoreProfileConfiguration(ConfiguringCollectiveIdentifier collective, List<string> profiles)
    {
        Update(() =>
        {
            _data.ProfileConfigurations.RemoveAll(c => c.CaFingerprint == collective.CaFingerprint);
            _data.ProfileConfigurations.Add(new ProfileConfigurationsContract
            {
                CaFingerprint = collective.CaFingerprint,
                ControllerHost = collective.ControllerHost,
                Profiles = profiles?.ToList() ?? new List<string>()
            });
        });
    }

    public List<(ConfiguringCollectiveIdentifier, List<string>)> GetAndDeleteProfileConfigurations()
    {
        var configurations = new List<(ConfiguringCollectiveIdentifier, List<string>)>();
        if (Data.ProfileConfigurations.Count == 0)
        {
            return configurations;
        }

        Update(() =>
        {
            configurations.AddRange(_data.ProfileConfigurations.Select(c => (new ConfiguringCollectiveIdentifier(c.CaFingerprint, c.ControllerHost), c.Profiles)));
            _data.ProfileConfigurations.Clear();
        });
        return configurations;
    }

    public void DeleteProfileConfigurations() => Update(() => _data.ProfileConfigurations.Clear());

    /// <summary>
    /// The sessions of the selected profile's group; empty without a selection.
    /// </summary>
    public IEnumerable<ISessionLogic> GetSessionsForCurrentProfile() =>
        SelectedProfile != null && _sessionCollection.TryGetSessionLogics(SelectedProfile, out var sessionLogics)
            ? sessionLogics
            : new List<ISessionLogic>();

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        foreach (var sessionLogic in GetSessionsForCurrentProfile())
        {
            sessionLogic.UnavailableAt = default;
        }
    }

    /// <summary>
    /// Forgets the user's remember-me choice on every profile.
    /// </summary>
    public void ClearRememberMe()
    {
        foreach (var provider in FetchAllProfiles().Select(p => p.IdentityProvider))
        {
            switch (provider)
            {
                case CredentialProvider credentialProvider:
                    credentialProvider.RememberMe = false;
                    break;
                case CertificateProvider certificateProvider:
                    certificateProvider.RememberMe = false;
                    break;
            }
        }
    }

    /// <summary>
    /// Drops the profiles and their sessions; the next Preload reads the file again.
    /// </summary>
    public void ReloadProfilesForWeb()
    {
        Loading = true;
        foreach (var profile in FetchAllProfiles())
        {
            _sessionCollection.RemoveProfile(profile);
        }

        lock (_lock)
        {
            _data = null;
        }
    }

    private void Update(Action change)
    {
        lock (_lock)
        {
            _ = Data;
            change();
            _data.Profiles = _profiles.Select(ProfileContract.From).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, Serializer.ToJson(_data, Serializer.IndentedJson));
            File.Move(temporaryPath, _path, true);
        }
    }
}
