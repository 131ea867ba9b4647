/*
 * Brings an OTP remedy into UserActionLifeCycleLogic, which opens an OtpAction with this message,
 * the remedy name as its title, the action identifier as its id and the group of alternatives.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// A gateway remedy that asks for a one-time password.
/// </summary>
public class RemedyOtp : IConsumable
{
    public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public string Message { get; }
    public RemedyProperties RemedyProperties { get; }
    public string ActionIdentifier { get; }
    public string? GroupId { get; }
}
