using System.Text;

namespace ElriTec.Gateway.Agent;

/// <summary>
/// Reads one MLLP frame: a 0x0B start byte, the HL7 payload, then 0x1C 0x0D.
/// </summary>
public static class MllpFrameReader
{
    public const byte StartBlock = 0x0B;
    public const byte EndBlock = 0x1C;
    public const byte CarriageReturn = 0x0D;

    /// <summary>
    /// Bytes before the start block are skipped. Returns null when the sender closes the
    /// connection before a frame is complete; a payload over maxFrameBytes throws.
    /// </summary>
    public static async Task<string?> ReadFrameAsync(Stream stream, int maxFrameBytes, CancellationToken cancellationToken)
    {
        using var payload = new MemoryStream();
        var buffer = new byte[1];
        var started = false;
        // One byte at a time, so bytes of the next frame are never read ahead and lost.
        while (await stream.ReadAsync(buffer, cancellationToken) == 1)
        {
            if (!started)
            {
                started = buffer[0] == StartBlock;
                continue;
            }

            if (buffer[0] == EndBlock)
            {
                // The trailing carriage return is consumed; a frame without it is still complete.
                await stream.ReadAsync(buffer, cancellationToken);
                return Encoding.UTF8.GetString(payload.GetBuffer(), 0, (int)payload.Length);
            }

            if (payload.Length >= maxFrameBytes)
            {
                throw new InvalidDataException($"MLLP frame exceeds the {maxFrameBytes}-byte limit.");
            }

            payload.WriteByte(buffer[0]);
        }

        return null;
    }
}

/// <summary>
/// Splits an MLLP payload into HL7 messages, one per MSH segment. Batch envelope segments (FHS,
/// BHS, BTS, FTS) are dropped; any other segment before the first MSH is rejected.
/// </summary>
public static class Hl7MessageBatchSplitter
{
    private static readonly string[] EnvelopeSegments = ["FHS", "BHS", "BTS", "FTS"];

    public static IReadOnlyList<string> Split(string payload)
    {
        var messages = new List<List<string>>();
        foreach (var segment in payload.ReplaceLineEndings("\r").Split('\r'))
        {
            if (string.IsNullOrWhiteSpace(segment) || EnvelopeSegments.Any(name => segment.StartsWith(name + "|", StringComparison.Ordinal)))
            {
                continue;
            }

            if (segment.StartsWith("MSH|", StringComparison.Ordinal))
            {
                messages.Add([]);
            }
            else if (messages.Count == 0)
            {
                throw new InvalidDataException("HL7 payload must start with an MSH segment.");
            }

            messages[^1].Add(segment);
        }

        if (messages.Count == 0)
        {
            throw new InvalidDataException("HL7 payload does not contain an MSH segment.");
        }

        return messages.Select(segments => string.Join('\r', segments) + "\r").ToArray();
    }
}

/// <summary>
/// Writes the HL7 acknowledgement for a received frame, built from its first MSH segment: sender
/// and receiver swapped, MSA-2 carrying the message control id.
/// </summary>
public static class MllpAcknowledgement
{
    public static Task WriteAckAsync(Stream stream, string payload, CancellationToken cancellationToken)
        => WriteAsync(stream, payload, "AA", null, cancellationToken);

    /// <summary>
    /// MSA-1 "AE" tells the sender the message was not accepted and should not be considered
    /// delivered; MSA-3 says why.
    /// </summary>
    public static Task WriteNackAsync(Stream stream, string payload, string error, CancellationToken cancellationToken)
        => WriteAsync(stream, payload, "AE", error, cancellationToken);

    private static async Task WriteAsync(Stream stream, string payload, string code, string? error, CancellationToken cancellationToken)
    {
        MshSegment? msh;
        try
        {
            msh = MshSegment.Parse(payload);
        }
        catch (InvalidDataException)
        {
            msh = null;
        }

        var trigger = msh?.MessageType?.Split('^').ElementAtOrDefault(1) ?? string.Empty;
        // MSH-10 is limited to 20 characters.
        var controlId = Guid.NewGuid().ToString("N")[..20];
        var acknowledgement =
            $"MSH|^~\\&|{msh?.ReceivingApplication}|{msh?.ReceivingFacility}|{msh?.SendingApplication}|{msh?.SendingFacility}|" +
            $"{DateTime.UtcNow:yyyyMMddHHmmss}||ACK^{trigger}^ACK|{controlId}|{msh?.ProcessingId ?? "P"}|{msh?.Version ?? "2.5"}\r" +
            $"MSA|{code}|{msh?.MessageControlId}" + (error is null ? string.Empty : "|" + Escape(error)) + "\r";
        var body = Encoding.UTF8.GetBytes(acknowledgement);
        var frame = new byte[body.Length + 3];
        frame[0] = MllpFrameReader.StartBlock;
        body.CopyTo(frame, 1);
        frame[^2] = MllpFrameReader.EndBlock;
        frame[^1] = MllpFrameReader.CarriageReturn;
        await stream.WriteAsync(frame, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// HL7 escapes for the default delimiters, so an error text cannot break the MSA segment.
    /// </summary>
    private static string Escape(string text) => text
        .Replace("\\", "\\E\\", StringComparison.Ordinal)
        .Replace("|", "\\F\\", StringComparison.Ordinal)
        .Replace("^", "\\S\\", StringComparison.Ordinal)
        .Replace("&", "\\T\\", StringComparison.Ordinal)
        .Replace("~", "\\R\\", StringComparison.Ordinal)
        .ReplaceLineEndings(" ");
}
