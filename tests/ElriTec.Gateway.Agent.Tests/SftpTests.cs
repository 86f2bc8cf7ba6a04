/*
 * Runs the agent as a separate process against a cloud stub and an SSH server stub. It checks SFTP
 * bulk-file intake, a per-folder Azure Service Bus destination, and the Ralnodex SFTP delivery
 * client. IAsyncLifetime starts fresh stubs before each test and disposes them afterwards.
 * StartAsync builds cloud settings on a free port, lets the test change the JSON, and returns once
 * the output shows the adt-feed listener started. Files are placed under fresh remote roots, and
 * results are read from the remote inbound, archive and error folders and from the agent's pending
 * and sent outbox folders.
 */
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent.Tests;

public sealed class SftpTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test, so neither field is null
    /// when a test uses it.
    /// </summary>
    private CloudStub _cloud = null!;
    private SshdStub _sshd = null!;

    public async Task InitializeAsync()
    {
        _cloud = await CloudStub.StartAsync();
        _sshd = await SshdStub.StartAsync();
    }

    public Task DisposeAsync()
    {
        _cloud.Dispose();
        _sshd.Dispose();
        return Task.CompletedTask;
    }

    private async Task<AgentProcess> StartAsync(Action<JsonObject> adjust)
    {
        var settings = AgentProcess.CloudSettings(_cloud, Repo.FreePort());
        adjust(settings);
        // Returns only after this log line appears; an agent that never prints it fails here
        // instead of in later assertions.
        return await AgentProcess.StartAsync(settings, "Gateway MLLP listener adt-feed started");
    }

    /// <summary>
    /// Reads both pending and sent because delivery to the cloud stub may or may not have happened
    /// yet. Sorting by control id makes comparisons independent of file order.
    /// </summary>
    private static HealthcareEvent[] Queued(AgentProcess agent)
        => [.. agent.Events("pending").Concat(agent.Events("sent")).Select(AgentProcess.ReadEvent).OrderBy(healthcareEvent => healthcareEvent.Metadata.MessageControlId)];

    [Fact]
    public async Task Hl7BatchFileGivesOneEventPerMessageAndBrokenFilesMoveToError()
    {
        var root = SshdStub.NewRemoteRoot();
        // Only batch.hl7 is valid. wrong-type.hl7 carries ORU, which the folder does not allow;
        // too-many.hl7 holds three messages; too-big.hl7 is padded with 5000 extra characters; and
        // notes.txt is expected to stay in inbound untouched.
        SshdStub.Put(root + "/inbound", "batch.hl7", Encoding.UTF8.GetBytes(MllpClient.Adt("S-1") + MllpClient.Adt("S-2", "ADT^A08")));
        SshdStub.Put(root + "/inbound", "wrong-type.hl7", Encoding.UTF8.GetBytes(MllpClient.Adt("S-3", "ORU^R01")));
        SshdStub.Put(root + "/inbound", "too-many.hl7", Encoding.UTF8.GetBytes(MllpClient.Adt("S-4") + MllpClient.Adt("S-5") + MllpClient.Adt("S-6")));
        SshdStub.Put(root + "/inbound", "too-big.hl7", Encoding.UTF8.GetBytes(MllpClient.Adt("S-7") + new string('x', 5000)));
        SshdStub.Put(root + "/inbound", "notes.txt", [1]);
        var folder = _sshd.Folder("bulk-feed", root, "HL7", "ADT");
        folder["ExpectedSendingApplication"] = "EPIC";
        folder["ExpectedSendingFacility"] = "ACME";
        using var agent = await StartAsync(settings => settings["SftpBulkFileListeners"] = new JsonArray(folder));

        // Polls until the one good file is archived and the three bad ones are in error. The
        // agent's output is passed for the failure message if the wait times out.
        await Repo.EventuallyAsync(() => SshdStub.Files(root + "/archive").Length == 1 && SshdStub.Files(root + "/error").Length == 3, because: () => agent.Output);

        Assert.Equal(["batch.hl7"], SshdStub.Files(root + "/archive"));
        Assert.Equal(["too-big.hl7", "too-many.hl7", "wrong-type.hl7"], SshdStub.Files(root + "/error"));
        Assert.Equal(["notes.txt"], SshdStub.Files(root + "/inbound"));
        var events = Queued(agent);
        Assert.Equal(["S-1", "S-2"], events.Select(healthcareEvent => healthcareEvent.Metadata.MessageControlId));
        // RemoteEndpoint combines the sftp scheme, the stub's host and port, and the file's full
        // remote path.
        Assert.Equal(($"sftp://127.0.0.1:{_sshd.Port}{root}/inbound/batch.hl7", "batch.hl7", "bulk-feed"),
            (events[0].Metadata.RemoteEndpoint, events[0].Metadata.FileName, events[0].Metadata.ListenerName));
    }

    [Fact]
    public async Task CustomDataAndX12FilesBecomeTheirEvents()
    {
        var documents = SshdStub.NewRemoteRoot();
        var claims = SshdStub.NewRemoteRoot();
        byte[] scan = [0x25, 0x50, 0x44, 0x46, 0x00, 0xFF];
        SshdStub.Put(documents + "/inbound", "scan.pdf", scan);
        // claims.x12 holds two 837 interchanges and should yield two events; remittance.x12 uses
        // 835, which the edi-feed folder does not allow, so it should land in error.
        SshdStub.Put(claims + "/inbound", "claims.x12", Encoding.UTF8.GetBytes(IntakeRuleTests.X12("000000011") + IntakeRuleTests.X12("000000012")));
        SshdStub.Put(claims + "/inbound", "remittance.x12", Encoding.UTF8.GetBytes(IntakeRuleTests.X12("000000013", "835")));
        var edi = _sshd.Folder("edi-feed", claims, "X12", "837");
        edi["ExpectedSendingApplication"] = "SENDERID";
        // Both folders are polled by the same agent. The CustomData folder sets no custom event
        // type here, and the test expects its events to carry ScannedDocument.
        using var agent = await StartAsync(settings => settings["SftpBulkFileListeners"] = new JsonArray(_sshd.Folder("documents", documents, "CustomData"), edi));

        await Repo.EventuallyAsync(() => SshdStub.Files(documents + "/archive").Length == 1 && SshdStub.Files(claims + "/archive").Length == 1
            && SshdStub.Files(claims + "/error").Length == 1, because: () => agent.Output);

        Assert.Equal(["remittance.x12"], SshdStub.Files(claims + "/error"));
        var events = Queued(agent);
        var document = Assert.Single(events, healthcareEvent => healthcareEvent.SourceType == "CustomData");
        Assert.Equal(("ScannedDocument", "base64"), (document.EventType, document.Metadata.PayloadEncoding));
        // The base64 payload must decode back to the exact bytes that were uploaded.
        Assert.Equal(scan, Convert.FromBase64String(document.Payload));
        Assert.Equal(["000000011", "000000012"], events.Where(healthcareEvent => healthcareEvent.SourceType == "X12").Select(healthcareEvent => healthcareEvent.Metadata.X12!.ControlNumber));
    }

    [Fact]
    public async Task ServerWithAnotherHostKeyIsRefusedAndNothingIsRead()
    {
        var root = SshdStub.NewRemoteRoot();
        SshdStub.Put(root + "/inbound", "batch.hl7", Encoding.UTF8.GetBytes(MllpClient.Adt("K-1")));
        var folder = _sshd.Folder("bulk-feed", root, "HL7");
        // Pins HostKeySha256 in the "SHA256:" plus unpadded base64 form, and the test expects the
        // stub's key to fail that check.
        folder["HostKeySha256"] = "SHA256:" + Convert.ToBase64String(new byte[32]).TrimEnd('=');
        using var agent = await StartAsync(settings => settings["SftpBulkFileListeners"] = new JsonArray(folder));

        await agent.Process.WaitForOutputAsync("SFTP bulk-file interface bulk-feed could not poll");
        Assert.Equal(["batch.hl7"], SshdStub.Files(root + "/inbound"));
        // An empty processing folder shows the file was never moved, so the poll stopped before
        // any file handling began.
        Assert.Empty(SshdStub.Files(root + "/processing"));
        Assert.Empty(Queued(agent));
    }

    [Fact]
    public async Task FolderWithItsOwnServiceBusDestinationSendsThere()
    {
        await using var primaryBus = await ServiceBusStub.StartAsync();
        await using var folderBus = await ServiceBusStub.StartAsync();
        var root = SshdStub.NewRemoteRoot();
        SshdStub.Put(root + "/inbound", "batch.hl7", Encoding.UTF8.GetBytes(MllpClient.Adt("OWN-1")));
        var folder = _sshd.Folder("bulk-feed", root, "HL7");
        // Turning off the default destination and giving the folder its own connection and topic
        // should route its events only to folderBus.
        folder["UseDefaultServiceBusDestination"] = false;
        folder["ServiceBusConnectionString"] = folderBus.ConnectionString;
        folder["ServiceBusQueueOrTopicName"] = "bulk-events";
        using var agent = await StartAsync(settings =>
        {
            settings["DeliveryMode"] = "AzureServiceBus";
            settings["ServiceBusConnectionString"] = primaryBus.ConnectionString;
            settings["ServiceBusQueueOrTopicName"] = "hl7-events";
            settings["SftpBulkFileListeners"] = new JsonArray(folder);
        });

        // CorrelationId carries the HL7 control id. The primary queue is then given one second to
        // prove it received nothing.
        Assert.Equal("OWN-1", (await folderBus.ReceiveAsync("bulk-events"))?.CorrelationId);
        Assert.Null(await primaryBus.ReceiveAsync("hl7-events", seconds: 1));
    }

    /// <summary>
    /// HospitalScopedPaths adds the hospital id as a subfolder under each destination. The BAR
    /// message matches both hl7 and billing, and the test expects billing, which has Priority 300
    /// against 250. An event that no route matches goes to InboundPath.
    /// </summary>
    private JsonObject Ralnodex(string root) => new()
    {
        ["Enabled"] = true, ["Host"] = "127.0.0.1", ["Port"] = _sshd.Port, ["Username"] = SshdStub.User, ["PrivateKeyPath"] = SshdStub.ClientKeyPath,
        ["HostKeySha256"] = _sshd.HostKeySha256, ["InboundPath"] = root + "/inbound", ["HospitalScopedPaths"] = true,
        ["Routes"] = new JsonArray(
            new JsonObject { ["Name"] = "hl7", ["Priority"] = 250, ["DestinationPath"] = root + "/hl7", ["PayloadTypes"] = new JsonArray("HL7"), ["EventTypes"] = new JsonArray("ADT", "BAR") },
            new JsonObject { ["Name"] = "billing", ["Priority"] = 300, ["DestinationPath"] = root + "/billing", ["ListenerNames"] = new JsonArray("bar-feed") },
            new JsonObject { ["Name"] = "x12", ["Priority"] = 500, ["DestinationPath"] = root + "/x12", ["PayloadTypes"] = new JsonArray("X12") }),
    };

    [Fact]
    public async Task RalnodexUploadsEachDeliveredEventUnderItsRouteOrTheInboundPath()
    {
        var root = SshdStub.NewRemoteRoot();
        int adtPort = Repo.FreePort(), barPort = Repo.FreePort(), oruPort = Repo.FreePort();
        using var agent = await StartAsync(settings =>
        {
            settings["DeploymentProfile"] = "ElritecCloud";
            settings["RalnodexSftp"] = Ralnodex(root);
            settings["Listeners"] = new JsonArray(AgentProcess.Listener("adt-feed", adtPort), AgentProcess.Listener("bar-feed", barPort, "BAR"), AgentProcess.Listener("oru-feed", oruPort, "ORU"));
        });

        await MllpClient.SendAsync(adtPort, MllpClient.Adt("RAL-ADT"));
        await MllpClient.SendAsync(barPort, MllpClient.Adt("RAL-BAR", "BAR^P01"));
        await MllpClient.SendAsync(oruPort, MllpClient.Adt("RAL-ORU", "ORU^R01"));

        await Repo.EventuallyAsync(() => agent.Events("sent").Length == 3, because: () => agent.Output);
        // ADT goes to the hl7 route and BAR to the billing route. ORU matches no route, so it
        // falls back to inbound, in every case under the H1 subfolder.
        foreach (var (folder, controlId) in new[] { ("/hl7/H1", "RAL-ADT"), ("/billing/H1", "RAL-BAR"), ("/inbound/H1", "RAL-ORU") })
        {
            var file = Assert.Single(Directory.GetFiles(SshdStub.Local(root + folder)));
            // Uploaded names take the form tenant-hospital-32 lowercase hex characters, with an
            // .hl7 extension.
            Assert.Matches(@"^t1-H1-[0-9a-f]{32}\.hl7$", Path.GetFileName(file));
            Assert.Contains("|" + controlId + "|", File.ReadAllText(file));
        }
    }

    [Fact]
    public async Task RalnodexQuarantinesAnUnroutedEventAndDoesNotUploadItTwice()
    {
        var root = SshdStub.NewRemoteRoot();
        // No routes are configured, so with QuarantineUnmatched set every event goes to
        // QuarantinePath. Password authentication is used here instead of a key file.
        var options = new GatewayOptions { RalnodexSftp = new RalnodexSftpDeliveryOptions
        {
            Host = "127.0.0.1", Port = _sshd.Port, Username = SshdStub.User, Password = SshdStub.Password, HostKeySha256 = _sshd.HostKeySha256,
            InboundPath = root + "/inbound", QuarantineUnmatched = true, QuarantinePath = root + "/error",
        } };
        var client = new RalnodexSftpDeliveryClient(Options.Create(options));
        var healthcareEvent = new HealthcareEvent("e1", "t 1", "H/2", "gw1", "HL7", "ADT", MllpClient.Adt("TWICE"),
            new HealthcareEventMetadata("EPIC", "ACME", "", "", "ADT^A01", "TWICE", "P", "2.5", "x", FileName: "in.HL7"), DateTimeOffset.UtcNow);

        Assert.True(await client.TrySendAsync(healthcareEvent, default));
        // The space in "t 1" and the slash in "H/2" each become "-" in the file name, the event id
        // e1 is used, and the extension is lowercase .hl7 even though FileName is in.HL7.
        var uploaded = SshdStub.Local(root + "/error/t-1-H-2-e1.hl7");
        Assert.Equal(MllpClient.Adt("TWICE"), File.ReadAllText(uploaded));
        // Overwriting the uploaded file locally makes any second upload visible.
        File.WriteAllText(uploaded, "already delivered");

        // The repeat send still reports success but leaves the existing file alone, and no second
        // file appears.
        Assert.True(await client.TrySendAsync(healthcareEvent, default));
        Assert.Equal("already delivered", File.ReadAllText(uploaded));
        Assert.Single(Directory.GetFiles(SshdStub.Local(root + "/error")));
    }
}
