/*
 * A command with bad arguments prints its error and the loop goes on. routes and app-health split
 * the whole line again because the three-way split would put every CIDR after the second into one
 * word.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Shared.Stubs.Gateway;

/// <summary>
/// Runs the gateway stand-in: `dotnet run -- gateway.json`. Commands on standard input:
/// `push METHOD [JSON]`, `error CODE`, `routes CIDR...`, `excluded-routes CIDR...`,
/// `app-health TOTAL UNHEALTHY`. Without standard input it runs until killed.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        await using var gateway = await StandInGateway.StartAsync(args[0]);
        while (Console.ReadLine() is { } line)
        {
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "push":
                        var reached = await gateway.PushAsync(words[1], words.Length > 2 ? JsonNode.Parse(words[2]) : null);
                        Console.WriteLine($"pushed to {reached} tunnel(s)");
                        break;
                    case "error":
                        gateway.SetNextError(int.Parse(words[1]));
                        break;
                    case "routes":
                    case "excluded-routes":
                        await gateway.SendRoutesAsync(words[0] == "excluded-routes", line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1..]);
                        break;
                    case "app-health":
                        var counts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        await gateway.SendAppHealthAsync(uint.Parse(counts[1]), uint.Parse(counts[2]));
                        break;
                    case null:
                        break;
                    default:
                        Console.WriteLine("commands: push METHOD [JSON] | error CODE | routes CIDR... | excluded-routes CIDR... | app-health TOTAL UNHEALTHY");
                        break;
                }
            }
            catch (Exception e) when (e is FormatException or JsonException or IndexOutOfRangeException or IOException or InvalidOperationException)
            {
                Console.WriteLine($"failed: {e.Message}");
            }
        }

        await Task.Delay(Timeout.Infinite);
    }
}
