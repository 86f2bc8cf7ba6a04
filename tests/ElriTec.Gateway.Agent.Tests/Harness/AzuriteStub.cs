using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;

namespace ElriTec.Gateway.Agent.Tests.Harness;

/// <summary>
/// Runs npm azurite's Blob service over HTTPS on a free loopback port, with the certificate that
/// tests/setup.sh signed with the trusted test CA.
/// </summary>
public sealed class AzuriteStub : IDisposable
{
    // Azurite's published development account, not a secret of this product.
    private const string AccountName = "devstoreaccount1";
    private const string AccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    private readonly BackgroundProcess _process;

    private AzuriteStub(BackgroundProcess process, int port)
    {
        _process = process;
        Service = new BlobServiceClient(new Uri($"https://127.0.0.1:{port}/{AccountName}"), new StorageSharedKeyCredential(AccountName, AccountKey));
    }

    public BlobServiceClient Service { get; }

    public static async Task<AzuriteStub> StartAsync()
    {
        var port = Repo.FreePort();
        var environment = TestCertificates.EnvironmentDirectory;
        var process = BackgroundProcess.Start("node", [Path.Combine(Repo.Root, "stubs", "node_modules", "azurite", "dist", "src", "blob", "main.js"),
            "--blobHost", "127.0.0.1", "--blobPort", port.ToString(), "--cert", Path.Combine(environment, "azurite.crt"), "--key", Path.Combine(environment, "azurite.key"),
            "--inMemoryPersistence", "--skipApiVersionCheck", "--loose", "--disableTelemetry", "--silent"]);
        await process.WaitForOutputAsync("successfully listens");
        return new AzuriteStub(process, port);
    }

    /// <summary>Creates the container and returns its SAS URL with the given permissions.</summary>
    public async Task<string> ContainerSasUrlAsync(string container, BlobContainerSasPermissions permissions = BlobContainerSasPermissions.Create | BlobContainerSasPermissions.Write)
    {
        var client = Service.GetBlobContainerClient(container);
        await client.CreateIfNotExistsAsync();
        return client.GenerateSasUri(permissions, DateTimeOffset.UtcNow.AddHours(2)).ToString();
    }

    public void Dispose() => _process.Dispose();
}
