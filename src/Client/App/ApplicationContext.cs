/*
 * Owns the business logic created by the factory and controls its lifetime. StartBusinessLogic
 * waits for it to be ready and logs process, version, OS, runtime and host details. It then hooks
 * shim logging and runs StartAsync on the thread pool, keeping the task.
 * WaitForBusinessLogicThread blocks on that task, so it only waits when called after
 * StartBusinessLogic; before then it returns at once. ShutdownBusinessLogic only signals shutdown,
 * while Dispose both shuts down and disposes.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Ssl;
using Shared.Utility.Version;

namespace Shared.Client.App;

public class ApplicationContext : IDisposable
{
    /// <summary>
    /// Held in static readonly fields so the same delegate instances stay referenced for the whole
    /// process after being passed to the wrappers.
    /// </summary>
    private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
    private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;

    private readonly BusinessLogic _businessLogic;
    private readonly Os _osInformation;
    private Task _businessLogicTask;

    protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
    {
	    _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
        _osInformation = logicFactory.OsInformation;
    }

    public virtual void Dispose()
    {
        if (_businessLogic == null) return;

        _businessLogic.Shutdown();
        _businessLogic.Dispose();
    }

    protected void ShutdownBusinessLogic()
    {
        Log.Debug("Shutdown business logic");

        _businessLogic?.Shutdown();
    }

    protected async Task StartBusinessLogic()
    {
        await _businessLogic.WaitForReady();
        
        Log.Info("Process starting.");
        Log.Info($"Running as user '{Environment.UserName}'.");
        Log.Info($"Client Version: {ApplicationVersion.Current()?.Version}");
        Log.Info($"OS Information: {_osInformation.Name} {_osInformation.Version}");
        Log.Info($"Runtime Version: {Environment.Version}");
        Log.Info($"Hostname: {Environment.MachineName}");
        Log.Info($"DNS Hostname: {Dns.GetHostName()}");

        SetShimLogging();
        Log.Info("Using: " + SslWrapper.shim_get_ssl_version());

        _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());

        Log.Debug("BusinessLogic Thread ended");
    }

    private static void SetShimLogging()
    {
        // Shim callbacks are registered only when the log level is Debug or lower, since
        // LogFunction only writes Debug entries.
        if (Log.Level > LogLevel.Debug)
        {
            return;
        }

        SslWrapper.shim_set_log_callback(
            ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
        Fido2Wrapper.shim_fido2_set_log_callback(
            ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
    }

    private static void LogFunction(string text)
    {
        Log.Debug("SHIM: '" + text + "'");
    }

    protected void WaitForBusinessLogicThread()
    {
        Log.Debug("Waiting for logic thread to end");

        if (_businessLogicTask == null) return;

        // Blocks the calling thread and rethrows any exception from StartAsync as is, rather than
        // wrapped in an AggregateException.
        _businessLogicTask.GetAwaiter().GetResult();

        Log.Debug("Logic thread ended");
    }
}
