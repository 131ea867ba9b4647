using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class LoginActionExtensions
{
    public static ILoginAction? FindFirstLoginAction(this IEnumerable<IAction> actions) =>
        actions.OfType<ILoginAction>().FirstOrDefault();

    /// <summary>
    /// Only actions that can sign in silently carry the flag; others are left alone.
    /// </summary>
    public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool value)
    {
        if (action is IAuthenticationsAction authenticationsAction)
        {
            authenticationsAction.AutoLoginOngoing = value;
        }
    }
}
