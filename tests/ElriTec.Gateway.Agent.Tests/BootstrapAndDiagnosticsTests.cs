/*
 * Runs the agent assembly directly through dotnet in a fresh temporary folder and checks the files
 * it writes for two one-shot commands. --bootstrap is given RequiredFlags plus listener flags; a
 * good run exits 0, prints the MLLP listener and writes appsettings.Production.json with the
 * outbox and log folders, while a bad flag exits non-zero, prints the reason and leaves the folder
 * empty. --diagnostics reads a seeded outbox, log folder and settings full of secrets, and writes
 * a zip whose summary, settings and logs are checked for counts and redaction.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace ElriTec.Gateway.Agent.Tests;

public class BootstrapAndDiagnosticsTests
{
    /// <summary>
    /// Holds the mandatory bootstrap settings; the cloud URL has no path, and bootstrap appends
    /// /gateway/events to form cloudEndpoint.
    /// </summary>
    private static readonly string[] RequiredFlags =
    [
        "--bootstrap", "--tenant-id", "t1", "--hospital-id", "H1", "--gateway-id", "gw1", "--api-key", "axg_key",
        "--cloud-url", "http://127.0.0.1:9", "--delivery-mode", "ElriTecCloud", "--client-certificate-path", "client.pfx",
        "--outbox-path", "data/outbox", "--log-path", "data/logs",
    ];

    [Fact]
    public async Task BootstrapWritesTheSettingsFileAndFoldersAndPrintsTheListener()
    {
        var folder = Repo.TempDirectory();
        // The folder is the working directory, so the relative data/outbox and data/logs paths are
        // created under it.
        using var run = BackgroundProcess.Start("dotnet", [AgentProcess.AgentDll, .. RequiredFlags, "--bind-ip", "127.0.0.1", "--port", "10500", "--msh3", "EPIC"], folder);

        Assert.Equal(0, await run.WaitForExitAsync());
        Assert.Contains("MLLP listener: 127.0.0.1:10500", run.Output);
        Assert.True(Directory.Exists(Path.Combine(folder, "data", "outbox")) && Directory.Exists(Path.Combine(folder, "data", "logs")));
        var gateway = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "appsettings.Production.json")))!["gateway"]!;
        Assert.Equal("http://127.0.0.1:9/gateway/events", (string?)gateway["cloudEndpoint"]);
        Assert.Equal(10500, (int?)gateway["listeners"]![0]!["port"]);
        Assert.Equal("EPIC", (string?)gateway["listeners"]![0]!["expectedSendingApplication"]);
    }

    [Theory]
    [InlineData("Missing value for '--port'.", "--port")]
    [InlineData("MLLP port must be between 1 and 65535.", "--port", "0")]
    [InlineData("Delivery mode must be AzureServiceBus", "--delivery-mode", "Courier")]
    public async Task BootstrapWithABadFlagPrintsTheReasonAndWritesNothing(string reason, params string[] badFlag)
    {
        var folder = Repo.TempDirectory();
        using var run = BackgroundProcess.Start("dotnet", [AgentProcess.AgentDll, .. RequiredFlags, .. badFlag], folder);

        Assert.NotEqual(0, await run.WaitForExitAsync());
        Assert.Contains(reason, run.Output);
        // A refused bootstrap must not leave even the data folders behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    [Fact]
    public async Task DiagnosticsBundleHoldsSummaryRedactedSettingsAndRedactedLogs()
    {
        var folder = Repo.TempDirectory();
        // Each secret is planted in a different kind of setting: API key, Service Bus key, SAS
        // signature, SFTP password, listener key and certificate password.
        var secrets = new[] { "axg_secret_key", "SharedAccessKey=c2VjcmV0", "sig=blobsecret", "sftp-secret", "vendor-secret", "mllp-cert-secret" };
        Directory.CreateDirectory(Path.Combine(folder, "outbox", "pending"));
        Directory.CreateDirectory(Path.Combine(folder, "outbox", "sent"));
        Directory.CreateDirectory(Path.Combine(folder, "logs"));
        File.WriteAllText(Path.Combine(folder, "outbox", "pending", "e1.json"), "{}");
        // A .retry.json file sits beside e1.json, yet the summary expects one pending event, so
        // retry files are not counted as events.
        File.WriteAllText(Path.Combine(folder, "outbox", "pending", "e1.retry.json"), "{}");
        File.WriteAllText(Path.Combine(folder, "logs", "gateway-20240101.log"), "PID|1||12345^^^HOSP||DOE^JANE\napi_key=axg_secret_key\n");
        var gateway = new JsonObject
        {
            ["TenantId"] = "t1",
            ["OutboxPath"] = Path.Combine(folder, "outbox"),
            ["LogPath"] = Path.Combine(folder, "logs"),
            ["ApiKey"] = secrets[0],
            ["ServiceBusConnectionString"] = $"Endpoint=sb://ns/;SharedAccessKeyName=send;{secrets[1]}",
            ["BlobArchiveContainerUrl"] = $"https://account.blob.core.windows.net/archive?{secrets[2]}",
            ["RalnodexSftp"] = new JsonObject { ["Password"] = secrets[3] },
            ["ApiListeners"] = new JsonArray(new JsonObject { ["Name"] = "vendor", ["ApiKey"] = secrets[4] }),
            ["Listeners"] = new JsonArray(new JsonObject { ["Name"] = "adt", ["ServerCertificatePassword"] = secrets[5] }),
        };

        // waitFor is null because this command exits on its own instead of printing a startup
        // line.
        using var agent = await AgentProcess.StartAsync(gateway, waitFor: null, "--diagnostics", "--output", "bundle.zip");
        Assert.Equal(0, await agent.Process.WaitForExitAsync());

        using var bundle = ZipFile.OpenRead(Path.Combine(agent.WorkDirectory, "bundle.zip"));
        var entries = bundle.Entries.ToDictionary(entry => entry.FullName, entry => new StreamReader(entry.Open()).ReadToEnd());
        var summary = JsonNode.Parse(entries["summary.json"])!;
        Assert.Equal((1, 0), ((int)summary["outbox"]!["pending"]!, (int)summary["outbox"]!["sent"]!));
        Assert.Contains("[REDACTED]", entries["configuration.redacted.json"]);
        Assert.DoesNotContain(secrets, secret => entries["configuration.redacted.json"].Contains(secret));
        // The whole PID line becomes "[REDACTED]", and in "api_key=axg_secret_key" everything
        // after the key name, the '=' included, is replaced.
        Assert.Equal("[REDACTED]\napi_key[REDACTED]\n", entries["logs/gateway-20240101.log"]);
    }
}
