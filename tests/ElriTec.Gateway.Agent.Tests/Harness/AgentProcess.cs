using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElriTec.Gateway.Agent.Tests.Harness;

/// <summary>
/// Starts the built agent as users start it: "dotnet ElriTec.Gateway.Agent.dll" in a working
/// folder whose appsettings.Production.json holds the Gateway settings.
/// </summary>
public sealed class AgentProcess : IDisposable
{
    private readonly BackgroundProcess _process;

    private AgentProcess(string workDirectory, BackgroundProcess process)
    {
        WorkDirectory = workDirectory;
        _process = process;
    }

    public static string AgentDll => Path.Combine(AppContext.BaseDirectory, "ElriTec.Gateway.Agent.dll");

    public string WorkDirectory { get; }

    public string OutboxPath => Path.Combine(WorkDirectory, "outbox");

    public string LogPath => Path.Combine(WorkDirectory, "logs");

    public string Output => _process.Output;

    public BackgroundProcess Process => _process;

    /// <summary>
    /// A valid ElriTecCloud gateway for hospital H1 with one MLLP listener for ADT from EPIC/ACME,
    /// delivering to the cloud stand-in with the test client certificate; retries are quick.
    /// </summary>
    public static JsonObject CloudSettings(CloudStub cloud, int mllpPort) => new()
    {
        ["TenantId"] = "t1",
        ["HospitalId"] = "H1",
        ["GatewayId"] = "gw1",
        ["DeliveryMode"] = "ElriTecCloud",
        ["ApiKey"] = "axg_test_key",
        ["ClientCertificatePath"] = TestCertificates.ClientPfxPath,
        ["ClientCertificatePassword"] = TestCertificates.Password,
        ["CloudEndpoint"] = $"{cloud.BaseUrl}/gateway/events",
        ["CloudHeartbeatEndpoint"] = $"{cloud.BaseUrl}/gateway/heartbeat",
        ["CloudActivityEndpoint"] = $"{cloud.BaseUrl}/gateway/activity",
        ["CloudDeliveryAuthorizationEndpoint"] = $"{cloud.BaseUrl}/gateway/delivery-authorization",
        ["MinimumFreeDiskSpaceBytes"] = 0,
        ["RetryBaseDelaySeconds"] = 1,
        ["RetryMaxDelaySeconds"] = 8,
        ["Listeners"] = new JsonArray(Listener("adt-feed", mllpPort)),
    };

    public static JsonObject Listener(string name, int port, string type = "ADT") => new()
    {
        ["Name"] = name,
        ["HospitalId"] = "H1",
        ["BindIp"] = "127.0.0.1",
        ["Port"] = port,
        ["AllowedMessageTypes"] = new JsonArray(type),
        ["ExpectedSendingApplication"] = "EPIC",
        ["ExpectedSendingFacility"] = "ACME",
    };

    /// <summary>
    /// Writes the settings (OutboxPath and LogPath default to folders of the working folder) and
    /// starts the agent; with waitFor, returns once the output shows that text.
    /// </summary>
    public static async Task<AgentProcess> StartAsync(JsonObject gateway, string? waitFor = "Application started", params string[] arguments)
    {
        var workDirectory = Repo.TempDirectory();
        gateway["OutboxPath"] ??= Path.Combine(workDirectory, "outbox");
        gateway["LogPath"] ??= Path.Combine(workDirectory, "logs");
        await File.WriteAllTextAsync(Path.Combine(workDirectory, "appsettings.Production.json"), new JsonObject { ["Gateway"] = gateway }.ToJsonString());
        var agent = new AgentProcess(workDirectory, BackgroundProcess.Start("dotnet", [AgentDll, .. arguments], workDirectory));
        if (waitFor is not null)
        {
            await agent._process.WaitForOutputAsync(waitFor);
        }

        return agent;
    }

    /// <summary>Event files (not retry companions) in an outbox folder such as "pending" or "sent".</summary>
    public string[] Events(string folder) => Directory.Exists(Path.Combine(OutboxPath, folder))
        ? OutboxFileEnumeration.EnumerateEvents(Path.Combine(OutboxPath, folder)).ToArray()
        : [];

    public static HealthcareEvent ReadEvent(string path)
        => JsonSerializer.Deserialize<HealthcareEvent>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    public void Dispose() => _process.Dispose();
}
