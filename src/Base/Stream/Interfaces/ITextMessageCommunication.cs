namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A channel of whole text messages. Reads throw IOException once the channel is lost.
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
    Task<string> ReadMessageAsync();
    Task SendMessageAsync(string message);
}
