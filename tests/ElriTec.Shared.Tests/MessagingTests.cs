/*
 * Pins the exact output of the shared messaging helpers for literal input. The checks cover parsed
 * HL7 header fields, redacted log text, activity identities, rewritten cloud endpoint URLs,
 * Service Bus entity names and credential summaries. The last test fixes the case and whitespace
 * rules for the mode and type names that configuration values are checked against.
 */
namespace ElriTec.Shared.Tests;

public class MessagingTests
{
    [Fact]
    public void MshSegmentReadsHeaderFieldsWhateverTheLineEndings()
    {
        // MSH is the second segment here, and the input mixes \n and \r\n, so the parser must find
        // MSH among segments split on either ending. Fields are counted as in HL7: EPIC is MSH-3
        // and ACME is MSH-4. MSH-8 is empty, ADT^A01 is MSH-9, and 2.5 is MSH-12.
        var msh = MshSegment.Parse("PID|1\nMSH|^~\\&|EPIC|ACME|GW|H1|20240101||ADT^A01|CTRL1|P|2.5\r\nPV1|1");

        Assert.Equal(("EPIC", "ACME", "GW", "H1"), (msh.SendingApplication, msh.SendingFacility, msh.ReceivingApplication, msh.ReceivingFacility));
        Assert.Equal(("ADT^A01", "CTRL1", "P", "2.5"), (msh.MessageType, msh.MessageControlId, msh.ProcessingId, msh.Version));
        // An empty field comes back as null, not as an empty string.
        Assert.Null(MshSegment.Parse("MSH|^~\\&|EPIC||").SendingFacility);
        // Input with no MSH segment throws instead of returning empty fields.
        Assert.Throws<InvalidDataException>(() => MshSegment.Parse("PID|1||123"));
    }

    [Fact]
    public void RedactorRemovesPatientSegmentsContactsAndSecrets()
    {
        // The whole PID segment is replaced, and the segment separators are kept. The email, the
        // SSN-shaped number, and everything from the space after "password" up to ";" each become
        // [REDACTED].
        var redacted = PhiRedactor.Redact("MSH|^~\\&|A\rPID|1||123^^^H||DOE\rmail jane@example.org ssn 123-45-6789 password = hunter2;");

        Assert.Equal("MSH|^~\\&|A\r[REDACTED]\rmail [REDACTED] ssn [REDACTED] password[REDACTED];", redacted);
        // Null input yields an empty string rather than throwing.
        Assert.Equal(string.Empty, PhiRedactor.Redact(null!));
    }

    [Fact]
    public void ActivityIdentityIsStablePerEventAndStatus()
    {
        // The event ID is trimmed and the status is compared without case. The event ID keeps its
        // case, as the next assertion shows.
        Assert.Equal(GatewayActivityIdentity.For("e1", "Sent"), GatewayActivityIdentity.For(" e1 ", "sent"));
        Assert.NotEqual(GatewayActivityIdentity.For("e1", "sent"), GatewayActivityIdentity.For("E1", "sent"));
        Assert.NotEqual(GatewayActivityIdentity.For("e1", "sent"), GatewayActivityIdentity.For("e1", "duplicate"));
        // A blank status throws.
        Assert.Throws<ArgumentException>(() => GatewayActivityIdentity.For("e1", " "));
    }

    [Fact]
    public void CloudEndpointsMoveFromLegacyHostsAndKeepOneGatewayPrefix()
    {
        // The legacy host is matched without case and rewritten to the current host, and its
        // explicit port 8443 is dropped. The path and query are kept.
        Assert.Equal("https://www.elritec.com/gateway/events?x=1",
            GatewayCloudEndpointNormalizer.Normalize(new Uri("https://GATEWAY.elritec.com:8443/gateway/events?x=1")).ToString());
        // Loopback addresses pass through unchanged.
        Assert.Equal("http://127.0.0.1:5000/gateway/events", GatewayCloudEndpointNormalizer.Normalize(new Uri("http://127.0.0.1:5000/gateway/events")).ToString());
        Assert.Equal("https://www.elritec.com", GatewayCloudEndpointNormalizer.NormalizeBaseUrl("https://gateway.elritec.com/"));
        // Base URLs are trimmed and lose their trailing slash. Text that is not a URL comes back
        // unchanged.
        Assert.Equal("http://127.0.0.1:5000", GatewayCloudEndpointNormalizer.NormalizeBaseUrl(" http://127.0.0.1:5000/ "));
        Assert.Equal("not a url", GatewayCloudEndpointNormalizer.NormalizeBaseUrl("not a url"));
        // Only one /gateway prefix is kept. A base ending in /gateway/ plus "events", and a bare
        // base plus a path that already starts with /gateway, both end with a single prefix.
        Assert.Equal("http://127.0.0.1:5000/gateway/events", GatewayCloudEndpointNormalizer.BuildGatewayEndpoint("http://127.0.0.1:5000/gateway/", "events").ToString());
        Assert.Equal("http://127.0.0.1:5000/gateway/updates/latest", GatewayCloudEndpointNormalizer.BuildGatewayEndpoint("http://127.0.0.1:5000", "/gateway/updates/latest").ToString());
        // A blank path throws ArgumentException and a relative base throws
        // InvalidOperationException.
        Assert.Throws<ArgumentException>(() => GatewayCloudEndpointNormalizer.BuildGatewayEndpoint("http://127.0.0.1:5000", " "));
        Assert.Throws<InvalidOperationException>(() => GatewayCloudEndpointNormalizer.BuildGatewayEndpoint("relative/path", "events"));
    }

    [Fact]
    public void QueuePerHospitalBuildsANormalizedEntityNameFromThePattern()
    {
        // The mode and placeholders match without case. The result is lowercased, and each run of
        // other characters becomes one hyphen, so " St. Mary's " becomes "st-mary-s". The queue
        // name "ignored" plays no part because the pattern argument is used.
        Assert.Equal("north-wind-st-mary-s-gw-1-events",
            ServiceBusEntityResolver.Resolve("queueperhospital", "ignored", "{TenantId}-{hospitalId}-{gatewayId}-events", "North Wind", " St. Mary's ", "GW 1"));
        // A blank pattern falls back to the second argument, which is itself expanded as a
        // pattern.
        Assert.Equal("h1-queue", ServiceBusEntityResolver.Resolve("QueuePerHospital", "{hospitalId}-queue", " ", "t", "H1", "g"));
        // In Topic mode the entity name is returned as is, and the pattern is not applied.
        Assert.Equal("orders", ServiceBusEntityResolver.Resolve("Topic", "orders", "{hospitalId}", "t", "H1", "g"));
    }

    [Fact]
    public void ServiceBusCredentialSummaryNeverHoldsTheKey()
    {
        var summary = ServiceBusCredentialIntrospection.FromConnectionString("Endpoint=sb://ns.servicebus.windows.net/;SharedAccessKeyName=send;SharedAccessKey=c2VjcmV0=");

        // The host is taken from Endpoint without the scheme or the trailing slash.
        Assert.Equal(("ns.servicebus.windows.net", "send"), (summary.NamespaceHost, summary.SharedAccessKeyName));
        // The fingerprint is 12 lowercase hex characters, and the summary holds no SharedAccessKey
        // value.
        Assert.Matches("^[0-9a-f]{12}$", summary.Fingerprint);
        // A missing Endpoint gives an empty host, and a missing key name gives "unknown-policy".
        Assert.Equal((string.Empty, "unknown-policy"), (ServiceBusCredentialIntrospection.FromConnectionString("SharedAccessKey=x").NamespaceHost,
            ServiceBusCredentialIntrospection.FromConnectionString("SharedAccessKey=x").SharedAccessKeyName));
    }

    [Fact]
    public void ModeNamesIgnoreCaseButNotSurroundingSpace()
    {
        Assert.True(GatewayDeliveryModes.IsSupported("azureservicebusandblobstorage"));
        // A leading space makes a known name unsupported, so values must be trimmed before this
        // check.
        Assert.False(GatewayDeliveryModes.IsSupported(" ElriTecCloud"));
        Assert.True(GatewayDeliveryModes.UsesServiceBus("AzureServiceBusAndBlobStorage") && GatewayDeliveryModes.UsesBlobStorage("AzureServiceBusAndBlobStorage"));
        Assert.True(GatewayDeliveryModes.IsDirectAzure("AzureBlobStorage"));
        // The blob storage mode needs no gateway client certificate, while the cloud mode does,
        // matched without case.
        Assert.False(GatewayDeliveryModes.RequiresGatewayClientCertificate("AzureBlobStorage"));
        Assert.True(GatewayDeliveryModes.RequiresGatewayClientCertificate("elriteccloud"));
        Assert.True(GatewayDeploymentModes.IsSupported("multifacility") && GatewayDeploymentModes.IsMultiFacility("MULTIFACILITY"));
        Assert.False(GatewayDeploymentModes.IsSupported("Regional"));
        Assert.True(GatewayDeploymentProfiles.IsSupported("elriteccloud") && GatewayDeploymentProfiles.IsSupported("CustomerCloud"));
        Assert.True(ServiceBusRoutingModes.IsSupported("topic"));
        // "Queue" alone is not a routing mode. The per-hospital mode is named QueuePerHospital.
        Assert.False(ServiceBusRoutingModes.IsSupported("Queue"));
        Assert.True(SftpPayloadTypes.IsSupported("hl7") && SftpPayloadTypes.IsCustomData("customdata") && SftpPayloadTypes.IsX12("x12"));
        // Payload type names match without case, but "JSON" is not one of them.
        Assert.False(SftpPayloadTypes.IsSupported("JSON"));
    }
}
