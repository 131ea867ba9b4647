/*
 * Message-of-the-day action. Its id is a fixed constant, so every instance has the same id, and it
 * carries the collective it belongs to alongside the message.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class MessageOfTheDayAction : UserAction
{
    public readonly string Collective;
    private const string FixedId = "message-of-the-day";
    public MessageOfTheDayAction(string collective, string message) : base(FixedId, message, null, null, false)
    {
        Collective = collective;
    }

    public override string ToString()
    {
        return $"Message: {Message}";
    }

    public override string Type => "messageOfTheDay";
}
