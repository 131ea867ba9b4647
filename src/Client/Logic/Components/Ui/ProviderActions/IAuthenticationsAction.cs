namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A login action that can sign in silently with what is stored.
/// </summary>
public interface IAuthenticationsAction
{
    bool RememberMe { get; set; }
    bool UseStoredCredentials { get; set; }
    bool AutoLoginOngoing { get; set; }
}
