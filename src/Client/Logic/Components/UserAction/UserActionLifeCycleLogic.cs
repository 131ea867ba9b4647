/*
 * Turns each consumable into a prompt in the action center and keeps an answer handler and a
 * cancel handler for every open prompt. Show stores both handlers under the lock and subscribes to
 * the prompt's events. A submit marks the prompt as processing and queues its answer handler,
 * which runs on the next ProcessAsync, while a cancel runs its handler at once. Close removes a
 * prompt together with every open prompt of its group and unsubscribes them. Remedy answers end in
 * IRemedyActionHandler checks, renewal MFA in controller calls and token renewal in the identity
 * provider; each either closes the prompt or shows an error on it.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns consumables into user actions in the ActionCenter and handles the answers. Answers arrive on the UI's
/// thread and are queued; ProcessAsync (the session's tick) handles them, because most of them call the controller.
/// </summary>
public class UserActionLifeCycleLogic : IRemedyConsumer, IDisposable
{
    private readonly IActionCenter _actionCenter;
    private readonly IRemedyActionHandler _remedyActionHandler;
    private readonly IControllerApi _controllerApi;
    private readonly LoginData _loginData;
    private readonly ProviderHandlerFactory _providerHandlerFactory;

    /// <summary>
    /// Guards only the two handler dictionaries; the prompts' own properties are changed outside
    /// the lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The keys are the open prompts: a prompt with no entry here counts as closed, so a later
    /// submit from it is ignored.
    /// </summary>
    private readonly Dictionary<Ui.ProviderActions.UserAction, Func<Task>> _answerHandlers = new();
    /// <summary>
    /// Kept in step with _answerHandlers: Show adds to both and Close removes from both.
    /// </summary>
    private readonly Dictionary<Ui.ProviderActions.UserAction, Action> _cancelHandlers = new();
    /// <summary>
    /// Answer handlers waiting for ProcessAsync, which runs them in the order they were queued.
    /// </summary>
    private readonly ConcurrentQueue<Func<Task>> _answers = new();
    /// <summary>
    /// The one open token renewal prompt, so that TokenRenewalResult and the next renewal request
    /// can find it.
    /// </summary>
    private TokenRenewalAction? _tokenRenewalAction;
    /// <summary>
    /// The handler of the latest external sign-in; each RenewExternalToken cleans up the previous
    /// one before replacing it, and Dispose cleans up the last.
    /// </summary>
    private ProviderHandler? _providerHandler;

    public UserActionLifeCycleLogic(IActionCenter actionCenter, IRemedyActionHandler remedyActionHandler,
        IControllerApi controllerApi, LoginData loginData, ProviderHandlerFactory providerHandlerFactory)
    {
        _actionCenter = actionCenter;
        _remedyActionHandler = remedyActionHandler;
        _controllerApi = controllerApi;
        _loginData = loginData;
        _providerHandlerFactory = providerHandlerFactory;
    }

    /// <summary>
    /// Read from _loginData on every use rather than captured when the object is built.
    /// </summary>
    private IdentityProvider IdentityProvider => _loginData.IdentityProvider;

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool disablePersistingTokens) =>
        _providerHandlerFactory.CreateProviderHandler(identityProvider, disablePersistingTokens);

    /// <summary>
    /// Hands over buffered consumables and empties the buffer.
    /// </summary>
    public async Task ConsumeAsync(List<IConsumable> consumables)
    {
        // Copies and then clears before any await, so the caller's buffer is already empty while
        // the consumables are still being handled.
        var buffered = consumables.ToList();
        consumables.Clear();
        foreach (var consumable in buffered)
        {
            await ConsumeAsync(consumable);
        }
    }

    public async Task ConsumeAsync(IConsumable consumable)
    {
        Log.Debug($"Consuming '{consumable.GetType().Name}'.");
        switch (consumable)
        {
            case UpdateClientConsumable update:
                // Only one update prompt is kept: an open one is closed before the new one is
                // shown.
                RemoveRequests(typeof(NewClientUpdateAction));
                Show(new NewClientUpdateAction
                {
                    UpdateLink = update.UpdateClientResult.UpdateLink,
                    IsDownloading = update.UpdateClientResult.IsDownloading,
                    IsUpgradableGnomeSoftware = update.UpdateClientResult.IsUpgradableGnomeSoftware
                }, Close);
                break;
            case UnsupportedShortcutConsumable shortcut:
                Show(new UnsupportedShortcutAction(shortcut.Source), Close);
                break;
            case ProfileConfigurationUpdateConsumable profileConfiguration:
                // Likewise at most one profile configuration prompt; accepting it closes the
                // prompt and then starts applying the configuration.
                RemoveRequests(typeof(ProfileConfigurationUpdateAction));
                Show(new ProfileConfigurationUpdateAction(), action =>
                {
                    Close(action);
                    // Applying completes only when setup runs next, so it is not awaited here.
                    profileConfiguration.ApplyProfileConfiguration().ContinueWith(
                        task => Log.Error("Applying profile configuration failed: " + task.Exception?.GetBaseException().Message),
                        TaskContinuationOptions.OnlyOnFaulted);
                    return Task.CompletedTask;
                });
                break;
            case MotdConsumable motd:
                // Confirming closes the prompt first and then reports the collective and message
                // back to the action center.
                Show(new MessageOfTheDayAction(motd.Collective, motd.Message), action =>
                {
                    Close(action);
                    _actionCenter.ConfirmMessageOfTheDay(motd.Collective, motd.Message);
                    return Task.CompletedTask;
                });
                break;
            case PasswordWarningConsumable passwordWarning:
                // A newer expiry warning replaces any open one.
                RemoveRequests(typeof(PasswordExpirationAction));
                Show(new PasswordExpirationAction(passwordWarning.Message, passwordWarning.Expires), Close);
                break;
            case RemedyDisplayMessage displayMessage:
                Show(new DisplayMessageAction(displayMessage.ActionIdentifier, displayMessage.Message, displayMessage.GroupId), Close);
                break;
            case RemedyReason reason:
                // The remedy's display name becomes the title; the typed Reason is read only when
                // the answer runs and goes to the check in the Password field.
                var reasonAction = new ReasonAction(reason.ActionIdentifier, reason.Message, reason.RemedyProperties.Name, reason.GroupId);
                Show(reasonAction, action => ValidateEnterPasswordAsync(action,
                    new EnterPasswordInfo { RemedyProperties = reason.RemedyProperties, Password = reasonAction.Reason }));
                break;
            case RemedyEnterPassword enterPassword:
                ShowEnterPassword(enterPassword);
                break;
            case RemedyOtp otp:
                // The OTP and renewal MFA cases are awaited because each fetches its seed before
                // the prompt appears.
                await ShowOtpRemedyAsync(otp);
                break;
            case RenewalMfaConsumable renewalMfa:
                await ShowRenewalMfaAsync(renewalMfa);
                break;
            case TokenRenewalConsumable tokenRenewal:
                ShowTokenRenewal(tokenRenewal);
                break;
            default:
                // An unknown kind is only logged; no prompt is shown.
                Log.Warn($"Unknown consumable '{consumable.GetType().Name}'.");
                break;
        }
    }

    /// <summary>
    /// Renewal went on without the prompt (null closes it, e.g. when MFA takes over), or failed while the prompt
    /// is still up (the error is shown on it).
    /// </summary>
    public void TokenRenewalResult(ErrorMessage? errorMessage)
    {
        var action = _tokenRenewalAction;
        // With no renewal prompt open, the result is dropped.
        if (action == null)
        {
            return;
        }

        if (errorMessage == null)
        {
            _tokenRenewalAction = null;
            Close(action);
            return;
        }

        // Clearing Processing lets the user answer again, and asking for input again makes the UI
        // show the error.
        action.Processing = false;
        action.ErrorMessage = errorMessage;
        _actionCenter.RequestNewInput(action);
    }

    public async Task ProcessAsync()
    {
        // Drains every queued answer, one at a time and awaiting each; a handler that throws is
        // logged and the loop goes on with the next.
        while (_answers.TryDequeue(out var answer))
        {
            try
            {
                await answer();
            }
            catch (Exception e)
            {
                Log.Error("Handling a user action failed: " + e.Message);
            }
        }
    }

    public void RemoveRequests(Type actionType)
    {
        List<Ui.ProviderActions.UserAction> actions;
        lock (_lock)
        {
            // IsInstanceOfType also matches subclasses. The list is copied under the lock so that
            // Close can change the dictionaries while it is walked.
            actions = _answerHandlers.Keys.Where(actionType.IsInstanceOfType).ToList();
        }

        actions.ForEach(Close);
    }

    public void Dispose()
    {
        List<Ui.ProviderActions.UserAction> actions;
        lock (_lock)
        {
            // Closes every open prompt, which also removes each from the action center, and then
            // releases the external sign-in handler.
            actions = _answerHandlers.Keys.ToList();
        }

        actions.ForEach(Close);
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }

    private void Show(Ui.ProviderActions.UserAction action, Func<Ui.ProviderActions.UserAction, Task> onAnswer,
        Action<Ui.ProviderActions.UserAction>? onCancel = null)
    {
        lock (_lock)
        {
            // The handlers capture the action, so a queued answer needs no argument; showing the
            // same action again replaces its handlers.
            _answerHandlers[action] = () => onAnswer(action);
            // Without a cancel callback, cancelling only closes the prompt and its group.
            _cancelHandlers[action] = () => (onCancel ?? Close)(action);
        }

        // The handlers are stored before the events are subscribed and before the action center
        // gets the prompt, so any submit finds them.
        action.OnUserInput += HandleUserInput;
        action.OnCancel += HandleCancel;
        _actionCenter.RequestNewInput(action);
    }

    /// <summary>
    /// For answers that finish at once, such as Close itself.
    /// </summary>
    private void Show(Ui.ProviderActions.UserAction action, Action<Ui.ProviderActions.UserAction> onAnswer) =>
        Show(action, a =>
        {
            onAnswer(a);
            return Task.CompletedTask;
        });

    private void HandleUserInput(Ui.ProviderActions.UserAction action)
    {
        Func<Task>? handler;
        lock (_lock)
        {
            _answerHandlers.TryGetValue(action, out handler);
        }

        // A submit from a prompt that was already closed finds no handler and is ignored.
        if (handler == null)
        {
            return;
        }

        // The prompt shows processing with its old error cleared right away, but the answer runs
        // only when ProcessAsync next drains the queue.
        action.Processing = true;
        action.ErrorMessage = null;
        _actionCenter.RequestNewInput(action);
        _answers.Enqueue(handler);
    }

    private void HandleCancel(Ui.ProviderActions.UserAction action)
    {
        Action? handler;
        lock (_lock)
        {
            _cancelHandlers.TryGetValue(action, out handler);
        }

        // Cancel handlers run at once on the caller's thread, not through the queue.
        handler?.Invoke();
    }

    /// <summary>
    /// Removes the action and, when it belongs to a group of alternatives, the rest of the group.
    /// </summary>
    private void Close(Ui.ProviderActions.UserAction action)
    {
        List<Ui.ProviderActions.UserAction> closing;
        lock (_lock)
        {
            // Example: closing a prompt whose GroupId is "g" also closes every open prompt with
            // GroupId "g"; a prompt with a null GroupId closes only itself.
            closing = _answerHandlers.Keys
                .Where(a => a == action || (action.GroupId != null && a.GroupId == action.GroupId)).ToList();
            closing.ForEach(a =>
            {
                _answerHandlers.Remove(a);
                _cancelHandlers.Remove(a);
            });
        }

        // The action is added even when it is no longer registered, so its events are still
        // unsubscribed and the action center is still told to remove it.
        if (!closing.Contains(action))
        {
            closing.Add(action);
        }

        foreach (var a in closing)
        {
            a.OnUserInput -= HandleUserInput;
            a.OnCancel -= HandleCancel;
            _actionCenter.RemoveRequest(a, true);
        }
    }

    /// <summary>
    /// Clearing Processing and asking for input again lets the user edit and resubmit; a null
    /// message only clears the old error.
    /// </summary>
    private void ShowError(Ui.ProviderActions.UserAction action, ErrorMessage? errorMessage)
    {
        action.Processing = false;
        action.ErrorMessage = errorMessage;
        _actionCenter.RequestNewInput(action);
    }

    private Task ValidateEnterPasswordAsync(Ui.ProviderActions.UserAction action, EnterPasswordInfo info)
    {
        // On success the prompt and its alternatives close; otherwise the handler's message is
        // shown on the prompt.
        if (_remedyActionHandler.ValidateEnterPassword(info, out var errorMessage))
        {
            Close(action);
        }
        else
        {
            ShowError(action, errorMessage);
        }

        return Task.CompletedTask;
    }

    private void ShowEnterPassword(RemedyEnterPassword remedy)
    {
        var properties = remedy.RemedyProperties;
        // The kind of prompt follows how the user signed in: SAML and OIDC providers sign in again
        // externally, a certificate provider signs, and anything else asks for the password.
        switch (IdentityProvider)
        {
            case SamlProvider or OidcProvider:
                var externalAction = new EnterPasswordExternalAction(remedy.ActionIdentifier, remedy.Message, properties,
                    remedy.GroupId, IdentityProvider.Name);
                // The answer opens the identity provider; once it hands back a token, the check is
                // queued again for the next ProcessAsync and reads whichever SAML or ID token the
                // provider holds at that moment.
                Show(externalAction, action => RenewExternalToken(action, () =>
                    _answers.Enqueue(() => ValidateEnterPasswordAsync(action, new EnterPasswordInfo
                    {
                        RemedyProperties = properties,
                        SamlToken = (IdentityProvider as SamlProvider)?.Token,
                        IdToken = (IdentityProvider as OidcProvider)?.IdToken
                    }))));
                break;
            // Matches only when the certificate provider holds a certificate; otherwise the
            // password prompt below is used.
            case CertificateProvider { SecureCertificate: { } certificate }:
                // A key that signs without (another) PIN needs no input; otherwise the PIN is asked for.
                Ui.ProviderActions.UserAction certificateAction = TrySign(certificate, certificate.Pin) != null
                    ? new EnterPasswordCertificateAction(remedy.ActionIdentifier, remedy.Message, properties, remedy.GroupId,
                        () => TrySign(certificate, certificate.Pin))
                    : new EnterPasswordCertificatePinAction(remedy.ActionIdentifier, remedy.Message, properties, remedy.GroupId,
                        pin => TrySign(certificate, pin));
                Show(certificateAction, action =>
                {
                    // Signs when the answer runs: with the typed PIN for the PIN prompt, or with
                    // the certificate's stored PIN otherwise. A null result means signing failed,
                    // and the prompt stays open with the error.
                    var signedData = action is EnterPasswordCertificatePinAction pinAction
                        ? pinAction.CreateSignedDataFunction(pinAction.Pin)
                        : ((EnterPasswordCertificateAction)action).CreateSignedDataFunction();
                    if (signedData == null)
                    {
                        ShowError(action, new ErrorMessage(DisplayMessages.CertificateFailed));
                        return Task.CompletedTask;
                    }

                    return ValidateEnterPasswordAsync(action, new EnterPasswordInfo { RemedyProperties = properties, SignedData = signedData });
                });
                break;
            default:
                // The password is read from the prompt when the answer runs, not when the prompt
                // is shown.
                var credentialsAction = new EnterPasswordCredentialsAction(remedy.ActionIdentifier, remedy.Message, properties, remedy.GroupId);
                Show(credentialsAction, action => ValidateEnterPasswordAsync(action,
                    new EnterPasswordInfo { RemedyProperties = properties, Password = credentialsAction.Password }));
                break;
        }
    }

    private static SignedData? TrySign(SecureCertificate certificate, string? pin)
    {
        try
        {
            // Only a CryptographicException becomes null; any other exception reaches the caller.
            return certificate.CreateSignedData(pin);
        }
        catch (CryptographicException e)
        {
            Log.Info($"Certificate '{certificate.Id}' cannot sign: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Opens the external identity provider; onToken runs once it has handed back a fresh token.
    /// </summary>
    private Task RenewExternalToken(Ui.ProviderActions.UserAction action, Action onToken)
    {
        // The previous handler is cleaned up first, so at most one external sign-in handler is
        // held.
        _providerHandler?.CleanUp();
        _providerHandler = CreateProviderHandler(IdentityProvider, false);
        try
        {
            // When RenewToken returns true, onToken is called here directly; otherwise it runs
            // only if the handler calls it later.
            if (_providerHandler.RenewToken(onToken, null, false, false))
            {
                onToken();
            }
        }
        catch (ErrorMessageException e)
        {
            // An ErrorMessageException leaves the prompt open with its message; any other
            // exception goes on to ProcessAsync's logging.
            ShowError(action, e.ErrorMessage);
        }

        return Task.CompletedTask;
    }

    private async Task ShowOtpRemedyAsync(RemedyOtp remedy)
    {
        var action = new OtpAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties.Name, remedy.GroupId);
        // The seed is fetched on the thread pool before the prompt is shown, and
        // InitializeRemedySeed also fills in the prompt's input details from it.
        var seed = await Task.Run(() => InitializeRemedySeed(remedy, action));
        // Set by the cancel callback and read through the function handed to ValidateOtpAsync.
        var canceled = false;
        Show(action, async _ =>
        {
            try
            {
                // Built on every submit from the prompt's current values and the current seed.
                // Example: a RadiusChallenge seed with a timeout of 30 gives its State,
                // SendPassword false and Timeout 30; a seed with no timeout gives Timeout 0.
                var info = new OtpRequestInformation
                {
                    RemedyProperties = remedy.RemedyProperties,
                    Otp = action.FIDO2 ? Fido2Answer(seed, action) : action.Otp,
                    State = (seed as RadiusChallenge)?.State,
                    SendPassword = (seed as PushOtp)?.SendPassword ?? false,
                    Push = action.Push,
                    FIDO2 = action.FIDO2,
                    Timeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0
                };
                // A FIDO2 answer that could not be made yet sends nothing; Fido2Answer has already
                // asked for a PIN or shown an error on the prompt.
                if (info.Otp == null && action.FIDO2)
                {
                    return;
                }

                await Task.Run(() => _remedyActionHandler.ValidateOtpAsync(IdentityProvider, info, () => canceled));
                Close(action);
            }
            catch (RadiusReinitializeException e)
            {
                // A new seed is fetched and applied before the error is shown, so the next submit
                // sends the new RADIUS state.
                seed = InitializeRemedySeed(remedy, action);
                ShowError(action, new ErrorMessage(e.Message));
            }
            catch (ErrorMessageException e)
            {
                ShowError(action, e.ErrorMessage);
            }
        }, a =>
        {
            // Marks the running check as canceled before the prompt closes.
            canceled = true;
            Close(a);
        });
    }

    private IOtpSeed? InitializeRemedySeed(RemedyOtp remedy, OtpAction action)
    {
        _remedyActionHandler.InitializeOtpSeed(IdentityProvider, remedy.RemedyProperties.ProviderId, out var seed);
        ApplySeed(action, seed);
        return seed;
    }

    private async Task ShowRenewalMfaAsync(RenewalMfaConsumable renewalMfa)
    {
        // A fresh id and no title or group, so this prompt has no alternatives that close with it.
        var action = new OtpAction(Guid.NewGuid().ToString(), renewalMfa.OtpMessage, null, null);
        IOtpSeed seed;
        try
        {
            seed = await Task.Run(() => _controllerApi.InitializeOnBoardingOtpSeed(IdentityProvider));
        }
        catch (ErrorMessageException e)
        {
            Log.Warn("MFA during renewal could not start: " + e.Message);
            // Without a seed no prompt is shown; the renewal fails over instead.
            renewalMfa.OnFailover();
            return;
        }

        ApplySeed(action, seed);
        var canceled = false;
        Show(action, async _ =>
        {
            // Computed outside the try, so any exception thrown here goes to ProcessAsync's
            // logging rather than to the catches below.
            var otp = action.FIDO2 ? Fido2Answer(seed, action) : action.Otp;
            if (otp == null && action.FIDO2)
            {
                return;
            }

            try
            {
                var response = await _controllerApi.ValidateOnBoardingOtpAsync(IdentityProvider, seed, otp, () => canceled);
                Close(action);
                // A null response closes the prompt without reporting a new claims token.
                if (response != null)
                {
                    renewalMfa.OnNewClaimsToken(response);
                }
            }
            catch (OnBoardingLoginException)
            {
                // The first step has expired: the prompt closes and OnMfaExpired restarts the
                // renewal.
                Close(action);
                renewalMfa.OnMfaExpired();
            }
            catch (RadiusReinitializeException e)
            {
                // Fetched directly on the answer's thread; if this throws, the exception leaves
                // the handler and is logged by ProcessAsync.
                seed = _controllerApi.InitializeOnBoardingOtpSeed(IdentityProvider);
                ApplySeed(action, seed);
                ShowError(action, new ErrorMessage(e.Message));
            }
            catch (ErrorMessageException e)
            {
                ShowError(action, e.ErrorMessage);
            }
            catch (Exception e) when (e is IOException or HttpException)
            {
                // I/O and HTTP faults close the prompt and fail over.
                Log.Warn("MFA during renewal failed: " + e.Message);
                Close(action);
                renewalMfa.OnFailover();
            }
        }, a =>
        {
            // Cancelling here counts as a failed renewal, whereas cancelling a remedy prompt only
            // closes it.
            canceled = true;
            Close(a);
            renewalMfa.OnFailure();
        });
    }

    private static void ApplySeed(OtpAction action, IOtpSeed? seed)
    {
        // A push seed, a FIDO2 seed or null leaves the prompt's fields as they are.
        switch (seed)
        {
            case SecretOtp secret:
                action.Secret = secret.Secret;
                action.Barcode = secret.Barcode;
                action.OtpAuthUrl = secret.OtpAuthUrl;
                action.InputType = secret.InputType;
                break;
            case RadiusChallenge radius:
                action.InputType = radius.InputType;
                break;
            case NoSeed noSeed:
                action.InputType = noSeed.InputType;
                break;
        }
    }

    /// <summary>
    /// Signs the FIDO2 challenge with the authenticator; null (with Fido2PinRequired or an error on the action)
    /// when it cannot answer yet.
    /// </summary>
    private string? Fido2Answer(IOtpSeed? seed, OtpAction action)
    {
        if (seed is not FIDO2Otp fido2)
        {
            ShowError(action, new ErrorMessage(DisplayMessages.InternalError));
            return null;
        }

        // The relying party is the controller host. Example: FIDO_ERR_PIN_REQUIRED or
        // FIDO_ERR_PIN_INVALID sets Fido2PinRequired and clears the error so that the prompt asks
        // for a PIN; any other code that is not FIDO_OK shows an internal error.
        var result = fido2.CreateAnswer(_loginData.ControllerUrl.Url.Host, action.Fido2Pin, out var answer);
        action.Fido2PinRequired = result is Fido2Wrapper.FIDO_ERR_PIN_REQUIRED or Fido2Wrapper.FIDO_ERR_PIN_INVALID;
        if (result != Fido2Wrapper.FIDO_OK)
        {
            ShowError(action, action.Fido2PinRequired ? null : new ErrorMessage(DisplayMessages.InternalError));
            return null;
        }

        return answer;
    }

    private void ShowTokenRenewal(TokenRenewalConsumable tokenRenewal)
    {
        // A new renewal request replaces an open prompt rather than adding a second one.
        if (_tokenRenewalAction != null)
        {
            Close(_tokenRenewalAction);
        }

        // Credential and certificate providers renew with what the user types; every other
        // provider renews externally.
        var kind = IdentityProvider switch
        {
            CredentialProvider => TokenRenewalAction.RenewalKind.Credentials,
            CertificateProvider => TokenRenewalAction.RenewalKind.Certificate,
            _ => TokenRenewalAction.RenewalKind.External
        };
        // Only credential providers fill in the username; for the others it is null.
        var renewalAction = new TokenRenewalAction(kind, (IdentityProvider as CredentialProvider)?.Credentials.Username);
        _tokenRenewalAction = renewalAction;
        Show(renewalAction, action =>
        {
            switch (IdentityProvider)
            {
                case CredentialProvider credentialProvider:
                    // The typed password or PIN is stored on the provider before the renewal
                    // counts as done.
                    credentialProvider.Credentials.Password = renewalAction.Password;
                    break;
                case CertificateProvider certificateProvider:
                    certificateProvider.SecureCertificate.Pin = renewalAction.Pin;
                    break;
                default:
                    // The prompt stays (processing) until the identity provider has answered.
                    return RenewExternalToken(action, () => Renewed(renewalAction, tokenRenewal));
            }

            Renewed(renewalAction, tokenRenewal);
            return Task.CompletedTask;
        });
    }

    private void Renewed(TokenRenewalAction action, TokenRenewalConsumable tokenRenewal)
    {
        // The field is cleared only while it still points at this prompt, so a newer renewal
        // prompt stays tracked.
        if (_tokenRenewalAction == action)
        {
            _tokenRenewalAction = null;
        }

        // The prompt closes before OnRenewed runs.
        Close(action);
        tokenRenewal.OnRenewed();
    }
}
