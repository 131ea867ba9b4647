using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// A login step (type is the action's class, e.g. CredentialsLoginAction) or a user action the UI
/// answers by its id, with the action's own public properties beside them.
/// </summary>
public class PendingActionViewContract
{
    /// <summary>
    /// Carried above, or input the user gave that stays in the service.
    /// </summary>
    private static readonly string[] NotShown = { "Type", "Id", "Message", "ErrorMessage", "Password", "Pin", "Otp", "Fido2Pin" };

    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement> Fields { get; set; }

    public static PendingActionViewContract From(IAction action) => new()
    {
        Type = (action as IUserAction)?.Type ?? action.GetType().Name,
        Id = (action as IUserAction)?.Id,
        Message = (action as IUserAction)?.Message ?? (action as OnBoardingOtpAction)?.Message,
        Error = ((action as ILoginAction)?.ErrorMessage ?? (action as UserAction)?.ErrorMessage)?.Message,
        Fields = action.GetType().GetProperties()
            .Where(property => !NotShown.Contains(property.Name) && property.PropertyType != typeof(SecureString)
                               && property.PropertyType != typeof(SecureBytes) && !typeof(Delegate).IsAssignableFrom(property.PropertyType))
            .ToDictionary(property => JsonNamingPolicy.CamelCase.ConvertName(property.Name),
                property => JsonSerializer.SerializeToElement(View(property.GetValue(action)), Options))
    };

    /// <summary>
    /// A certificate shows as its id (thumbprint) and display name.
    /// </summary>
    private static object? View(object? value) => value switch
    {
        SecureCertificate certificate => new { certificate.Id, certificate.Name },
        IEnumerable<SecureCertificate> certificates => certificates.Select(View).ToList(),
        _ => value
    };
}
