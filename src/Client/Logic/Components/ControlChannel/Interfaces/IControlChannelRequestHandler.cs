namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public interface IControlChannelRequestHandler
{
    /// <summary>
    /// True once the request has completed.
    /// </summary>
    bool ResultCollected();

    /// <summary>
    /// Throws the exception the request failed with; otherwise returns whether it succeeded.
    /// </summary>
    bool GetResult();
}
