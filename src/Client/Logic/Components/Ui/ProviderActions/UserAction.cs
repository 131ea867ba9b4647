using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Base of the prompts UserActionLifeCycleLogic shows. Actions with the same GroupId are alternatives: answering
/// one closes them all. Processing is set while an answer is being checked.
/// </summary>
public abstract class UserAction : IUserAction
{
    protected UserAction(string id, string? message, string? title, string? groupId, bool processing)
    {
        Id = id;
        Message = message;
        Title = title;
        GroupId = groupId;
        Processing = processing;
    }

    public string Id { get; }
    public string? Message { get; }
    public string? Title { get; }
    public string? GroupId { get; }
    public bool Processing { get; set; }
    /// <summary>Set while the user has this action open.</summary>
    public bool Active { get; set; }
    public ErrorMessage? ErrorMessage { get; set; }

    public abstract string Type { get; }

    public event Action<UserAction>? OnUserInput;
    public event Action<UserAction>? OnCancel;

    public void Submit() => OnUserInput?.Invoke(this);

    public void Cancel() => OnCancel?.Invoke(this);
}
