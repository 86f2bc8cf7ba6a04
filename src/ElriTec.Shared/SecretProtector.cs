/*
 * Encrypts secret strings with Windows DPAPI at machine scope and stores the result as a text
 * prefix followed by Base64, so encrypted values can be recognized later. Blank and
 * already-prefixed values pass through unchanged, so protecting a value twice does no harm. Both
 * directions use the same fixed entropy bytes, which must match for decryption to succeed.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElriTec.Shared;

public static class SecretProtector
{
    private const string Prefix = "dpapi:";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElriTec.Gateway.Secrets.v1");

    public static string? ProtectForLocalMachine(string? value)
    {
        // On other operating systems the value is returned as plaintext without the prefix.
        if (string.IsNullOrWhiteSpace(value) || IsProtected(value) || !OperatingSystem.IsWindows())
        {
            return value;
        }

        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.LocalMachine);
        return Prefix + Convert.ToBase64String(protectedBytes);
    }

    public static string UnprotectIfNeeded(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !IsProtected(value))
        {
            return value;
        }

        // A prefixed value cannot be decrypted here, so this throws instead of returning the
        // ciphertext.
        if (!OperatingSystem.IsWindows())
        {
            throw new CryptographicException("DPAPI-protected gateway secret can only be decrypted on Windows.");
        }

        // Only the text after the prefix is Base64-decoded.
        var payload = Convert.FromBase64String(value[Prefix.Length..]);
        var unprotected = ProtectedData.Unprotect(payload, Entropy, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(unprotected);
    }

    public static bool IsProtected(string value) => value.StartsWith(Prefix, StringComparison.Ordinal);
}

public sealed record X12FunctionalGroupContext(
    string? FunctionalIdentifierCode,
    string? ApplicationSenderCode,
    string? ApplicationReceiverCode,
    string? GroupDate,
    string? GroupTime,
    string? GroupControlNumber,
    string? ResponsibleAgencyCode,
    string? Version,
    IReadOnlyList<X12TransactionSetContext> TransactionSets);

public sealed record X12TransactionSetContext(
    string? IdentifierCode,
    string? ControlNumber,
    string? ImplementationConventionReference);
