namespace Shared.Client.App.Interfaces;

public interface ISettingsManager
{
    string ScriptsPath { get; }
}
