using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A prompt outside the login flow that the UI answers by its id.
/// </summary>
public interface IUserAction : IAction
{
    string Id { get; }
    string Type { get; }
    string? Message { get; }
    string? GroupId { get; }

    /// <summary>
    /// The UI has filled in its answer.
    /// </summary>
    void Submit();

    /// <summary>
    /// The UI dismisses the prompt without an answer.
    /// </summary>
    void Cancel();
}
