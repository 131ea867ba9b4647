/*
 * Base for login steps that talk to the user through one action object and report their outcome
 * through a TaskCompletionSource. StartAsync wires the action's input and cancel events and asks
 * the ActionCenter for input. User input then completes the task with NeedsProcessing, and the
 * caller runs ProcessAsync, which installs a fresh task, lets the subclass handle the input, and
 * waits for NeedsProcessing again or a final state from Finish. AutoLoginAsync runs
 * HandleInputAsync once without waiting for the user, while RequestNewInput holds back plain
 * prompts.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler {
    public abstract class LoginHandler<T> : ILoginHandler, IDisposable where T : class, ILoginAction, new() {
        protected readonly IActionCenter ActionCenter;

        /// <summary>
        /// The one action shown to the user across all passes; its fields and errors persist
        /// between passes.
        /// </summary>
        private readonly T _consumerLoginAction;
        /// <summary>
        /// Completed through TrySetResult, so the first of RequireProcessing or Finish wins for a
        /// given task.
        /// </summary>
        private TaskCompletionSource<LoginHandlerResult> _taskSource;

        protected LoginHandler(IActionCenter actionCenter) {
            ActionCenter = actionCenter;
            _consumerLoginAction = new T();
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        }

        /// <summary>
        /// While true, RequestNewInput drops any request that isn't authenticating.
        /// </summary>
        protected bool AutoLoginOngoing;

        protected abstract bool CanAutoLogin(bool allowAutoLogin);
        protected abstract Task HandleInputAsync(T action);
        protected abstract void HandleCancel(T action);
        protected abstract void DefaultActionData(T action);
        protected abstract void RemoveErrorMessages(T action);

        /// <summary>
        /// Succeeds only when HandleInputAsync completed the task within this call with a state
        /// other than NeedsProcessing. An incomplete task gives false with state Login and the
        /// action's error. Exceptions from HandleInputAsync reach the caller.
        /// </summary>
        public async Task<(bool success, LoginHandlerResult loginResult)> AutoLoginAsync(bool allowAutoLogin) {
            LoginHandlerResult loginResult = null;
            if (CanAutoLogin(allowAutoLogin) == false) {
                Log.Debug("Autologin not possible");
                return (false, loginResult);
            }

            AutoLoginOngoing = true;
            DefaultActionData(_consumerLoginAction);
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);

            RequestNewInput(_consumerLoginAction, true);
            await HandleInputAsync(_consumerLoginAction);
            AutoLoginOngoing = false;
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);

            if (_taskSource.Task.IsCompleted == false) {
                Log.Debug("Task could not complete on autologin");
                loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
                return (false, loginResult);
            }

            try {
                loginResult = await _taskSource.Task;
                Log.Debug($"Task completed on autologin with next state '{loginResult}'");
                return (loginResult.LoginState != LoginState.NeedsProcessing, loginResult);
            } catch (TaskCanceledException) {
                return (false, loginResult);
            }
        }

        public Task<LoginHandlerResult> StartAsync() {
            DefaultActionData(_consumerLoginAction);

            // The subscriptions stay until Finish removes them, so each further StartAsync call
            // before Finish adds both handlers once more.
            _consumerLoginAction.OnUserInput += HandleInputLoginAction;
            _consumerLoginAction.OnCancel += HandleCancelLoginAction;

            RequestNewInput(_consumerLoginAction);
            _consumerLoginAction.LogoutErrorMessage = null;
            return _taskSource.Task;
        }

        public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null) {
            Log.Info("User input required for '" + GetType().Name + "'.");
            _consumerLoginAction.ErrorMessage = errorMessage;
            _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
            return StartAsync();
        }

        public async Task<LoginHandlerResult> ProcessAsync() {
            RemoveErrorMessagesInternal(_consumerLoginAction);
            // The previous task was already completed with NeedsProcessing. The new one is
            // installed before HandleInputAsync, so that pass's Finish or RequireProcessing
            // completes it.
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
            await HandleInputAsync(_consumerLoginAction);
            return await _taskSource.Task;
        }

        private void HandleInputLoginAction() {
            // GoToLogin ends this handler with state Login instead of processing the input.
            if (_consumerLoginAction.GoToLogin) {
                Finish(LoginState.Login);
                return;
            }

            Log.Debug("Process new action data");

            RequestNewInput(_consumerLoginAction, true);
            RequireProcessing();
        }

        /// <summary>
        /// Completes the current pass with NeedsProcessing, which callers answer with ProcessAsync.
        /// </summary>
        protected void RequireProcessing() {
            _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
        }

        private void HandleCancelLoginAction() {
            Log.Debug("Process cancel for action");

            // The authenticating prompt comes first; the subclass's HandleCancel may then request
            // a plain prompt.
            RequestNewInput(_consumerLoginAction, true);
            HandleCancel(_consumerLoginAction);
        }


        public virtual void Dispose() {
            // Ends with state Setup unless the current task already has a result.
            Finish(LoginState.Setup);
        }

        protected void Finish(LoginState state) {
            Finish(new LoginHandlerResult(state));
        }

        protected void Finish(LoginHandlerResult result) {
            Log.Debug($"Finish handler with new state '{result.LoginState}'");

            // Unsubscribes first so no more input reaches a finished handler, then lets the
            // subclass release its resources and withdraws the request.
            _consumerLoginAction.OnUserInput -= HandleInputLoginAction;
            _consumerLoginAction.OnCancel -= HandleCancelLoginAction;

            CleanUp(_consumerLoginAction);
            ActionCenter.RemoveRequest(_consumerLoginAction, true);

            _taskSource.TrySetResult(result);
        }

        protected virtual void CleanUp(T action) {
            // Ignored by default.
        }

        protected void RequestNewInput(T action, bool authenticating = false) {
            // During auto login, RequestNewInput(action) is dropped, while RequestNewInput(action,
            // true) still reaches the ActionCenter.
            if (AutoLoginOngoing && !authenticating) {
                Log.Debug("No action data requested because autostart is ongoing");
                return;
            }

            Log.Debug("Request new data for action '" + action.PrintClassName() + "'");
            action.Authenticating = authenticating;
            ActionCenter.RequestNewInput(action);
        }

        /// <summary>
        /// ProcessAsync clears the shared ErrorMessage before each pass; subclasses clear anything
        /// else.
        /// </summary>
        private void RemoveErrorMessagesInternal(T action) {
            action.ErrorMessage = null;
            RemoveErrorMessages(action);
        }
    }
}
