/*
 * Lists the .json files directly in an outbox directory, excluding those ending in .retry.json.
 */
namespace ElriTec.Gateway.Agent;

internal static class OutboxFileEnumeration
{
    public static IEnumerable<string> EnumerateEvents(string path)
        => Directory.EnumerateFiles(path, "*.json")
            .Where(file => !file.EndsWith(".retry.json", StringComparison.OrdinalIgnoreCase));
}
