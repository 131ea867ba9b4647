/*
 * Wraps an UpdateClientResult as an IConsumable; the result is set once in the constructor, with
 * no null check, and exposed read-only.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// A client update is available or downloading.
/// </summary>
public class UpdateClientConsumable : IConsumable
{
    public UpdateClientConsumable(UpdateClientResult updateClientResult)
    {
        UpdateClientResult = updateClientResult;
    }

    public UpdateClientResult UpdateClientResult { get; }
}
