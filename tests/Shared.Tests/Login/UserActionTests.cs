/*
 * Checks that UserActionLifeCycleLogic turns an enter-password remedy into an ActionCenter action.
 * The bed signs alice in first, then the remedy is consumed. A wrong and then a right password are
 * submitted, with ProcessAsync run after each. The right one removes the action and replaces the
 * claims token.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Cryptography;
using Xunit;

namespace Shared.Tests.Login;

public class UserActionTests
{
    [Fact]
    public async Task EnterPasswordRemedy_BecomesAnActionAndItsAnswerRenewsTheClaimsToken()
    {
        await using var bed = await LoginTestBed.StartAsync("local");
        var logic = bed.Factory.Create(bed.LoginData, () => false, false);
        await bed.TickAsync(logic, () => bed.Pending<CredentialsLoginAction>() is { Authenticating: false });
        var form = bed.Pending<CredentialsLoginAction>();
        form.Username = "alice";
        form.Password = new SecureBytes("alice-password");
        form.SubmitWithProcessing();
        Assert.True(await bed.TickAsync(logic, () => false));
        // Kept to compare by reference after the remedy is answered.
        var claimsToken = bed.Tokens.ClaimsToken;

        // The bed's ControllerApi fills both API parameters.
        using var userActions = new UserActionLifeCycleLogic(bed.ActionCenter, bed.ControllerApi, bed.ControllerApi,
            bed.LoginData, bed.ProviderHandlers);
        await userActions.ConsumeAsync(new RemedyEnterPassword("Confirm your password",
            new RemedyProperties("password", Guid.Empty, "local"), "remedy-1", null));
        // The remedy's id, remedy-1, is the key the action is found under.
        var action = Assert.IsType<EnterPasswordCredentialsAction>(bed.ActionCenter.GetUserActionFromId("remedy-1"));

        action.Password = "wrong";
        action.Submit();
        await userActions.ProcessAsync();
        Assert.NotNull(action.ErrorMessage);

        action.Password = "alice-password";
        action.Submit();
        await userActions.ProcessAsync();
        Assert.Null(bed.ActionCenter.GetUserActionFromId("remedy-1"));
        Assert.NotSame(claimsToken, bed.Tokens.ClaimsToken);
    }
}
