namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Anything pending in the ActionCenter for the UI to answer: a login action or a user action.
/// </summary>
public interface IAction
{
}
