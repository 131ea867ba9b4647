namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The message of the day of a collective (the controller host), shown full screen until confirmed.
/// </summary>
public class MotdConsumable : IConsumable
{
    private MotdConsumable(string collective, string message)
    {
        Collective = collective;
        Message = message;
    }

    public string Collective { get; }
    public string Message { get; }

    public static MotdConsumable GetFullScreen(string host, string messageOfTheDay) => new(host, messageOfTheDay);
}
