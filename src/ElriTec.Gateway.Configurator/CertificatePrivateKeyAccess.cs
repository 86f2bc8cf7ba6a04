/*
 * Finds a certificate with a private key in the local machine personal store by thumbprint, finds
 * the file that holds its RSA private key, and adds a rule to that file's access list that lets
 * the LocalSystem account read it. LoadAndGrantLocalSystemRead does the lookup and the access
 * change. It relies on PrivateKeyPath to turn the key's provider, CNG or the older CSP, into a
 * file under the common application data folder. The caller receives the open certificate and owns
 * its disposal.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace ElriTec.Gateway.Configurator;

internal static class CertificatePrivateKeyAccess
{
    public static X509Certificate2 LoadAndGrantLocalSystemRead(string thumbprint)
    {
        // Strips spaces and colons and upper-cases, so a pasted "ab:cd 12" becomes "ABCD12" and
        // still matches the stored hex thumbprint.
        var normalized = thumbprint.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace(":", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // validOnly is false, so certificates that are expired or whose chain does not validate
        // are still found. Only matches that carry a private key qualify, and the first one is
        // used.
        var certificate = store.Certificates
            .Find(X509FindType.FindByThumbprint, normalized, false)
            .OfType<X509Certificate2>()
            .FirstOrDefault(candidate => candidate.HasPrivateKey)
            ?? throw new InvalidOperationException("Gateway client certificate was not found in LocalMachine\\My with an associated private key. Import the PFX for Local Machine, not Current User.");

        var keyPath = PrivateKeyPath(certificate);
        if (!File.Exists(keyPath))
        {
            // The certificate is disposed here because the caller never receives it when this path
            // throws.
            certificate.Dispose();
            throw new InvalidOperationException($"The gateway certificate private-key file was not found at '{keyPath}'. Re-import the PFX into LocalMachine\\My.");
        }

        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var info = new FileInfo(keyPath);
        var security = info.GetAccessControl(AccessControlSections.Access);
        // AddAccessRule merges with the existing rules rather than replacing them, so other
        // accounts keep their access. Nothing reaches the file until SetAccessControl writes it
        // back.
        security.AddAccessRule(new FileSystemAccessRule(
            localSystem,
            FileSystemRights.Read,
            InheritanceFlags.None,
            PropagationFlags.None,
            AccessControlType.Allow));
        info.SetAccessControl(security);
        return certificate;
    }

    private static string PrivateKeyPath(X509Certificate2 certificate)
    {
        using var rsa = certificate.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("Gateway client certificate private key is not an RSA key.");

        if (rsa is RSACng cng)
        {
            var keyName = cng.Key.UniqueName;
            if (string.IsNullOrWhiteSpace(keyName))
            {
                throw new InvalidOperationException("The gateway certificate CNG private key does not expose a machine-key file name.");
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Crypto", "Keys", keyName);
        }

        if (rsa is RSACryptoServiceProvider csp)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Crypto", "RSA", "MachineKeys", csp.CspKeyContainerInfo.UniqueKeyContainerName);
        }

        throw new InvalidOperationException($"Unsupported gateway certificate private-key provider '{rsa.GetType().Name}'.");
    }
}
