namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Takes the remedies a gateway sends (RemedyDisplayMessage, RemedyOtp, RemedyEnterPassword, RemedyReason).
/// </summary>
public interface IRemedyConsumer
{
    Task ConsumeAsync(IConsumable consumable);
}
