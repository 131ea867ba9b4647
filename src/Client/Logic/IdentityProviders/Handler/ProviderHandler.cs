using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets a fresh token from an external identity provider through the browser. The sign-in page goes to the UI
/// (the ActionCenter's SAML-link event) with a loopback callback URL as redirect_uri; the identity provider hands
/// the token back to that callback (query parameter "token"), which stores it in the provider and calls
/// onProviderInput. Tokens are never renewed silently.
/// </summary>
public abstract class ProviderHandler
{
    protected const string TokenParameter = "token";

    private readonly IActionCenter _actionCenter;
    private HttpListener? _listener;
    private string? _callbackUrl;

    protected ProviderHandler(IActionCenter actionCenter)
    {
        _actionCenter = actionCenter;
    }

    /// <summary>
    /// Sends the sign-in page to the UI; onProviderInput runs once the identity provider has answered. Returns
    /// whether a token was obtained without the browser, which never happens here.
    /// </summary>
    public bool RenewToken(Action onProviderInput, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        CleanUp();
        if (string.IsNullOrEmpty(SignInPage))
        {
            throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        StartCallback(onProviderInput);
        Log.Info($"Opening the sign-in page of '{ProviderName}' (auto login: {autoLoginOngoing}).");
        SendSignInPage(liveAppInstance, switchUser);
        return false;
    }

    /// <summary>
    /// Stops waiting for the identity provider.
    /// </summary>
    public void CleanUp()
    {
        var listener = _listener;
        _listener = null;
        _callbackUrl = null;
        try
        {
            listener?.Close();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    protected abstract string ProviderName { get; }

    protected abstract string? SignInPage { get; }

    /// <summary>
    /// Takes the token out of the callback's parameters.
    /// </summary>
    protected abstract void AcceptToken(IReadOnlyDictionary<string, string> values);

    /// <summary>
    /// Sends the sign-in page to the UI (again, when the user pressed Retry); false when no callback waits.
    /// </summary>
    protected bool SendSignInPage(Guid? liveAppInstance, bool switchUser)
    {
        if (_callbackUrl == null)
        {
            return false;
        }

        var separator = SignInPage.Contains('?') ? "&" : "?";
        var url = SignInPage + separator + "redirect_uri=" + Uri.EscapeDataString(_callbackUrl) + (switchUser ? "&prompt=login" : "");
        _actionCenter.SendSamlLink(url, liveAppInstance);
        return true;
    }

    private void StartCallback(Action onProviderInput)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var callbackUrl = $"http://127.0.0.1:{port}/{Guid.NewGuid():N}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(callbackUrl);
        listener.Start();
        _listener = listener;
        _callbackUrl = callbackUrl;
        _ = WaitForCallbackAsync(listener, onProviderInput);
    }

    private async Task WaitForCallbackAsync(HttpListener listener, Action onProviderInput)
    {
        HttpListenerContext context;
        try
        {
            context = await listener.GetContextAsync();
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
        {
            return;
        }

        var values = HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");
        AcceptToken(values.AllKeys.Where(key => key != null).ToDictionary(key => key!, key => values[key]!));

        var page = Encoding.UTF8.GetBytes("<html><body>Sign-in finished. You can close this window.</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page);
        context.Response.Close();
        if (_listener == listener)
        {
            CleanUp();
            onProviderInput();
        }
    }
}
