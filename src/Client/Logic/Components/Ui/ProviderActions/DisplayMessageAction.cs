/*
 * Plain message action with no remedy name, built with the given id and group and typed
 * displayMessage.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class DisplayMessageAction : UserAction
{
    public DisplayMessageAction(string id, string message, string groupId) : base(id, message, null, groupId, false)
    {
    }

    public override string ToString()
    {
        return $"Message: {Message}";
    }

    public override string Type => "displayMessage";
}
