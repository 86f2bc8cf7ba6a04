/*
 * Makes RSA certificates for the tests: Create builds a self-signed one or one signed by a given
 * issuer, and IssueFromTrustedCa uses the CA that tests/setup.sh left in EnvironmentDirectory.
 * WritePfx saves a certificate as a password-protected PFX in a new temp folder. CrlServer
 * publishes an empty revocation list signed by that CA, so certificates issued with its URL pass
 * online revocation checks.
 */
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ElriTec.Gateway.Agent.Tests.Harness;

/// <summary>Self-signed PFX files made for the test run.</summary>
public static class TestCertificates
{
    public const string Password = "test-pfx-password";
    /// <summary>
    /// The client certificate and its PFX file are made once, on the first read of ClientPfxPath,
    /// and that path is reused for the rest of the run.
    /// </summary>
    private static readonly Lazy<string> ClientPfx = new(() => WritePfx(Create("CN=gateway-test-client", "1.3.6.1.5.5.7.3.2")));

    /// <summary>
    /// The test CA that tests/setup.sh made and added to the system's trusted roots, with its key.
    /// </summary>
    public static string EnvironmentDirectory => Environment.GetEnvironmentVariable("ELRITEC_TEST_ENV") ?? "/tmp/elritec-test-env";

    /// <summary>
    /// Each read loads a new instance from the PEM files, which the caller must dispose.
    /// </summary>
    public static X509Certificate2 TrustedCa => X509Certificate2.CreateFromPemFile(
        Path.Combine(EnvironmentDirectory, "ca.crt"), Path.Combine(EnvironmentDirectory, "ca.key"));

    /// <summary>
    /// A certificate signed by the trusted test CA whose CRL distribution point is the given URL,
    /// so that online revocation checking can complete.
    /// </summary>
    public static X509Certificate2 IssueFromTrustedCa(string subject, string enhancedKeyUsageOid, string crlUrl)
    {
        using var ca = TrustedCa;
        // The CA key must be RSA, because Create signs with an RSA signature generator.
        using var caKey = ca.GetRSAPrivateKey()!;
        return Create(subject, enhancedKeyUsageOid, ca, caKey, crlUrl);
    }

    /// <summary>Serves the test CA's (empty) revocation list over loopback HTTP.</summary>
    public sealed class CrlServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public CrlServer()
        {
            var port = Repo.FreePort();
            Url = $"http://127.0.0.1:{port}/test-ca.crl";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            using var ca = TrustedCa;
            // Built once, with no entries, CRL number 1 and a next update 7 days ahead; every
            // request under the prefix gets these same bytes.
            var crl = new CertificateRevocationListBuilder().Build(ca, BigInteger.One, DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    // Serves one request at a time until Dispose closes the listener.
                    var context = await _listener.GetContextAsync();
                    await context.Response.OutputStream.WriteAsync(crl);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }

    /// <summary>A gateway client certificate whose EKU allows Client Authentication.</summary>
    public static string ClientPfxPath => ClientPfx.Value;

    public static X509Certificate2 Create(string subject, string enhancedKeyUsageOid, X509Certificate2? issuer = null, RSA? issuerKey = null, string? crlUrl = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(enhancedKeyUsageOid)], false));
        var subjectAlternativeName = new SubjectAlternativeNameBuilder();
        subjectAlternativeName.AddIpAddress(IPAddress.Loopback);
        subjectAlternativeName.AddDnsName("localhost");
        // The loopback address and localhost in the SAN let TLS host name checks pass for either
        // name.
        request.CertificateExtensions.Add(subjectAlternativeName.Build());
        if (crlUrl is not null)
        {
            request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([crlUrl]));
        }

        // Starting the validity a day back makes the certificate valid at once despite small clock
        // differences.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = DateTimeOffset.UtcNow.AddDays(30);
        if (issuer is null)
        {
            return request.CreateSelfSigned(notBefore, notAfter);
        }

        // An issued certificate gets a random 8-byte serial; Create returns it without a private
        // key, so the key is attached to a copy and the keyless one is disposed.
        using var signed = request.Create(issuer.SubjectName, X509SignatureGenerator.CreateForRSA(issuerKey!, RSASignaturePadding.Pkcs1),
            notBefore, notAfter, RandomNumberGenerator.GetBytes(8));
        return signed.CopyWithPrivateKey(key);
    }

    public static string WritePfx(X509Certificate2 certificate)
    {
        var path = Path.Combine(Repo.TempDirectory(), "certificate.pfx");
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, Password));
        return path;
    }
}
