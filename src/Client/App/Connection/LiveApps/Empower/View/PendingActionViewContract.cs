using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// A login step (type is the action's class, e.g. CredentialsLoginAction) or a user action the UI
/// answers by its id.
/// </summary>
public class PendingActionViewContract
{
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }

    public static PendingActionViewContract From(IAction action) => new()
    {
        Type = (action as IUserAction)?.Type ?? action.GetType().Name,
        Id = (action as IUserAction)?.Id,
        Message = (action as IUserAction)?.Message,
        Error = ((action as ILoginAction)?.ErrorMessage ?? (action as UserAction)?.ErrorMessage)?.Message
    };
}
