/*
 * Certificate pin prompt that stores the user-entered Pin and a callback taking a string argument
 * to produce SignedData. remedyProperties.Name is passed to the base, so a null remedyProperties
 * throws during construction.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificatePinAction : UserAction
{
    public EnterPasswordCertificatePinAction(string id, string message, RemedyProperties remedyProperties, string? groupId,
        Func<string, SignedData> createSignedDataFunction) : base(id, message, remedyProperties.Name, groupId, false)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public RemedyProperties RemedyProperties { get; }

    public Func<string, SignedData> CreateSignedDataFunction { get; }

    public string? Pin { get; set; }

    public override string Type => "enterPasswordCertificatePin";
}
