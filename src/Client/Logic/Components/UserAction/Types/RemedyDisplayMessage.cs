/*
 * Carries a message remedy as an IConsumable: its text, action identifier and optional group id,
 * all fixed in the constructor and read-only afterwards.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// A gateway remedy that only shows a message.
/// </summary>
public class RemedyDisplayMessage : IConsumable
{
    public RemedyDisplayMessage(string message, string actionIdentifier, string? groupId)
    {
        Message = message;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public string Message { get; }
    public string ActionIdentifier { get; }
    /// <summary>
    /// Nullable; the constructor stores it unchecked, like the other two.
    /// </summary>
    public string? GroupId { get; }
}
