using System.Text;
using System.Xml;
using System.Xml.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Signs in with the SAML response the identity provider's page hands back. A browser is needed
/// for every new response.
/// </summary>
public class SamlProvider : IdentityProvider
{
    private string? _token;

    public SamlProvider(string name) : base(name)
    {
    }

    /// <summary>
    /// The sign-in page of the identity provider.
    /// </summary>
    public string? RedirectUrl { get; set; }

    /// <summary>
    /// The user the response names, or one the controller reported when the response named none.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// The base64 SAML response. Setting it takes Username from its NameID when there is one.
    /// </summary>
    public string? Token
    {
        get => _token;
        set
        {
            _token = value;
            Username = NameIdOf(value) ?? Username;
        }
    }

    public override bool RequireUiAction => true;

    public override void DiscardToken(bool keepRefreshToken = true)
    {
        _token = null;
        Username = null;
    }

    protected override void AddProof(LoginContract contract)
    {
        contract.SamlResponse = Token;
    }

    private static string? NameIdOf(string? samlResponse)
    {
        if (string.IsNullOrEmpty(samlResponse))
        {
            return null;
        }

        try
        {
            var xml = XDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(samlResponse)));
            var nameId = xml.Descendants().FirstOrDefault(element => element.Name.LocalName == "NameID")?.Value.Trim();
            return string.IsNullOrEmpty(nameId) ? null : nameId;
        }
        catch (Exception e) when (e is FormatException or XmlException)
        {
            return null;
        }
    }
}
