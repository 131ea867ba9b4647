/*
 * Checks a controller URL with UrlFormatter against the admin-controlled profiles and turns a
 * UrlException into a failed result with its user-friendly text.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Checks the URL as profile creation would, without creating anything.
/// </summary>
public class ValidateUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    protected override void Run()
    {
        try
        {
            // The formatted output is discarded, because only whether this call throws matters.
            UrlFormatter.ValidateControllerUrl(Contract.Url, StatusProvider.ProfilesControlledByAdminCollectives, out _);
        }
        catch (UrlException e)
        {
            // Only UrlException is caught here, so any other exception leaves this method.
            Result = ContractResult.Failed(e.UserFriendlyError);
        }
    }
}
