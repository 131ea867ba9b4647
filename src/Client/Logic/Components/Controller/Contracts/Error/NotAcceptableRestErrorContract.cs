using System.Text.Json;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// 406 body: the controller does not accept this client's API version.
/// </summary>
public class NotAcceptableRestErrorContract : RestErrorContract
{
    /// <summary>
    /// Reads the body; an empty body gives an empty contract and a non-JSON body becomes the message.
    /// </summary>
    public static NotAcceptableRestErrorContract FromBody(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return new NotAcceptableRestErrorContract();
        }

        try
        {
            return Serializer.ToObject<NotAcceptableRestErrorContract>(body) ?? new NotAcceptableRestErrorContract();
        }
        catch (JsonException)
        {
            return new NotAcceptableRestErrorContract { Message = body };
        }
    }
}
