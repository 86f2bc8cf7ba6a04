using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ElriTec.Gateway.Agent.Tests.Harness;

/// <summary>
/// Runs Debian's OpenSSH sshd (configured by tests/setup.sh) on a free loopback port: user gwsftp,
/// chrooted to /srv/elritec-sftp, which tests fill through the local file system.
/// </summary>
public sealed class SshdStub : IDisposable
{
    public const string ChrootDirectory = "/srv/elritec-sftp";
    public const string User = "gwsftp";
    public const string Password = "gwsftp-password";
    private readonly BackgroundProcess _process;

    private SshdStub(BackgroundProcess process, int port)
    {
        _process = process;
        Port = port;
        var publicKey = File.ReadAllText(Path.Combine(TestCertificates.EnvironmentDirectory, "ssh_host_ed25519_key.pub")).Split(' ')[1];
        HostKeySha256 = "SHA256:" + Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(publicKey))).TrimEnd('=');
    }

    public int Port { get; }

    /// <summary>The server's pinned host key, in the form OpenSSH prints it.</summary>
    public string HostKeySha256 { get; }

    public static string ClientKeyPath => Path.Combine(TestCertificates.EnvironmentDirectory, "sftp_client_key");

    public static async Task<SshdStub> StartAsync()
    {
        var port = Repo.FreePort();
        var process = BackgroundProcess.Start("/usr/sbin/sshd", ["-D", "-e", "-f", Path.Combine(TestCertificates.EnvironmentDirectory, "sshd_config"), "-p", port.ToString()]);
        await process.WaitForOutputAsync("Server listening");
        return new SshdStub(process, port);
    }

    /// <summary>A new remote folder ("/t...") with inbound, processing, archive and error inside, writable by gwsftp.</summary>
    public static string NewRemoteRoot()
    {
        var root = "/t" + Guid.NewGuid().ToString("N")[..10];
        foreach (var folder in new[] { "", "/inbound", "/processing", "/archive", "/error" })
        {
            Directory.CreateDirectory(Local(root + folder)).UnixFileMode = (UnixFileMode)0x1FF;
        }

        return root;
    }

    /// <summary>The local path of a remote path.</summary>
    public static string Local(string remotePath) => ChrootDirectory + remotePath;

    /// <summary>Puts a file into a remote folder, written long enough ago to count as stable.</summary>
    public static void Put(string remoteFolder, string name, byte[] content)
    {
        var path = Path.Combine(Local(remoteFolder), name);
        File.WriteAllBytes(path, content);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
    }

    public static string[] Files(string remoteFolder) => Directory.GetFiles(Local(remoteFolder)).Select(Path.GetFileName).Order().ToArray()!;

    /// <summary>An enabled SFTP folder for hospital H1 under the remote root, polled every 5 s.</summary>
    public JsonObject Folder(string name, string root, string payloadType, params string[] allowedTypes) => new()
    {
        ["Name"] = name, ["Enabled"] = true, ["HospitalId"] = "H1", ["Host"] = "127.0.0.1", ["Port"] = Port,
        ["Username"] = User, ["Password"] = Password, ["HostKeySha256"] = HostKeySha256,
        ["InboundPath"] = root + "/inbound", ["ProcessingPath"] = root + "/processing", ["ArchivePath"] = root + "/archive", ["ErrorPath"] = root + "/error",
        ["FilePatterns"] = new JsonArray("*.hl7", "*.x12", "*.pdf"), ["PayloadType"] = payloadType, ["CustomEventType"] = "ScannedDocument",
        ["AllowedMessageTypes"] = new JsonArray([.. allowedTypes.Select(type => JsonValue.Create(type))]),
        ["PollIntervalSeconds"] = 5, ["StableFileSeconds"] = 1, ["MaxFileBytes"] = 4096, ["MaxMessagesPerFile"] = 2,
    };

    public void Dispose() => _process.Dispose();
}
