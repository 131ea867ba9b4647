namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something that UserActionLifeCycleLogic turns into a user action.
/// </summary>
public interface IConsumable
{
}
