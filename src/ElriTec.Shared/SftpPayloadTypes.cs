/*
 * Names the accepted SFTP payload types and tests a value against them case-insensitively. The
 * batch HL7 type is stored as "HL7", so that is the text a value must match.
 */
namespace ElriTec.Shared;

public static class SftpPayloadTypes
{
    public const string Hl7Batch = "HL7";
    public const string CustomData = "CustomData";
    public const string X12 = "X12";

    public static bool IsSupported(string value)
    {
        return string.Equals(value, Hl7Batch, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, CustomData, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, X12, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsCustomData(string value)
    {
        return string.Equals(value, CustomData, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any casing of "X12" counts.
    /// </summary>
    public static bool IsX12(string value)
    {
        return string.Equals(value, X12, StringComparison.OrdinalIgnoreCase);
    }
}
