/*
 * Username and password as the user entered them; either may be null.
 */
namespace Shared.Client.Logic.IdentityProviders;

public class Credentials
{
    public string? Username { get; set; }

    public string? Password { get; set; }
}
