/*
 * Decides whether an SSH host key matches a configured SHA256 fingerprint. The key is hashed and
 * Base64-encoded without padding, then compared in constant time with the normalized expected
 * value.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElriTec.Gateway.Agent;

/// <summary>Authenticates an SSH server with its SHA256 host-key fingerprint.</summary>
public static class SftpHostKeyPolicy
{
    public static bool Matches(string expectedFingerprint, byte[] hostKey)
    {
        if (string.IsNullOrWhiteSpace(expectedFingerprint) || hostKey.Length == 0) return false;
        var expected = Normalize(expectedFingerprint);
        var actual = Convert.ToBase64String(SHA256.HashData(hostKey)).TrimEnd('=');
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(actual));
    }

    public static string Normalize(string fingerprint)
    {
        var value = fingerprint.Trim();
        // The prefix is stripped in any letter case, so 'sha256:abc=' and 'abc' both normalize to
        // 'abc'.
        if (value.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase)) value = value[7..];
        return value.TrimEnd('=');
    }
}
