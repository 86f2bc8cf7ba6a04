/*
 * Starts local processes for the cloud endpoints, Service Bus, Azurite blob storage and sshd once
 * per test class, then drives the configurator window against them. Each test writes a settings
 * file to Env.ConfigPath, opens the form and clicks a button. It then checks the message box text
 * and the status label, and, where the delivery mode calls for it, the blob or queue message the
 * connection test should have written. The test class constructor and Dispose both stop the
 * service and delete the settings file, so every test starts with no configuration and a stopped
 * agent.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using Azure.Messaging.ServiceBus;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;

namespace ElriTec.Gateway.Configurator.Tests;

/// <summary>The stand-ins the connection test reaches: cloud, Service Bus, Azurite and sshd.</summary>
public sealed class StandIns : IDisposable
{
    /// <summary>
    /// Each Child constructor blocks until its ready text appears in the process output, so every
    /// process accepts connections by the end of this constructor. The node scripts receive the
    /// argument "0", and Child.Port reads their port back from their output.
    /// </summary>
    public StandIns()
    {
        Cloud = Child.Node("cloud/server.js", "listening on", "0");
        ServiceBus = Child.Node("servicebus/server.js", "listening on", "0");
        // Storage clients read a localhost URL path-style (account in the path) only on the emulator's ports 10000-10009.
        var blobPort = Enumerable.Range(10000, 10).First(port => !Listening(port));
        Azurite = new Child("node", $"{Env.Root}/stubs/node_modules/azurite/dist/src/blob/main.js --blobHost 127.0.0.1 --blobPort {blobPort} --cert {Env.TestEnvironment}/azurite.crt "
            + $"--key {Env.TestEnvironment}/azurite.key --inMemoryPersistence --skipApiVersionCheck --loose --disableTelemetry --silent", "successfully listens");
        // Azurite's published development account, not a secret of this product.
        // Mono checks an HTTPS host by name only, so Azurite is reached as localhost.
        Blobs = new BlobServiceClient(new Uri($"https://localhost:{blobPort}/devstoreaccount1"),
            new StorageSharedKeyCredential("devstoreaccount1", "Eby8djF68fZOymErkQaUDKoiSdiMVHT9EHtVF86pTJU9HHzoVc5UWYiRs5R4dw/L4HSREFDoq/CQRLkqfkJDOg=="));
        // The archive container must exist before ContainerSasUrl signs URLs for it and before the
        // tests count blobs in it.
        Blobs.GetBlobContainerClient("archive").CreateIfNotExists();
        SftpPort = Env.FreePort();
        // sshd's port is chosen up front because it is not parsed from output; -D keeps sshd in
        // the foreground so Child owns the process, and -e sends its log to stderr, where the
        // ready text is looked for.
        Sshd = new Child("/usr/sbin/sshd", $"-D -e -f {Env.TestEnvironment}/sshd_config -p {SftpPort}", "Server listening");
    }

    internal Child Cloud { get; }
    internal Child ServiceBus { get; }
    internal Child Azurite { get; }
    internal Child Sshd { get; }
    public BlobServiceClient Blobs { get; }
    public int SftpPort { get; }

    public string CloudUrl => $"http://127.0.0.1:{Cloud.Port}";

    /// <summary>
    /// Returns true if something accepts a loopback TCP connection on the port right now; a refused
    /// connect raises SocketException and yields false, and the using closes a successful
    /// connection at once.
    /// </summary>
    internal static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public string ServiceBusConnectionString => $"Endpoint=sb://127.0.0.1:{ServiceBus.Port};SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=SAS_KEY_VALUE;UseDevelopmentEmulator=true";

    /// <summary>
    /// Built anew on each read, so each profile gets a URL that is valid for one hour from that
    /// moment and allows only Create and Write on the archive container.
    /// </summary>
    public string ContainerSasUrl => Blobs.GetBlobContainerClient("archive").GenerateSasUri(BlobContainerSasPermissions.Create | BlobContainerSasPermissions.Write, DateTimeOffset.UtcNow.AddHours(1)).ToString();

    /// <summary>
    /// Blocks until the cloud script returns the requests it recorded for the path; callers search
    /// the reply as plain text.
    /// </summary>
    public string CloudRequests(string path) => new HttpClient().GetStringAsync($"{CloudUrl}/_stub/requests?path={path}").Result;

    public void Dispose()
    {
        foreach (var child in new[] { Cloud, ServiceBus, Azurite, Sshd })
        {
            child.Dispose();
        }
    }
}

/// <summary>
/// IClassFixture gives all tests here one shared StandIns, created before the first test and
/// disposed after the last.
/// </summary>
public sealed class ConnectionAndServiceTests : IClassFixture<StandIns>, IDisposable
{
    private readonly StandIns _standIns;

    public ConnectionAndServiceTests(StandIns standIns)
    {
        _standIns = standIns;
        File.Delete(Env.ConfigPath);
        ServiceControl("stop");
    }

    public void Dispose()
    {
        ServiceControl("stop");
        File.Delete(Env.ConfigPath);
    }

    private static string ServiceControl(string command)
    {
        // All output is read before WaitForExit, so sc.exe cannot stall on a full output pipe
        // while the test waits for it to exit.
        using var process = Process.Start(new ProcessStartInfo("sc.exe", command + " ElriTecGateway") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private GatewayOptions SftpProfile(string deliveryMode)
    {
        // A random root of ten hex characters per call keeps each profile's folders apart from
        // those of other tests on the shared SFTP tree.
        var root = "/t" + Guid.NewGuid().ToString("N").Substring(0, 10);
        foreach (var folder in new[] { "/inbound", "/processing", "/archive", "/error" })
        {
            Directory.CreateDirectory("/srv/elritec-sftp" + root + folder);
        }

        // The .pub line holds key type, base64 key and comment separated by spaces. The pin is the
        // SHA-256 of the decoded key, base64-encoded with its trailing '=' removed and prefixed
        // with SHA256:, the form OpenSSH prints.
        var hostKey = File.ReadAllText($"{Env.TestEnvironment}/ssh_host_ed25519_key.pub").Split(' ')[1];
        using var sha256 = SHA256.Create();
        var gateway = Env.Profile(_standIns.CloudUrl, _standIns.ServiceBusConnectionString, deliveryMode: deliveryMode,
            blobContainerUrl: GatewayDeliveryModes.UsesBlobStorage(deliveryMode) ? _standIns.ContainerSasUrl : "");
        gateway.SftpBulkFileListeners.Add(new SftpBulkFileListenerOptions
        {
            Name = "bulk", Enabled = true, HospitalId = "H1", Host = "127.0.0.1", Port = _standIns.SftpPort, Username = "gwsftp", Password = "gwsftp-password",
            HostKeySha256 = "SHA256:" + Convert.ToBase64String(sha256.ComputeHash(Convert.FromBase64String(hostKey))).TrimEnd('='),
            InboundPath = root + "/inbound", ProcessingPath = root + "/processing", ArchivePath = root + "/archive", ErrorPath = root + "/error",
            ExpectedSendingApplication = "EPIC", ExpectedSendingFacility = "ACME",
        });
        return gateway;
    }

    [Theory]
    [InlineData("AzureServiceBus", "Connection test passed. Azure Service Bus accepted the QA test message and SFTP bulk-file folders were reachable.")]
    [InlineData("AzureBlobStorage", "Connection test passed. Azure Blob Storage accepted the test file and SFTP bulk-file folders were reachable.")]
    [InlineData("AzureServiceBusAndBlobStorage", "Connection test passed. Azure Service Bus accepted the QA test message and Blob Storage accepted the test file and SFTP bulk-file folders were reachable.")]
    [InlineData("ElriTecCloud", "Connection test passed. Cloud gateway accepted the heartbeat and SFTP bulk-file folders were reachable.")]
    public void TestConnectionPassesAgainstTheStandIns(string deliveryMode, string expected)
    {
        // Blobs are counted before and after the click, so the check measures only this case's
        // upload and ignores blobs left by earlier theory cases.
        var testBlobs = new GetBlobsOptions { Prefix = "archive/hl7/connectivity-tests/" };
        var blobsBefore = _standIns.Blobs.GetBlobContainerClient("archive").GetBlobs(testBlobs).Count();
        Env.WriteSettings(Env.ConfigPath, SftpProfile(deliveryMode));
        using var window = Window.Open();
        window.Check("_sendQaServiceBusTestMessage", true);
        window.Type("_blobArchivePath", "\\archive\\hl7\\");

        window.Click("_testButton");

        Assert.Equal(expected, Window.Message());
        Assert.Equal("Connection test passed.", window.Status);
        // For example, AzureServiceBus must leave the count unchanged and AzureBlobStorage must
        // raise it by exactly one; comparing two booleans checks both directions.
        Assert.Equal(GatewayDeliveryModes.UsesBlobStorage(deliveryMode), _standIns.Blobs.GetBlobContainerClient("archive").GetBlobs(testBlobs).Count() == blobsBefore + 1);
        if (GatewayDeliveryModes.UsesServiceBus(deliveryMode))
        {
            var client = new ServiceBusClient(_standIns.ServiceBusConnectionString);
            var receiver = client.CreateReceiver("adt-events");
            // After 20 seconds without a message the receive yields null, and ?. turns that into a
            // failed assertion instead of an exception.
            Assert.Equal("ElriTecConnectivityTest", receiver.ReceiveMessageAsync(TimeSpan.FromSeconds(20)).Result?.Subject);
            client.DisposeAsync().AsTask().Wait();
            Assert.Contains("\"entityName\":\"adt-events\"", _standIns.CloudRequests("/gateway/delivery-authorization"));
        }
    }

    [Fact]
    public void TestConnectionReportsAStandInThatIsDown()
    {
        // Nothing listens on the port FreePort returned, so the heartbeat is refused and the
        // message must say so.
        Env.WriteSettings(Env.ConfigPath, Env.Profile($"http://127.0.0.1:{Env.FreePort()}", _standIns.ServiceBusConnectionString));
        using var window = Window.Open();

        window.Click("_testButton");

        Assert.Contains("refused", Window.Message(), StringComparison.OrdinalIgnoreCase);
        Assert.Equal("Connection test failed.", window.Status);
    }

    [Fact]
    public void ServiceButtonsStartStopAndRestartTheAgentThroughServiceControl()
    {
        // This port is the MLLP listener's port, so Listening(port) turns true only once the
        // started agent has really bound it.
        var port = Env.FreePort();
        Env.WriteSettings(Env.ConfigPath, Env.Profile(_standIns.CloudUrl, _standIns.ServiceBusConnectionString, port));
        using var window = Window.Open();
        Assert.Equal("Service stopped", window.Text("_serviceState"));

        window.Click("_startServiceButton");
        Env.Until(() => window.Text("_serviceState") == "Service running");
        Env.Until(() => StandIns.Listening(port));
        window.Click("_stopServiceButton");
        Env.Until(() => window.Text("_serviceState") == "Service stopped");
        Assert.False(StandIns.Listening(port));

        // Save and Connect needs editing enabled, because Click fails the test on a disabled
        // button.
        window.Click("_enableEditButton");
        window.Click("_saveAndConnectButton");
        Env.Until(() => window.Text("_serviceState") == "Service running");
        // The pid file identifies the running agent. After the restart it must hold a different
        // process; the file may be briefly absent during the restart, hence the File.Exists check.
        var firstRun = File.ReadAllText("/tmp/elritec-sc/ElriTecGateway.pid");
        window.Click("_restartServiceButton");
        Env.Until(() => File.Exists("/tmp/elritec-sc/ElriTecGateway.pid") && File.ReadAllText("/tmp/elritec-sc/ElriTecGateway.pid") != firstRun);
        window.Click("_checkStatusButton");
        Env.Until(() => window.Text("_serviceState") == "Service running");
        Env.Until(() => StandIns.Listening(port));
    }
}
