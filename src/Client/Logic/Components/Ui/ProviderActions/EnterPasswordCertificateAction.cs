/*
 * Certificate password prompt that keeps the remedy properties and a parameterless callback
 * returning SignedData. The Name of the remedy properties is passed to the base, and its Type is
 * enterPasswordCertificate.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificateAction : UserAction
{
    public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, string? groupId,
        Func<SignedData> createSignedDataFunction) : base(id, message, remedyProperties.Name, groupId, false)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public RemedyProperties RemedyProperties { get; }

    public Func<SignedData> CreateSignedDataFunction { get; }

    public override string Type => "enterPasswordCertificate";
}
