/*
 * Runs the agent process against a cloud stub and drives it over MLLP, HTTP and TLS to check
 * startup validation, acknowledgements, queuing, duplicate handling, the sender allowlist and
 * certificates. CloudSettings supplies the cloud connection and listeners on a given port, and
 * tests change the first Listeners entry to reconfigure adt-feed. Outcomes are read from the
 * acknowledgement text, the agent's pending and sent outbox files, its console output, and the
 * requests the cloud stub records. Faulting /gateway/events with 503 keeps delivered events in
 * pending so they can be inspected.
 */
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace ElriTec.Gateway.Agent.Tests;

public sealed class StartAndMllpTests : IAsyncLifetime
{
    private CloudStub _cloud = null!;

    public async Task InitializeAsync() => _cloud = await CloudStub.StartAsync();

    public Task DisposeAsync()
    {
        _cloud.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ValidSettingsStartEveryService()
    {
        var apiPort = Repo.FreePort();
        var settings = AgentProcess.CloudSettings(_cloud, Repo.FreePort());
        settings["ApiListeners"] = new JsonArray(new JsonObject
        {
            ["Name"] = "vendor-api", ["Enabled"] = true, ["HospitalId"] = "H1", ["BindIp"] = "127.0.0.1", ["Port"] = apiPort,
            ["ApiKey"] = "vendor-key", ["RequireHttps"] = false,
        });
        using var agent = await AgentProcess.StartAsync(settings, "Gateway API listener vendor-api started");

        await agent.Process.WaitForOutputAsync("Gateway MLLP listener adt-feed started on 127.0.0.1");
        await agent.Process.WaitForOutputAsync("Gateway outbox sender started");
        // A started agent is expected to call both the heartbeat and entitlement endpoints on its
        // own.
        await _cloud.WaitForRequestsAsync("/gateway/heartbeat");
        await _cloud.WaitForRequestsAsync("/gateway/entitlement");
        using var http = new HttpClient();
        // A POST without the configured API key must get 401 back, which shows the API listener is
        // up and enforcing its key.
        Assert.Equal(401, (int)(await http.PostAsync($"http://127.0.0.1:{apiPort}/api/v1/events", new StringContent("x"))).StatusCode);
    }

    [Theory]
    [InlineData("no interface", "At least one MLLP, SFTP, or API interface is required.")]
    [InlineData("shared port", "Each listener BindIp and port combination must be unique.")]
    public async Task InvalidSettingsStopTheStartWithTheValidationMessage(string problem, string message)
    {
        var port = Repo.FreePort();
        var settings = AgentProcess.CloudSettings(_cloud, port);
        // An empty Listeners array leaves no interface at all. Two listeners on the same port
        // break the unique BindIp and port rule.
        settings["Listeners"] = problem == "no interface"
            ? new JsonArray()
            : new JsonArray(AgentProcess.Listener("adt-feed", port), AgentProcess.Listener("oru-feed", port, "ORU"));
        // With waitFor null there is no start line to wait for. The process must exit with a
        // non-zero code and print the validation message.
        using var agent = await AgentProcess.StartAsync(settings, waitFor: null);

        Assert.NotEqual(0, await agent.Process.WaitForExitAsync());
        Assert.Contains(message, agent.Output);
    }

    [Fact]
    public async Task MllpMessageIsQueuedThenAcknowledged()
    {
        var port = Repo.FreePort();
        var settings = AgentProcess.CloudSettings(_cloud, port);
        // The 503 fault keeps the event in pending, yet the sender still gets AA, because
        // acknowledgement depends on queuing and not on delivery to the cloud.
        await _cloud.FaultAsync("/gateway/events", 503);
        using var agent = await AgentProcess.StartAsync(settings, "Gateway MLLP listener adt-feed started");

        var acknowledgement = await MllpClient.SendAsync(port, MllpClient.Adt("CTRL-1"));

        Assert.Contains("MSA|AA|CTRL-1", acknowledgement);
        var queued = AgentProcess.ReadEvent(Assert.Single(agent.Events("pending")));
        // The queued payload is the received message unchanged, and SenderIp is the client's
        // loopback address.
        Assert.Equal((MllpClient.Adt("CTRL-1"), "ADT", "ADT^A01"), (queued.Payload, queued.EventType, queued.Metadata.MessageType));
        Assert.Equal(("t1", "H1", "adt-feed", "127.0.0.1"), (queued.TenantId, queued.HospitalId, queued.Metadata.ListenerName, queued.Metadata.SenderIp));
    }

    [Theory]
    [InlineData("ORU^R01", "EPIC", "HL7 message type 'ORU^R01' is not allowed")]
    [InlineData("ADT^A01", "CERNER", "MSH-3 sending application 'CERNER' does not match")]
    public async Task MessageBreakingTheListenerRulesIsRefusedAndNothingIsQueued(string messageType, string sendingApplication, string reason)
    {
        var port = Repo.FreePort();
        using var agent = await AgentProcess.StartAsync(AgentProcess.CloudSettings(_cloud, port), "Gateway MLLP listener adt-feed started");

        var acknowledgement = await MllpClient.SendAsync(port, MllpClient.Adt("CTRL-2", messageType, sendingApplication));

        // The acknowledgement swaps sender and receiver: GATEWAY and H1 go first, followed by the
        // sending application the message used and its facility ACME.
        Assert.StartsWith("MSH|^~\\&|GATEWAY|H1|" + sendingApplication + "|ACME|", acknowledgement);
        // The reason text in MSA has ^ escaped as \S\, so ORU^R01 appears as ORU\S\R01.
        Assert.Contains("MSA|AE|CTRL-2|" + reason.Replace("^", "\\S\\"), acknowledgement);
        Assert.Empty(agent.Events("pending"));
        Assert.Empty(agent.Events("sent"));
    }

    [Fact]
    public async Task StorageBelowTheFreeSpaceFloorIsRefusedForRetry()
    {
        var port = Repo.FreePort();
        var settings = AgentProcess.CloudSettings(_cloud, port);
        // 1099511627776 is 2^40 bytes (1 TiB), a floor meant to be above the free space on the
        // test machine, so the outbox refuses to store the message.
        settings["MinimumFreeDiskSpaceBytes"] = 1099511627776;
        using var agent = await AgentProcess.StartAsync(settings, "Gateway MLLP listener adt-feed started");

        // The refusal is an AE with retry wording rather than a dropped connection, and nothing
        // reaches pending.
        Assert.Contains("MSA|AE|CTRL-3|Gateway durable storage unavailable; retry later.", await MllpClient.SendAsync(port, MllpClient.Adt("CTRL-3")));
        Assert.Empty(agent.Events("pending"));
    }

    [Fact]
    public async Task BatchGivesOneEventPerMessage()
    {
        var port = Repo.FreePort();
        await _cloud.FaultAsync("/gateway/events", 503);
        using var agent = await AgentProcess.StartAsync(AgentProcess.CloudSettings(_cloud, port), "Gateway MLLP listener adt-feed started");
        // An FHS and BHS envelope wraps three messages. The single acknowledgement carries the
        // first control id, B-1, while each message becomes its own pending event.
        var batch = "FHS|^~\\&|EPIC\rBHS|^~\\&|EPIC\r" + MllpClient.Adt("B-1") + MllpClient.Adt("B-2", "ADT^A08") + MllpClient.Adt("B-3") + "BTS|3\rFTS|1\r";

        Assert.Contains("MSA|AA|B-1", await MllpClient.SendAsync(port, batch));
        var controlIds = agent.Events("pending").Select(path => AgentProcess.ReadEvent(path).Metadata.MessageControlId).Order();
        Assert.Equal(["B-1", "B-2", "B-3"], controlIds);
    }

    [Fact]
    public async Task RepeatedMessageIsAcknowledgedAndRecordedAsDuplicate()
    {
        var port = Repo.FreePort();
        using var agent = await AgentProcess.StartAsync(AgentProcess.CloudSettings(_cloud, port), "Gateway MLLP listener adt-feed started");

        Assert.Contains("MSA|AA|DUP-1", await MllpClient.SendAsync(port, MllpClient.Adt("DUP-1")));
        // Waiting for the first delivery ensures the second send meets an id that has already been
        // sent rather than one still pending.
        await _cloud.WaitForRequestsAsync("/gateway/events");
        Assert.Contains("MSA|AA|DUP-1", await MllpClient.SendAsync(port, MllpClient.Adt("DUP-1")));

        // The repeat is still acknowledged with AA but should appear in an activity batch as
        // "duplicate" and non-billable. The events endpoint must have received exactly one
        // request.
        await Repo.EventuallyAsync(() => _cloud.RequestsAsync("/gateway/activity/batch").Result
            .SelectMany(request => request!["body"]!["activities"]!.AsArray())
            .Any(activity => (string?)activity!["activityStatus"] == "duplicate" && (bool?)activity["billable"] == false));
        Assert.Single(await _cloud.RequestsAsync("/gateway/events"));
    }

    [Fact]
    public async Task SenderOutsideTheAllowlistIsRefused()
    {
        var port = Repo.FreePort();
        var settings = AgentProcess.CloudSettings(_cloud, port);
        settings["Listeners"]![0]!["AllowedSenderIpRanges"] = new JsonArray("10.9.9.0/24");
        using var agent = await AgentProcess.StartAsync(settings, "Gateway MLLP listener adt-feed started");

        Assert.Null(await MllpClient.SendAsync(port, MllpClient.Adt("CTRL-4")));
        await agent.Process.WaitForOutputAsync("Rejected MLLP connection from unauthorized sender 127.0.0.1");
        Assert.Empty(agent.Events("pending"));
    }

    [Fact]
    public async Task TlsListenerServesItsPfxCertificate()
    {
        var port = Repo.FreePort();
        var settings = AgentProcess.CloudSettings(_cloud, port);
        // OID 1.3.6.1.5.5.7.3.1 is the server authentication extended key usage.
        using var serverCertificate = TestCertificates.Create("CN=localhost", "1.3.6.1.5.5.7.3.1");
        settings["Listeners"]![0]!["RequireTls"] = true;
        settings["Listeners"]![0]!["ServerCertificatePath"] = TestCertificates.WritePfx(serverCertificate);
        settings["Listeners"]![0]!["ServerCertificatePassword"] = TestCertificates.Password;
        using var agent = await AgentProcess.StartAsync(settings, "Gateway MLLP listener adt-feed started");
        string? presented = null;

        var acknowledgement = await MllpClient.SendAsync(port, MllpClient.Adt("TLS-1"), async stream =>
        {
            // The callback records the server certificate's SHA-1 hash and accepts any certificate
            // that is present. The hash is then compared with Thumbprint to prove the configured
            // PFX was the one served.
            var tls = new SslStream(stream, false, (_, certificate, _, _) => (presented = certificate?.GetCertHashString()) is not null);
            await tls.AuthenticateAsClientAsync("localhost");
            return tls;
        });

        Assert.Contains("MSA|AA|TLS-1", acknowledgement);
        Assert.Equal(serverCertificate.Thumbprint, presented);
    }

    [Fact]
    public async Task MutualTlsListenerAcceptsOnlyAnAllowedClientCertificate()
    {
        var port = Repo.FreePort();
        var settings = AgentProcess.CloudSettings(_cloud, port);
        using var serverCertificate = TestCertificates.Create("CN=localhost", "1.3.6.1.5.5.7.3.1");
        using var revocationList = new TestCertificates.CrlServer();
        // Both client certificates come from the same trusted issuer and carry client
        // authentication usage (1.3.6.1.5.5.7.3.2), so only the thumbprint allowlist tells them
        // apart.
        using var allowedClient = TestCertificates.IssueFromTrustedCa("CN=ehr-allowed", "1.3.6.1.5.5.7.3.2", revocationList.Url);
        using var otherClient = TestCertificates.IssueFromTrustedCa("CN=ehr-other", "1.3.6.1.5.5.7.3.2", revocationList.Url);
        var listener = settings["Listeners"]![0]!;
        listener["RequireTls"] = true;
        listener["RequireClientCertificate"] = true;
        listener["ServerCertificatePath"] = TestCertificates.WritePfx(serverCertificate);
        listener["ServerCertificatePassword"] = TestCertificates.Password;
        // The allowed thumbprint is given in lowercase, and the test expects it to match anyway.
        listener["AllowedClientCertificateThumbprints"] = new JsonArray(allowedClient.Thumbprint.ToLowerInvariant());
        using var agent = await AgentProcess.StartAsync(settings, "Gateway MLLP listener adt-feed started");

        Func<Stream, Task<Stream>> PresentCertificate(X509Certificate2 client) => async stream =>
        {
            // Any server certificate is accepted here because this test checks only how the
            // listener treats client certificates.
            var tls = new SslStream(stream, false, (_, _, _, _) => true);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "localhost",
                ClientCertificates = [client],
            });
            return tls;
        };

        Assert.Contains("MSA|AA|MTLS-1", await MllpClient.SendAsync(port, MllpClient.Adt("MTLS-1"), PresentCertificate(allowedClient)));
        // The other client's connection is closed without an acknowledgement, so only MTLS-1 is
        // expected in the outbox.
        Assert.Null(await MllpClient.SendAsync(port, MllpClient.Adt("MTLS-2"), PresentCertificate(otherClient)));
        Assert.Equal(["MTLS-1"], agent.Events("pending").Concat(agent.Events("sent")).Select(path => AgentProcess.ReadEvent(path).Metadata.MessageControlId));
    }
}
