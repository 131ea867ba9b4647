using System.Runtime.InteropServices;

namespace Shared.Stubs.Controller;

public static class Program
{
    /// <summary>
    /// Starts the stand-in controller with the config file (first argument, default controller.json) until Ctrl+C or SIGTERM.
    /// </summary>
    public static async Task Main(string[] args)
    {
        var controller = await StandInController.StartAsync(args.Length > 0 ? args[0] : "controller.json");
        Console.WriteLine($"Controller {controller.Url} CA fingerprint {controller.CaFingerprint} data {controller.DataFolder}");
        var stop = new TaskCompletionSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal =>
        {
            signal.Cancel = true;
            stop.TrySetResult();
        });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal =>
        {
            signal.Cancel = true;
            stop.TrySetResult();
        });
        await stop.Task;
        await controller.StopAsync();
    }
}
