/*
 * Integration tests that start the gateway agent process with HTTP API listeners in its settings,
 * post bodies to them and check both the HTTP status and the event files left in the outbox's
 * pending folder. InitializeAsync starts a CloudStub whose /gateway/events path answers 503, so
 * accepted events stay in pending where the tests can count them. Each test reserves a free port,
 * builds listener objects with Endpoint, adjusts the agent settings through StartAsync and posts
 * with PostAsync. The shared HttpClient accepts any server certificate, while the HTTPS test uses
 * its own client so it can record the certificate it is served.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;

namespace ElriTec.Gateway.Agent.Tests;

public sealed class ApiListenerTests : IAsyncLifetime
{
    /// <summary>
    /// The callback returns true for every certificate; PostAsync sends through this client.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
    private CloudStub _cloud = null!;

    public async Task InitializeAsync()
    {
        _cloud = await CloudStub.StartAsync();
        await _cloud.FaultAsync("/gateway/events", 503);
    }

    public Task DisposeAsync()
    {
        _cloud.Dispose();
        _http.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gives every listener the key "vendor-key" and a 4096-byte request limit, which
    /// RefusedRequestsQueueNothing exceeds with 5000 extra characters; when no allowedTypes are
    /// passed, AllowedMessageTypes is an empty array.
    /// </summary>
    private static JsonObject Endpoint(string name, int port, string path, string payloadType, params string[] allowedTypes) => new()
    {
        ["Name"] = name, ["Enabled"] = true, ["HospitalId"] = "H1", ["BindIp"] = "127.0.0.1", ["Port"] = port, ["Path"] = path,
        ["ApiKey"] = "vendor-key", ["PayloadType"] = payloadType, ["CustomEventType"] = "VendorJson", ["MaxRequestBytes"] = 4096,
        ["AllowedMessageTypes"] = new JsonArray([.. allowedTypes.Select(type => JsonValue.Create(type))]), ["RequireHttps"] = false,
    };

    /// <summary>
    /// CloudSettings supplies the base agent settings pointed at the stub, with an MLLP listener on
    /// another free port; adjust edits them before start, and start waits for output containing
    /// "Gateway API listener".
    /// </summary>
    private async Task<AgentProcess> StartAsync(Action<JsonObject> adjust)
    {
        var settings = AgentProcess.CloudSettings(_cloud, Repo.FreePort());
        adjust(settings);
        return await AgentProcess.StartAsync(settings, "Gateway API listener");
    }

    /// <summary>
    /// The key defaults to the Endpoint key, null leaves the x-api-key header off, and host, when
    /// given, replaces the Host header sent.
    /// </summary>
    private Task<HttpResponseMessage> PostAsync(string url, string body, string? key = "vendor-key", string? host = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "text/plain"), Headers = { Host = host } };
        if (key is not null)
        {
            request.Headers.Add("x-api-key", key);
        }

        return _http.SendAsync(request);
    }

    [Fact]
    public async Task PostsAreQueuedAsTheirListenersPayloadTypeSaysBeforeTheAnswer()
    {
        var port = Repo.FreePort();
        // All three listeners share one port and differ only by path, so the path picks the
        // listener and with it the payload type.
        using var agent = await StartAsync(settings => settings["ApiListeners"] = new JsonArray(
            Endpoint("hl7-api", port, "/api/v1/hl7", "HL7", "ADT"), Endpoint("x12-api", port, "/api/v1/x12", "X12", "837"), Endpoint("json-api", port, "/api/v1/json", "CustomData")));
        var url = $"http://127.0.0.1:{port}/api/v1";

        // One body holds two ADT messages; the 202 answer lists one event id per message, and
        // those ids must equal the pending file names.
        var hl7 = await PostAsync(url + "/hl7", MllpClient.Adt("API-1") + MllpClient.Adt("API-2"));
        Assert.Equal(HttpStatusCode.Accepted, hl7.StatusCode);
        var eventIds = (await hl7.Content.ReadFromJsonAsync<JsonObject>())!["eventIds"]!.AsArray().Select(id => (string)id!).ToArray();
        Assert.Equal(eventIds.Order(), agent.Events("pending").Select(Path.GetFileNameWithoutExtension).Order());
        Assert.Equal(HttpStatusCode.Accepted, (await PostAsync(url + "/x12", IntakeRuleTests.X12("000000021"))).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await PostAsync(url + "/json", "{\"reading\":42}")).StatusCode);

        var events = agent.Events("pending").Select(AgentProcess.ReadEvent).ToArray();
        // Four events in all: two HL7 from the single post, one X12 and one CustomData; the JSON
        // listener has no allowed-type list and accepts the body.
        Assert.Equal(["CustomData", "HL7", "HL7", "X12"], events.Select(healthcareEvent => healthcareEvent.SourceType).Order());
        var custom = events.Single(healthcareEvent => healthcareEvent.SourceType == "CustomData");
        // EventType comes from the listener's CustomEventType, and the payload is kept
        // base64-encoded.
        Assert.Equal(("VendorJson", "{\"reading\":42}", "json-api", "127.0.0.1"),
            (custom.EventType, Encoding.UTF8.GetString(Convert.FromBase64String(custom.Payload)), custom.Metadata.ListenerName, custom.Metadata.SenderIp));
    }

    [Fact]
    public async Task EachPostReachesTheListenerWhoseSocketTookItWhateverItsHostHeader()
    {
        var port = Repo.FreePort();
        var second = Endpoint("second-api", port, "/hl7", "HL7");
        (second["BindIp"], second["ApiKey"]) = ("127.0.0.2", "second-key");
        using var agent = await StartAsync(settings => settings["ApiListeners"] = new JsonArray(Endpoint("first-api", port, "/hl7", "HL7"), second));

        // The Host header names neither listener, yet the post is accepted by first-api because
        // the local address that took the connection decides the listener.
        Assert.Equal(HttpStatusCode.Accepted, (await PostAsync($"http://127.0.0.1:{port}/hl7", MllpClient.Adt("HOST-1"), host: "gateway.example")).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await PostAsync($"http://127.0.0.2:{port}/hl7", MllpClient.Adt("HOST-2"), "second-key")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync($"http://127.0.0.2:{port}/hl7", MllpClient.Adt("HOST-3"))).StatusCode);
        Assert.Equal(["first-api", "second-api"], agent.Events("pending").Select(path => AgentProcess.ReadEvent(path).Metadata.ListenerName).Order());
    }

    [Fact]
    public async Task RefusedRequestsQueueNothing()
    {
        var port = Repo.FreePort();
        var restricted = Endpoint("restricted-api", port, "/restricted", "HL7");
        restricted["AllowedSenderIpRanges"] = new JsonArray("10.9.9.0/24");
        using var agent = await StartAsync(settings => settings["ApiListeners"] = new JsonArray(Endpoint("hl7-api", port, "/hl7", "HL7", "ADT"), restricted));
        var url = $"http://127.0.0.1:{port}";

        // Each refusal has its own status: missing or one-letter-wrong key 401, sender IP 403,
        // body over MaxRequestBytes 413, and a message type outside the allowed list 400 with a
        // reason in the body.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(url + "/hl7", MllpClient.Adt("R-1"), key: null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(url + "/hl7", MllpClient.Adt("R-2"), key: "vendor-kez")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(url + "/restricted", MllpClient.Adt("R-3"))).StatusCode);
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await PostAsync(url + "/hl7", MllpClient.Adt("R-4") + new string('x', 5000))).StatusCode);
        var refused = await PostAsync(url + "/hl7", MllpClient.Adt("R-5", "ORU^R01"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("HL7 message type 'ORU^R01' is not allowed", await refused.Content.ReadAsStringAsync());
        // None of the five refused posts may leave an event behind.
        Assert.Empty(agent.Events("pending"));
    }

    [Fact]
    public async Task StorageFailureAsksTheClientToRetry()
    {
        var port = Repo.FreePort();
        using var agent = await StartAsync(settings =>
        {
            // 1099511627776 bytes is 1 TiB (2^40), a free-space minimum the test expects the disk
            // not to meet, so storing fails and the listener answers 503 with Retry-After 60
            // seconds.
            settings["MinimumFreeDiskSpaceBytes"] = 1099511627776;
            settings["ApiListeners"] = new JsonArray(Endpoint("hl7-api", port, "/hl7", "HL7"));
        });

        var response = await PostAsync($"http://127.0.0.1:{port}/hl7", MllpClient.Adt("FULL-1"));

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal(TimeSpan.FromSeconds(60), response.Headers.RetryAfter?.Delta);
    }

    [Fact]
    public async Task HttpsListenerServesItsPfxCertificate()
    {
        var port = Repo.FreePort();
        // The second argument is the standard TLS server-authentication usage OID.
        using var certificate = TestCertificates.Create("CN=localhost", "1.3.6.1.5.5.7.3.1");
        var endpoint = Endpoint("secure-api", port, "/api/v1/events", "HL7");
        endpoint["RequireHttps"] = true;
        endpoint["ServerCertificatePath"] = TestCertificates.WritePfx(certificate);
        endpoint["ServerCertificatePassword"] = TestCertificates.Password;
        using var agent = await StartAsync(settings => settings["ApiListeners"] = new JsonArray(endpoint));
        string? presented = null;
        // The callback records the thumbprint it is served and accepts as long as some certificate
        // was presented.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, served, _, _) => (presented = served?.Thumbprint) is not null });

        var response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Post, $"https://127.0.0.1:{port}/api/v1/events")
        {
            Content = new StringContent(MllpClient.Adt("TLS-API")),
            Headers = { { "x-api-key", "vendor-key" } },
        });

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        // The served certificate must be the one written to the PFX file named in
        // ServerCertificatePath.
        Assert.Equal(certificate.Thumbprint, presented);
        Assert.Single(agent.Events("pending"));
    }
}
