namespace Shared.Stubs.VpnDriver;

/// <summary>
/// Runs the VPN driver stand-in: `dotnet run -- vpnd.json`. Command on standard input:
/// `idle SECONDS` (network-idle-status). Without standard input it runs until killed.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        await using var driver = await StandInVpnDriver.StartAsync(args[0]);
        while (Console.ReadLine() is { } line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words is ["idle", var seconds] && uint.TryParse(seconds, out var secondsIdle))
            {
                await driver.SendNetworkIdleStatusAsync(secondsIdle);
            }
            else if (words.Length > 0)
            {
                Console.WriteLine("command: idle SECONDS");
            }
        }

        await Task.Delay(Timeout.Infinite);
    }
}
