/*
 * Credentials password prompt that holds the remedy properties, whose Name is passed to the base,
 * and the Password the user enters.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCredentialsAction : UserAction
{
    public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string? groupId)
        : base(id, message, remedyProperties.Name, groupId, false)
    {
        RemedyProperties = remedyProperties;
    }

    public RemedyProperties RemedyProperties { get; }

    public string? Password { get; set; }

    /// <inheritdoc />
    public override string ToString()
    {
        // Password appears as *** when set and as an empty string otherwise, so its value never
        // reaches the text.
        return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
    }

    public override string Type => "enterPasswordCredentials";
}
