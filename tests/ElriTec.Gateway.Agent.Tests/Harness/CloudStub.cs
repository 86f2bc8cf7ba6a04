/*
 * Starts the Node cloud stub and takes its base URL from the first loopback URL it prints. It then
 * talks to the stub's /_stub control endpoints over one shared HttpClient, reading recorded
 * requests by path and posting faults, a manifest with an optional Base64 package, and the
 * authorization answer.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ElriTec.Gateway.Agent.Tests.Harness;

/// <summary>Runs stubs/cloud/server.js on a free loopback port and reads what it recorded.</summary>
public sealed class CloudStub : IDisposable
{
    private static readonly HttpClient Http = new();
    private readonly BackgroundProcess _process;

    private CloudStub(BackgroundProcess process, string baseUrl)
    {
        _process = process;
        BaseUrl = baseUrl;
    }

    public string BaseUrl { get; }

    public static async Task<CloudStub> StartAsync()
    {
        // The trailing argument 0 is handed to server.js, and the address the stub then prints
        // supplies the port.
        var process = BackgroundProcess.Start("node", [Path.Combine(Repo.Root, "stubs", "cloud", "server.js"), "0"]);
        await process.WaitForOutputAsync("listening on");
        return new CloudStub(process, Regex.Match(process.Output, @"http://127\.0\.0\.1:\d+").Value);
    }

    /// <summary>
    /// The path is escaped into the query string, so a path containing ? or &amp; still selects a
    /// single endpoint.
    /// </summary>
    public async Task<JsonArray> RequestsAsync(string path)
        => (await Http.GetFromJsonAsync<JsonArray>($"{BaseUrl}/_stub/requests?path={Uri.EscapeDataString(path)}"))!;

    /// <summary>Waits until at least count requests reached the path and returns them all.</summary>
    public Task<JsonArray> WaitForRequestsAsync(string path, int count = 1, int seconds = 20)
        => Repo.EventuallyAsync(async () => await RequestsAsync(path) is { } requests && requests.Count >= count ? requests : null,
            seconds, $"expected {count} request(s) to {path}");

    /// <summary>
    /// Posts path, status, times and retryAfter as one JSON object; a missing retryAfter is sent as
    /// null.
    /// </summary>
    public Task FaultAsync(string path, int status, int times = -1, int? retryAfter = null)
        => Http.PostAsJsonAsync($"{BaseUrl}/_stub/faults", new { path, status, times, retryAfter });

    public Task SetManifestAsync(object manifest, string? packageName = null, byte[]? package = null)
        => Http.PostAsJsonAsync($"{BaseUrl}/_stub/manifest", new { manifest, packageName, packageBase64 = package is null ? null : Convert.ToBase64String(package) });

    public Task SetAuthorizationAsync(bool authorized, int leaseSeconds = 300)
        => Http.PostAsJsonAsync($"{BaseUrl}/_stub/authorization", new { authorized, leaseSeconds });

    public void Dispose() => _process.Dispose();
}
