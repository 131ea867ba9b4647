using System.Text.Json;
using System.Text.Json.Nodes;

namespace Shared.Stubs.Ui;

/// <summary>
/// Stands in for the UI: `dotnet run --project stubs/Ui -- PORT METHOD [ARG...] [--listen SECONDS]`
/// calls one endpoint of the service, prints its result and the notifications that follow. Each
/// ARG is JSON, or else taken as a string.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var listen = Array.IndexOf(args, "--listen");
        var seconds = listen < 0 ? 0 : double.Parse(args[listen + 1]);
        var callArgs = (listen < 0 ? args : args[..listen])[2..].Select(ParseArgument).ToArray();
        using var client = await UiClient.ConnectAsync(int.Parse(args[0]));
        client.OnNotification += (method, parameters) => Console.WriteLine($"{method}: {parameters?.ToJsonString()}");
        try
        {
            var result = await client.CallAsync(args[1], callArgs);
            Console.WriteLine($"result: {result?.ToJsonString() ?? "null"}");
        }
        catch (Exception e) when (e is InvalidOperationException or IOException)
        {
            Console.WriteLine($"error: {e.Message}");
            return 1;
        }

        await Task.Delay(TimeSpan.FromSeconds(seconds));
        return 0;
    }

    private static JsonNode? ParseArgument(string text)
    {
        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return JsonValue.Create(text);
        }
    }
}
