using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// A profile configuration from the controller waits for the user's consent; the function applies it.
/// </summary>
public class ProfileConfigurationUpdateConsumable : IConsumable
{
    public ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration)
    {
        ApplyProfileConfiguration = applyProfileConfiguration;
    }

    public Func<Task> ApplyProfileConfiguration { get; }
}
