/*
 * Keeps the client's settings in one SettingsContract, loaded from settings.json at construction
 * and rewritten in full after each setter call. Setters and AddOrUpdateConfirmedMessageOfTheDay go
 * through Update, which applies the change and saves under one lock. Getters read the current
 * _data directly. Wipe swaps in a fresh contract that carries over only the deployment values,
 * then saves it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// Settings kept as one JSON file in the data folder, written on every change. Device scripts
/// live in a folder beside it.
/// </summary>
public class SettingsManager : ISettingsManager
{
    private const string FileName = "settings.json";
    private const string ScriptsFolderName = "scripts";

    private readonly object _lock = new();
    private readonly string _path;
    private SettingsContract _data;

    public SettingsManager(string dataFolder)
    {
        _path = Path.Combine(dataFolder, FileName);
        // Only the path is computed here; the folder is not created.
        ScriptsPath = Path.Combine(dataFolder, ScriptsFolderName);
        // When the file is missing, defaults are used and nothing is written until the first
        // change.
        _data = File.Exists(_path) ? Serializer.ToObject<SettingsContract>(File.ReadAllText(_path)) : new SettingsContract();
    }

    public string ScriptsPath { get; }

    public string Profile
    {
        get => _data.Profile;
        set => Update(data => data.Profile = value);
    }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _data.ProfilesControlledByAdminCollectives;
        // ToList copies the caller's list, so later changes to it do not reach the stored
        // settings. Null becomes an empty list, so the getter returns a list after any set.
        set => Update(data => data.ProfilesControlledByAdminCollectives = value?.ToList() ?? new List<string>());
    }

    public bool AutoSaml
    {
        get => _data.AutoSaml;
        set => Update(data => data.AutoSaml = value);
    }

    public bool NoIntroMessage
    {
        get => _data.NoIntroMessage;
        set => Update(data => data.NoIntroMessage = value);
    }

    public bool AutoStart
    {
        get => _data.AutoStart;
        set => Update(data => data.AutoStart = value);
    }

    public bool KeepCredentials
    {
        get => _data.KeepCredentials;
        set => Update(data => data.KeepCredentials = value);
    }

    public bool PinCaching
    {
        get => _data.PinCaching;
        set => Update(data => data.PinCaching = value);
    }

    public bool IsService => _data.IsService;
    public bool IsWeb => _data.IsWeb;
    public List<string> DefaultProfiles => _data.DefaultProfiles;
    public string ControllerUrl => _data.ControllerUrl;
    public TimeoutSettings TimeoutSettings => _data.TimeoutSettings;

    public UiControllerSettingsContract UiControllerSettings
    {
        get => _data.UiControllerSettings;
        set => Update(data => data.UiControllerSettings = value);
    }

    /// <summary>
    /// Remembers the last message of the day the user confirmed for each collective.
    /// </summary>
    public void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message)
    {
        // The indexer adds or overwrites. Confirming collective "a" twice keeps only the second
        // message.
        Update(data => data.ConfirmedMessagesOfTheDay[collective] = message);
    }

    public void Wipe()
    {
        Log.Info("Wiping settings.");
        lock (_lock)
        {
            // Everything not copied here (profile, flags, confirmed messages, UI controller
            // settings) goes back to its default.
            _data = new SettingsContract
            {
                IsService = _data.IsService,
                IsWeb = _data.IsWeb,
                DefaultProfiles = _data.DefaultProfiles,
                ControllerUrl = _data.ControllerUrl,
                TimeoutSettings = _data.TimeoutSettings
            };
            Save();
        }
    }

    private void Update(Action<SettingsContract> change)
    {
        lock (_lock)
        {
            change(_data);
            Save();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporaryPath = _path + ".tmp";
        // Uses the same temporary-file-then-move write as SecureStorage, but raises no event
        // afterwards.
        File.WriteAllText(temporaryPath, Serializer.ToJson(_data, Serializer.IndentedJson));
        File.Move(temporaryPath, _path, true);
    }
}
