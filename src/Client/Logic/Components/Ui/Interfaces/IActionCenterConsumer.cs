namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Marks the object that relays the ActionCenter of the current session to the UI.
/// </summary>
public interface IActionCenterConsumer
{
}
