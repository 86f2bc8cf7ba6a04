/*
 * Checks the intake rules in process, without starting the agent. It covers how
 * GatewayEventFactory turns HL7 messages and SFTP file contents into events, plus the MLLP frame
 * reader, the HL7 batch splitter, the negative acknowledgement writer and the static startup
 * checks on Program. Every test shares one factory built for tenant t1 and gateway gw1, while
 * Listener and Folder build fresh interface options per call. X12 builds a single interchange text
 * that SftpTests also reuses. Each rule is confirmed either by the fields of the resulting event
 * or by an InvalidDataException.
 */
using System.Text;
using Microsoft.Extensions.Options;

namespace ElriTec.Gateway.Agent.Tests;

public class IntakeRuleTests
{
    private static readonly GatewayEventFactory Factory = new(Options.Create(new GatewayOptions { TenantId = "t1", GatewayId = "gw1" }));

    /// <summary>
    /// The {sender,-15} format pads the sender on the right to 15 characters so ISA keeps its
    /// fixed-width layout; "SENDERID" gains seven spaces. The control number goes into both ISA and
    /// IEA, and the trailing newline lets two calls be joined into one file holding two
    /// interchanges.
    /// </summary>
    public static string X12(string controlNumber, string transactionSet = "837", string sender = "SENDERID")
        => $"ISA*00*          *00*          *ZZ*{sender,-15}*ZZ*RECEIVERID     *240101*1200*^*00501*{controlNumber}*0*P*:~"
           + $"GS*HC*APPSENDER*APPRECEIVER*20240101*1200*1*X*005010X222A1~ST*{transactionSet}*0001*005010X222A1~BHT*0019*00*1*20240101*1200*CH~SE*3*0001~GE*1*1~IEA*1*{controlNumber}~\n";

    /// <summary>
    /// The expected sender is set only for X12 folders, where it is matched against ISA-06.
    /// MaxMessagesPerFile = 2 is the limit that a three-message file breaks. CustomEventType is
    /// what a CustomData event's EventType becomes.
    /// </summary>
    private static SftpBulkFileListenerOptions Folder(string payloadType, params string[] allowed) => new()
    {
        Name = "edi-feed",
        HospitalId = "H1",
        PayloadType = payloadType,
        AllowedMessageTypes = [.. allowed],
        ExpectedSendingApplication = payloadType == "X12" ? "SENDERID" : null,
        MaxMessagesPerFile = 2,
        CustomEventType = "VendorData",
    };

    private static GatewayListenerOptions Listener(string name = "adt-feed") => new()
    {
        Name = name,
        HospitalId = "H1",
        AllowedMessageTypes = ["ADT"],
        ExpectedSendingApplication = "EPIC",
        ExpectedSendingFacility = "ACME",
    };

    [Fact]
    public void Hl7SenderMatchesOnTheNamespaceIdOfAnHdField()
    {
        // MSH-3 is given as an HD field with three components; the listener expects the first
        // component, which is EPIC, to satisfy ExpectedSendingApplication.
        var message = MllpClient.Adt("HD-1", sendingApplication: "EPIC^1.2.840^ISO");

        var healthcareEvent = Factory.Create(Listener(), message, "10.1.2.3:4567");

        Assert.Equal(("HL7", "ADT", "10.1.2.3", 4567), (healthcareEvent.SourceType, healthcareEvent.EventType, healthcareEvent.Metadata.SenderIp, healthcareEvent.Metadata.SenderPort));
        // An MSH segment that stops after the date, with no message type or later fields, is
        // refused by the factory rather than producing an event.
        Assert.Throws<InvalidDataException>(() => Factory.Create(Listener(), "MSH|^~\\&|EPIC|ACME|GW|H1|20240101||", "10.1.2.3:4567"));
    }

    [Fact]
    public void TheSameMessageGetsTheSameEventIdOnlyOnTheSameInterface()
    {
        var message = MllpClient.Adt("ID-1");

        // The remote endpoint ("a" versus "b") does not change the EventId, but the listener name
        // does, so the same message on two interfaces yields two distinct ids.
        Assert.Equal(Factory.Create(Listener(), message, "a").EventId, Factory.Create(Listener(), message, "b").EventId);
        Assert.NotEqual(Factory.Create(Listener(), message, "a").EventId, Factory.Create(Listener("adt-2"), message, "a").EventId);
    }

    [Fact]
    public void X12FileGivesOneEventPerInterchangeWithItsContext()
    {
        // Two interchanges in one file give two events, in file order, each carrying the file name
        // passed as the last argument.
        var events = Factory.Create(Folder("X12", "837"), Encoding.UTF8.GetBytes(X12("000000001") + X12("000000002")), "sftp://host:22/in/claims.x12", "claims.x12");

        Assert.Equal(["000000001", "000000002"], events.Select(healthcareEvent => healthcareEvent.Metadata.MessageControlId));
        Assert.All(events, healthcareEvent => Assert.Equal(("X12", "837", "SENDERID", "claims.x12"),
            (healthcareEvent.SourceType, healthcareEvent.EventType, healthcareEvent.Metadata.X12!.SenderId, healthcareEvent.Metadata.FileName)));
        // Each event's Payload is only its own interchange, so the second event also starts at its
        // ISA segment.
        Assert.StartsWith("ISA*00*", events[1].Payload);
    }

    /// <summary>
    /// The first row breaks the allowed transaction set list (only 837 is allowed); the second
    /// keeps 837 but sends a different ISA-06 sender. The exact messages are asserted, so changing
    /// their wording breaks this test.
    /// </summary>
    [Theory]
    [InlineData("835", "SENDERID", "X12 transaction set '835' is not allowed on interface 'edi-feed'.")]
    [InlineData("837", "OTHERSENDER", "ISA-06 sender 'OTHERSENDER' does not match the expected 'SENDERID' for interface 'edi-feed'.")]
    public void X12InterchangeBreakingTheFolderRulesIsRejected(string transactionSet, string sender, string reason)
    {
        var content = Encoding.UTF8.GetBytes(X12("000000001", transactionSet, sender));

        Assert.Equal(reason, Assert.Throws<InvalidDataException>(() => Factory.Create(Folder("X12", "837"), content, "sftp://h", "a.x12")).Message);
    }

    [Fact]
    public void AFileOverTheMessageLimitIsRejected()
    {
        // Three messages against a folder limit of 2; because no allowed types are given here,
        // only the count is being tested.
        var content = Encoding.UTF8.GetBytes(MllpClient.Adt("1") + MllpClient.Adt("2") + MllpClient.Adt("3"));

        Assert.Throws<InvalidDataException>(() => Factory.Create(Folder("HL7"), content, "sftp://h", "batch.hl7"));
    }

    [Fact]
    public void CustomDataKeepsTheFileBytesAsBase64()
    {
        // Arbitrary bytes, including 0 and 255, so the payload cannot be treated as text.
        byte[] content = [0, 1, 2, 255];

        var healthcareEvent = Assert.Single(Factory.Create(Folder("CustomData"), content, "sftp://h", "scan.pdf"));

        // FileSizeBytes is the raw length of 4 bytes, not the length of the base64 text.
        Assert.Equal(("CustomData", "VendorData", "base64", 4L), (healthcareEvent.SourceType, healthcareEvent.EventType, healthcareEvent.Metadata.PayloadEncoding, healthcareEvent.Metadata.FileSizeBytes));
        // PayloadBytes has to decode the base64 payload back to the exact original bytes.
        Assert.Equal(content, RalnodexSftpDeliveryClient.PayloadBytes(healthcareEvent));
    }

    [Fact]
    public async Task FrameReaderSkipsNoiseAndRefusesOversizedFrames()
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("noise\u000bMSH|one\u001c\rtrailing"));

        Assert.Equal("MSH|one", await MllpFrameReader.ReadFrameAsync(stream, 1024, default));
        Assert.Null(await MllpFrameReader.ReadFrameAsync(stream, 1024, default));
        // 2000 characters after the start byte with no end block exceed the 1024 maximum, so the
        // reader throws instead of buffering without bound.
        await Assert.ThrowsAsync<InvalidDataException>(() => MllpFrameReader.ReadFrameAsync(new MemoryStream(Encoding.UTF8.GetBytes("\u000b" + new string('x', 2000))), 1024, default));
    }

    [Fact]
    public void BatchSplitterDropsEnvelopesAndRejectsSegmentsBeforeTheFirstMsh()
    {
        // The input mixes \r\n, \n and \r endings and contains an empty segment. Tracing it: BHS
        // and BTS are dropped, the empty segment vanishes, and every kept segment ends in \r,
        // which gives two messages split at each MSH.
        Assert.Equal(["MSH|a\rPID|1\r", "MSH|b\r"], Hl7MessageBatchSplitter.Split("BHS|x\r\nMSH|a\nPID|1\r\rMSH|b\rBTS|2"));
        // A segment before the first MSH is an error, not something silently dropped.
        Assert.Throws<InvalidDataException>(() => Hl7MessageBatchSplitter.Split("PID|1\rMSH|a"));
        // A file with envelope segments only and no MSH at all is also rejected.
        Assert.Throws<InvalidDataException>(() => Hl7MessageBatchSplitter.Split("FHS|x\rFTS|0"));
    }

    [Fact]
    public async Task NegativeAcknowledgementEscapesTheReasonAndSurvivesAPayloadWithoutMsh()
    {
        using var stream = new MemoryStream();

        // The payload has no MSH to echo, so the writer must still build its own header.
        await MllpAcknowledgement.WriteNackAsync(stream, "garbage", "bad|field^x\r\nnext", default);

        var text = Encoding.UTF8.GetString(stream.ToArray());
        Assert.StartsWith("\u000bMSH|^~\\&|", text);
        Assert.EndsWith("\rMSA|AE||bad\\F\\field\\S\\x next\r\u001c\r", text);
    }

    [Fact]
    public void StartupRulesCatchOverlappingBindingsAndUnsafeRoutes()
    {
        GatewayListenerOptions Bound(string ip, int port) => new() { BindIp = ip, Port = port };

        Assert.True(Program.TcpBindingsOverlap(Bound("0.0.0.0", 10141), Bound("127.0.0.1", 10141)));
        Assert.False(Program.TcpBindingsOverlap(Bound("10.0.0.1", 10141), Bound("127.0.0.1", 10141)));
        // API paths count as duplicates when they differ only by letter case or a trailing slash.
        Assert.False(Program.HasUniqueApiBindings([new() { Enabled = true, Path = "/api/v1/events" }, new() { Enabled = true, Path = "/API/v1/events/" }]));
        // A destination containing ".." is refused.
        Assert.False(Program.IsRalnodexSftpRouteValid(new RalnodexSftpRouteOptions { Name = "r", DestinationPath = "/in/../etc", PayloadTypes = ["HL7"] }));
        // A route given only a name and a path, with no PayloadTypes, is refused.
        Assert.False(Program.IsRalnodexSftpRouteValid(new RalnodexSftpRouteOptions { Name = "r", DestinationPath = "/in" }));
        // A doubled slash alone does not make a path invalid.
        Assert.True(Program.IsRalnodexSftpRouteValid(new RalnodexSftpRouteOptions { Name = "r", DestinationPath = "/a//b", PayloadTypes = ["HL7"] }));
    }

    [Fact]
    public void SftpFoldersInheritAPlaceholderSenderIdentityFromTheirHospitalsMllpListener()
    {
        // Hospital ids match case-insensitively, so listener "h1" pairs with folder "H1" while the
        // H0 listener is ignored. The expected result is that the folder's "BULK" application is
        // replaced by "EPIC" while its own facility "NORTH" is kept.
        var options = new GatewayOptions
        {
            Listeners = [new() { HospitalId = "H0", ExpectedSendingApplication = "OTHER" }, new() { HospitalId = "h1", ExpectedSendingApplication = "EPIC", ExpectedSendingFacility = "ACME" }],
            SftpBulkFileListeners = [new() { Name = "bulk", HospitalId = "H1", ExpectedSendingApplication = "BULK", ExpectedSendingFacility = "NORTH" }],
        };

        Program.InheritOmittedSftpSenderIdentity(options);

        Assert.Equal(("EPIC", "NORTH"), (options.SftpBulkFileListeners[0].ExpectedSendingApplication, options.SftpBulkFileListeners[0].ExpectedSendingFacility));
    }
}
