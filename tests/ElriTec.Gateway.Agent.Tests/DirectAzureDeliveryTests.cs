/*
 * Integration tests of the direct Azure delivery modes: Service Bus, Blob Storage and both
 * together. Each test starts a CloudStub, a Service Bus stub and an Azurite stub, and StartAsync
 * points the agent at all three with the "hl7-events" entity and a 10 s try timeout before any
 * per-test changes. In Service Bus mode the agent first asks the cloud's
 * /gateway/delivery-authorization for a lease, so a refused lease leaves the event in pending.
 * Tests send ADT messages over MLLP and read the messages, blobs and metadata that arrive,
 * checking routing by hospital, the Ralnodex envelope and tracking message, blob naming, and what
 * a failed upload leaves queued.
 */
using System.Text.Json.Nodes;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;

namespace ElriTec.Gateway.Agent.Tests;

public sealed class DirectAzureDeliveryTests : IAsyncLifetime
{
    private CloudStub _cloud = null!;
    private ServiceBusStub _serviceBus = null!;
    private AzuriteStub _azurite = null!;

    public async Task InitializeAsync()
    {
        _cloud = await CloudStub.StartAsync();
        _serviceBus = await ServiceBusStub.StartAsync();
        _azurite = await AzuriteStub.StartAsync();
    }

    /// <summary>
    /// The Service Bus stub is disposed asynchronously; the other two stubs are disposed
    /// synchronously.
    /// </summary>
    public async Task DisposeAsync()
    {
        _cloud.Dispose();
        await _serviceBus.DisposeAsync();
        _azurite.Dispose();
    }

    private async Task<(AgentProcess Agent, int Port)> StartAsync(string deliveryMode, Action<JsonObject>? adjust = null)
    {
        var port = Repo.FreePort();
        var settings = AgentProcess.CloudSettings(_cloud, port);
        settings["DeliveryMode"] = deliveryMode;
        settings["ServiceBusConnectionString"] = _serviceBus.ConnectionString;
        settings["ServiceBusQueueOrTopicName"] = "hl7-events";
        settings["ServiceBusTryTimeoutSeconds"] = 10;
        adjust?.Invoke(settings);
        return (await AgentProcess.StartAsync(settings, "Gateway MLLP listener adt-feed started"), port);
    }

    [Fact]
    public async Task ServiceBusGetsTheEventOnceTheCloudGrantsTheDeliveryLease()
    {
        var (agent, port) = await StartAsync("AzureServiceBus");
        using var _ = agent;

        await MllpClient.SendAsync(port, MllpClient.Adt("SB-1"));

        // ReceiveAsync returns null when nothing arrives in time, as the refused-lease test relies
        // on.
        var message = await _serviceBus.ReceiveAsync("hl7-events");
        Assert.NotNull(message);
        var body = JsonNode.Parse(message.Body.ToString())!;
        // The Service Bus MessageId is the event id carried in the JSON body.
        Assert.Equal((MllpClient.Adt("SB-1"), message.MessageId), ((string)body["payload"]!, (string)body["eventId"]!));
        // Subject is the bare message type and CorrelationId the message control id.
        Assert.Equal(("ADT", "SB-1", "application/json"), (message.Subject, message.CorrelationId, message.ContentType));
        Assert.Equal(("t1", "H1", "ADT^A01", "adt-feed"), ((string)message.ApplicationProperties["tenantId"], (string)message.ApplicationProperties["hospitalId"],
            (string)message.ApplicationProperties["messageType"], (string)message.ApplicationProperties["listenerName"]));
        Assert.Equal(port, (int)message.ApplicationProperties["listenerPort"]);
        // The lease request names the mode, the Service Bus host, the entity and the full HL7
        // event type.
        var lease = (await _cloud.RequestsAsync("/gateway/delivery-authorization"))[0]!["body"]!;
        Assert.Equal(("AzureServiceBus", "127.0.0.1", "hl7-events", "ADT^A01"),
            ((string)lease["deliveryMode"]!, (string)lease["namespaceHost"]!, (string)lease["entityName"]!, (string)lease["eventType"]!));
    }

    [Fact]
    public async Task RefusedLeaseLeavesTheEventQueued()
    {
        await _cloud.SetAuthorizationAsync(authorized: false);
        var (agent, port) = await StartAsync("AzureServiceBus");
        using var _ = agent;

        await MllpClient.SendAsync(port, MllpClient.Adt("SB-2"));

        // The agent asks for the lease twice and is refused both times, and the event still sits
        // in pending.
        await _cloud.WaitForRequestsAsync("/gateway/delivery-authorization", 2);
        Assert.Single(agent.Events("pending"));
        Assert.Null(await _serviceBus.ReceiveAsync("hl7-events", seconds: 2));
    }

    [Theory]
    [InlineData("SingleEntity", "hl7-events")]
    [InlineData("Topic", "hl7-events")]
    [InlineData("QueuePerHospital", "t1-h1-adt-queue")]
    public async Task RoutingModeChoosesTheEntity(string routingMode, string entity)
    {
        var (agent, port) = await StartAsync("AzureServiceBus", settings =>
        {
            settings["ServiceBusRoutingMode"] = routingMode;
            settings["ServiceBusHospitalQueueNameFormat"] = "{tenantId}-{hospitalId}-adt-queue";
        });
        using var _ = agent;

        await MllpClient.SendAsync(port, MllpClient.Adt("ROUTE-1"));

        Assert.Equal("ROUTE-1", (await _serviceBus.ReceiveAsync(entity))?.CorrelationId);
    }

    [Fact]
    public async Task TwoHospitalsMessagesArrivingTogetherReachTheirQueuesOnTheFirstTry()
    {
        var secondPort = Repo.FreePort();
        var (agent, port) = await StartAsync("AzureServiceBus", settings =>
        {
            settings["ServiceBusRoutingMode"] = "QueuePerHospital";
            settings["ServiceBusHospitalQueueNameFormat"] = "{tenantId}-{hospitalId}-adt-queue";
            // One event per send batch, with two facilities and a second listener for H2, so the
            // two concurrent messages are sent separately to different hospital queues.
            settings["SendBatchSize"] = 1;
            settings["DeploymentModel"] = "MultiFacility";
            settings["Facilities"] = new JsonArray(new JsonObject { ["HospitalId"] = "H1", ["Name"] = "Main" }, new JsonObject { ["HospitalId"] = "H2", ["Name"] = "North" });
            var second = AgentProcess.Listener("adt-h2", secondPort);
            second["HospitalId"] = "H2";
            settings["Listeners"]!.AsArray().Add(second);
        });
        using var _ = agent;

        await Task.WhenAll(MllpClient.SendAsync(port, MllpClient.Adt("PAIR-1")), MllpClient.SendAsync(secondPort, MllpClient.Adt("PAIR-2")));

        Assert.Equal("PAIR-1", (await _serviceBus.ReceiveAsync("t1-h1-adt-queue"))?.CorrelationId);
        Assert.Equal("PAIR-2", (await _serviceBus.ReceiveAsync("t1-h2-adt-queue"))?.CorrelationId);
        await Repo.EventuallyAsync(() => agent.Events("sent").Length == 2);
        // No "Delivery of event" line may appear, so neither message failed or was retried.
        Assert.DoesNotContain("Delivery of event", agent.Output);
    }

    [Fact]
    public async Task RalnodexCompatibilitySendsTheEnvelopeAndATrackingMessage()
    {
        var (agent, port) = await StartAsync("AzureServiceBus", settings =>
        {
            settings["RalnodexCompatibilityMode"] = true;
            settings["ServiceBusTrackingTopicName"] = "tracking";
        });
        using var _ = agent;

        await MllpClient.SendAsync(port, MllpClient.Adt("RAL-1"));

        var raw = (await _serviceBus.ReceiveAsync("hl7-events"))!;
        var envelope = JsonNode.Parse(raw.Body.ToString())!;
        // The envelope splits the HL7 into the control id, trigger A01, patient id, message type
        // ADT and the raw text.
        Assert.Equal(("RAL-1", "A01", "RAL-1-MRN", "ADT", MllpClient.Adt("RAL-1")), ((string)envelope["messageId"]!, (string)envelope["triggerEvent"]!,
            (string)envelope["patientId"]!, (string)envelope["msgType"]!, (string)envelope["rawHL7"]!));
        var tracking = (await _serviceBus.ReceiveAsync("tracking"))!;
        // The tracking message id is the control id followed by ":INGESTION:RECEIVED", and it
        // shares the correlation id of the event message.
        Assert.Equal(("RAL-1:INGESTION:RECEIVED", "INGESTION.RECEIVED", raw.CorrelationId), (tracking.MessageId, tracking.Subject, tracking.CorrelationId));
        Assert.Equal(port, (int)JsonNode.Parse(tracking.Body.ToString())!["metadata"]!["inboundPort"]!);
    }

    [Fact]
    public async Task BlobStorageStoresEachEventAsOneJsonBlobWithItsMetadata()
    {
        var containerUrl = await _azurite.ContainerSasUrlAsync("archive");
        var (agent, port) = await StartAsync("AzureBlobStorage", settings =>
        {
            settings["BlobArchiveContainerUrl"] = containerUrl;
            // Backslashes and outer separators in the path are normalised: the blob name starts
            // "archive/hl7/".
            settings["BlobArchivePath"] = "\\archive\\hl7\\";
            // The non-ASCII facility becomes "CL-NICA" in the blob name, while its metadata value
            // is escaped and restored with UnescapeDataString.
            settings["Listeners"]![0]!["ExpectedSendingFacility"] = "CLÍNICA";
        });
        using var _ = agent;

        await MllpClient.SendAsync(port, MllpClient.Adt("BLOB-1", sendingFacility: "CLÍNICA"));

        var container = _azurite.Service.GetBlobContainerClient("archive");
        // Lists with the Metadata trait and waits until exactly one blob exists.
        var blob = await Repo.EventuallyAsync(async () => await container.GetBlobsAsync(new GetBlobsOptions { Traits = BlobTraits.Metadata }).ToListAsync() is [var item] ? item : null);
        // The name runs path/tenant/hospital/facility/message type with '^' as '-' and ends with
        // "-<controlId>-<eventId>.json".
        Assert.StartsWith("archive/hl7/t1/H1/CL-NICA/ADT-A01/", blob.Name);
        Assert.EndsWith("-BLOB-1-" + blob.Metadata["eventId"] + ".json", blob.Name);
        Assert.Equal(("BLOB-1", "EPIC", "CLÍNICA"), (blob.Metadata["messageControlId"], blob.Metadata["sendingApplication"], Uri.UnescapeDataString(blob.Metadata["sendingFacility"])));
        var stored = JsonNode.Parse((await container.GetBlobClient(blob.Name).DownloadContentAsync()).Value.Content.ToString())!;
        Assert.Equal(MllpClient.Adt("BLOB-1", sendingFacility: "CLÍNICA"), (string)stored["payload"]!);
        await Repo.EventuallyAsync(() => agent.Events("sent").Length == 1);
    }

    [Fact]
    public async Task FailingBlobLeavesTheEventQueued()
    {
        // A read-only SAS makes the upload fail, so after attempt 1 the event stays in pending.
        var readOnlyUrl = await _azurite.ContainerSasUrlAsync("locked", BlobContainerSasPermissions.Read);
        var (agent, port) = await StartAsync("AzureBlobStorage", settings => settings["BlobArchiveContainerUrl"] = readOnlyUrl);
        using var _ = agent;

        await MllpClient.SendAsync(port, MllpClient.Adt("BLOB-2"));

        await agent.Process.WaitForOutputAsync("Blob upload failed for event");
        await agent.Process.WaitForOutputAsync("stays queued after delivery attempt 1");
        Assert.Single(agent.Events("pending"));
    }

    [Fact]
    public async Task BothModesArchiveTheBlobAndNameItInTheServiceBusMessage()
    {
        var containerUrl = await _azurite.ContainerSasUrlAsync("both");
        var (agent, port) = await StartAsync("AzureServiceBusAndBlobStorage", settings => settings["BlobArchiveContainerUrl"] = containerUrl);
        using var _ = agent;

        await MllpClient.SendAsync(port, MllpClient.Adt("BOTH-1"));

        var message = (await _serviceBus.ReceiveAsync("hl7-events"))!;
        var blobUri = new Uri((string)message.ApplicationProperties["blobArchiveUri"]);
        // The URI path starts with the Azurite account and container, "/devstoreaccount1/both/";
        // the rest is the escaped blob name.
        var blobName = Uri.UnescapeDataString(blobUri.AbsolutePath["/devstoreaccount1/both/".Length..]);
        Assert.True(await _azurite.Service.GetBlobContainerClient("both").GetBlobClient(blobName).ExistsAsync());
        // The message body carries the same blob URI as the application property.
        Assert.Equal(blobUri.ToString(), (string)JsonNode.Parse(message.Body.ToString())!["blobArchiveUri"]!);
    }
}
