/*
 * Four token states; NotInitialized is the enum's default value 0.
 */
namespace Shared.Client.Tokens;

public enum TokenValidity
{
    NotInitialized,
    Valid,
    Expiring,
    Expired
}
