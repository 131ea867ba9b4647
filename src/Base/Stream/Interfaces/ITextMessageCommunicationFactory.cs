namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Creates the message channel that reaches one site's gateway.
/// </summary>
public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication Create(string siteId);
}
