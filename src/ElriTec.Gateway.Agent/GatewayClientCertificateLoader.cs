/*
 * Finds the client certificate the gateway presents for mutual TLS, or returns null when none is
 * configured. A thumbprint lookup in the local machine's personal store wins over a PFX file path.
 * The certificate from either source goes through ValidateCertificate, which throws unless the
 * certificate has a private key, is inside its validity window right now, and either has no
 * enhanced key usage extension or lists client authentication. Thumbprints are normalized before
 * lookup and logging, so spaced or colon-separated input still matches.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent;

public sealed class GatewayClientCertificateLoader
{
    /// <summary>
    /// The client authentication purpose identifier, compared ordinally against each OID in the
    /// certificate's enhanced key usage extension.
    /// </summary>
    private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";
    private readonly IOptions<GatewayOptions> _options;
    private readonly ILogger<GatewayClientCertificateLoader> _logger;

    public GatewayClientCertificateLoader(
        IOptions<GatewayOptions> options,
        ILogger<GatewayClientCertificateLoader> logger)
    {
        _options = options;
        _logger = logger;
    }

    public X509Certificate2? Load()
    {
        var gateway = _options.Value;
        // When both a thumbprint and a path are set, the path is never read.
        if (!string.IsNullOrWhiteSpace(gateway.ClientCertificateThumbprint))
        {
            var fromStore = LoadFromStore(gateway.ClientCertificateThumbprint);
            // Any failed check throws InvalidOperationException out of Load, so Load returns a
            // checked certificate, returns null, or throws.
            ValidateCertificate(fromStore);
            _logger.LogInformation(
                "Gateway mTLS client certificate loaded from Windows certificate store. Thumbprint={Thumbprint}",
                NormalizeThumbprint(fromStore.Thumbprint));
            return fromStore;
        }

        if (!string.IsNullOrWhiteSpace(gateway.ClientCertificatePath))
        {
            // The key is not ephemeral, because the Windows TLS stack cannot use an ephemeral
            // private key for the client certificate handshake; without PersistKeySet it is still
            // removed from the machine key store when the certificate is released.
            var certificate = new X509Certificate2(
                gateway.ClientCertificatePath,
                gateway.ClientCertificatePassword,
                X509KeyStorageFlags.MachineKeySet);
            ValidateCertificate(certificate);
            _logger.LogInformation(
                "Gateway mTLS client certificate loaded from PFX path. Thumbprint={Thumbprint}",
                NormalizeThumbprint(certificate.Thumbprint));
            return certificate;
        }

        // Reached only when both the thumbprint and the path are null, empty or whitespace.
        _logger.LogInformation("Gateway mTLS client certificate is not configured.");
        return null;
    }

    private static X509Certificate2 LoadFromStore(string thumbprint)
    {
        // Removing spaces and colons lets a thumbprint pasted in a grouped form match the store's
        // plain hex form.
        var normalized = NormalizeThumbprint(thumbprint);
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // validOnly is false, so expired or untrusted certificates are still found here and
        // ValidateCertificate reports their date range with a clearer message.
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, normalized, validOnly: false);
        // The first match that has a private key is returned; a match without one is skipped, and
        // no usable match throws.
        return matches.OfType<X509Certificate2>().FirstOrDefault(certificate => certificate.HasPrivateKey)
            ?? throw new InvalidOperationException("Gateway client certificate was not found in LocalMachine\\My with an associated private key. Import the PFX for Local Machine, not Current User.");
    }

    private static void ValidateCertificate(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey)
        {
            throw new InvalidOperationException("Gateway client certificate must include a private key.");
        }

        var now = DateTimeOffset.UtcNow;
        if (now < certificate.NotBefore || now > certificate.NotAfter)
        {
            throw new InvalidOperationException(
                $"Gateway client certificate is outside its validity period. NotBefore={certificate.NotBefore:O}, NotAfter={certificate.NotAfter:O}.");
        }

        // Only the first EKU extension is checked, and a certificate without one passes because it
        // is not restricted to any purpose.
        var enhancedKeyUsage = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        if (enhancedKeyUsage is not null && !enhancedKeyUsage.EnhancedKeyUsages.OfType<System.Security.Cryptography.Oid>().Any(oid => string.Equals(oid.Value, ClientAuthenticationOid, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("Gateway client certificate EKU must allow Client Authentication.");
        }
    }

    /// <summary>
    /// For example, "ab cd:ef" becomes "ABCDEF".
    /// </summary>
    private static string NormalizeThumbprint(string value) =>
        value.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace(":", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
}
