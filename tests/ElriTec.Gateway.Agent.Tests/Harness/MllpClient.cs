using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ElriTec.Gateway.Agent.Tests.Harness;

/// <summary>A plain MLLP sender: one frame per connection, returning the acknowledgement text.</summary>
public static class MllpClient
{
    public static string Adt(string controlId, string messageType = "ADT^A01", string sendingApplication = "EPIC", string sendingFacility = "ACME")
        => $"MSH|^~\\&|{sendingApplication}|{sendingFacility}|GATEWAY|H1|20240101120000||{messageType}|{controlId}|P|2.5\rPID|1||{controlId}-MRN^^^HOSP||DOE^JANE\r";

    /// <summary>Returns null when the gateway closes the connection without acknowledging.</summary>
    public static async Task<string?> SendAsync(int port, string payload, Func<Stream, Task<Stream>>? secure = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        try
        {
            var stream = secure is null ? client.GetStream() : await secure(client.GetStream());
            await using var _ = stream;
            await stream.WriteAsync(Encoding.UTF8.GetBytes($"\u000b{payload}\u001c\r"));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            return await MllpFrameReader.ReadFrameAsync(stream, 1 << 20, timeout.Token);
        }
        catch (IOException)
        {
            // The gateway reset or closed the connection (refused sender or failed handshake).
            return null;
        }
    }
}
