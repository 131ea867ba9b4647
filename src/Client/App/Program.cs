using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;

namespace Shared.Client.App;

public static class Program
{
    /// <summary>
    /// Runs the service with the settings file named by the first argument until the UI quits.
    /// </summary>
    public static async Task Main(string[] args)
    {
        var settings = ServiceSettings.Load(args[0]);
        Log.Level = settings.LogLevel;
        if (settings.LogFolder != null)
        {
            Directory.CreateDirectory(settings.LogFolder);
            Log.FilePath = Path.Combine(settings.LogFolder, "service.log");
        }

        App.RegisterAppExceptionHandler();
        var logicFactory = new LogicFactory(settings);
        using var app = new App(logicFactory, new ServiceListenerFactory(logicFactory, settings.Port));
        await app.RunUntilExit();
    }
}
