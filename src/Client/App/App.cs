/*
 * Hosts the client process on top of the base context. RunUntilExit waits for the business logic
 * to be ready and launches it, then creates a service listener from the factory and blocks until
 * the logic task ends. RestartServiceListener replaces the listener, either directly or after
 * failed pings in RestartServiceListenerIfNeededAsync. Each listener's OnShutdown event is wired
 * to ShutdownBusinessLogic, so a shutdown request from the listener stops the logic. Dispose
 * detaches and disposes the current listener before the base class disposes the business logic.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App;

public class App : ApplicationContext
{
    private readonly IServiceListenerFactory _serviceListenerFactory;
	
    private const bool _isDebug = false;
    public const bool DefaultQuitOnConnectionLost = true;
    private IServiceListener _serviceListener;

    public App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory) : base(logicFactory) 
    {
	    _serviceListenerFactory = serviceListenerFactory;
    }

    /// <summary>
    /// Static and independent of any instance; each call adds another handler, so calling it twice
    /// logs every unhandled exception twice.
    /// </summary>
    public static void RegisterAppExceptionHandler()
    {
        AppDomain.CurrentDomain.UnhandledException += 
            new UnhandledExceptionEventHandler((_, args) =>
            {
                var e = (Exception)args.ExceptionObject;

                Log.Fatal(nameof(App).CreateCallerLog($"Unhandled exception '{e}"));
            });
    }
    
    public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
    {
        return func.Invoke();
    }

    public override void Dispose()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
            _serviceListener = null;
        }

        base.Dispose();
    }

    public async Task RestartServiceListenerIfNeededAsync()
    {
	    if (_serviceListener == null)
	    {
		    RestartServiceListener();
	    }
	    else
	    {
		    await CheckServiceListenerAsync();
	    }
    }

    private async Task CheckServiceListenerAsync()
    {
	    const int maxRetries = 3;
	    const int retryDelayMs = 1000;

	    // Up to three pings with a one-second pause only between them, so at most two pauses; the
	    // first successful ping keeps the current listener.
	    for (int attempt = 0; attempt < maxRetries; attempt++)
	    {
		    if (await _serviceListener.PingAsync(1000))
			    return; // remote alive, we're done

		    if (attempt < maxRetries - 1)
			    await Task.Delay(retryDelayMs);
	    }

	    Log.Warn("Failed to ping UI - restarting service listener");
	    RestartServiceListener();
    }

    public void RestartServiceListener()
    {
	    if (_serviceListener != null)
	    {
		    // Unsubscribing before disposing keeps a replaced listener from still calling
		    // ShutdownBusinessLogic.
		    _serviceListener.OnShutdown -= ShutdownBusinessLogic;
		    _serviceListener.Dispose();
	    }

	    _serviceListener = _serviceListenerFactory.CreateServiceListener();
	    _serviceListener.OnShutdown += ShutdownBusinessLogic;
	    _serviceListener.Start();
    }

    public async Task RunUntilExit()
    {
	    await StartBusinessLogic();
	    // The listener starts only after StartBusinessLogic returns, so the logic is already ready
	    // and launched when a shutdown request can arrive.
	    RestartServiceListener();
	    WaitForBusinessLogicThread();
    }
}
