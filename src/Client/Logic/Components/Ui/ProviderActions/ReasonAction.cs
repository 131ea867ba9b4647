namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway remedy asking why the user needs access.
/// </summary>
public class ReasonAction : UserAction
{
    public ReasonAction(string id, string message, string title, string? groupId) : base(id, message, title, groupId, false)
    {
    }

    public string? Reason { get; set; }

    public override string Type => "reason";
}
