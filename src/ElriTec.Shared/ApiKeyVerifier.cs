/*
 * Compares two strings as UTF-8 bytes; unequal byte lengths fail at once, otherwise a comparison
 * runs whose timing doesn't reveal where the bytes differ.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElriTec.Shared;

public static class ApiKeyVerifier
{
    public static bool FixedTimeEquals(string expected, string actual)
    {
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var actualBytes = Encoding.UTF8.GetBytes(actual);
        return expectedBytes.Length == actualBytes.Length &&
               CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }
}
