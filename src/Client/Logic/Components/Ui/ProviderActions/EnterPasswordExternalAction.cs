/*
 * External password prompt that stores the remedy properties, whose Name goes to the base, and a
 * separate caller-given Name, typed enterPasswordExternal.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordExternalAction : UserAction
{
    public EnterPasswordExternalAction(string id, string message, RemedyProperties remedyProperties, string? groupId,
        string name) : base(id, message, remedyProperties.Name, groupId, false)
    {
        RemedyProperties = remedyProperties;
        Name = name;
    }

    public RemedyProperties RemedyProperties { get; }

    public string Name { get; }

    public override string Type => "enterPasswordExternal";
}
