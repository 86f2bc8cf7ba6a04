/*
 * Runs the form's connection test and loads saved configuration. The test validates the inputs
 * first. Then, depending on the delivery mode, it posts a heartbeat or per-hospital delivery
 * authorization requests to the cloud over an HTTP client that may present a client certificate,
 * probes Azure Service Bus senders, uploads a probe blob, and checks that the SFTP folders exist
 * for the bulk-file and EDI listeners. Each probe throws on failure, and TestConnectionAsync
 * catches the first exception and skips the probes after it. SFTP work runs on the thread pool,
 * with a host-key fingerprint check attached before connecting.
 */
using System.Security.Cryptography;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ElriTec.Shared;
using Azure.Messaging.ServiceBus;
using Azure.Storage.Blobs;

namespace ElriTec.Gateway.Configurator;
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// The probes run in a fixed order: cloud or Service Bus, then Blob, then SFTP, then each EDI
    /// listener. Only a Blob request failure in a cloud mode is turned into a warning; any other
    /// exception ends the test with the error dialog.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        try
        {
            // This return happens before validation and before the wait cursor is set, so the
            // finally block only clears a cursor that was never set.
            if (!IsProvisionedForSelectedDeliveryMode())
            {
                SetMissingProvisioningStatus();
                return;
            }

            // A placeholder API key is accepted here, and the listener lists are built the same
            // way as for saving, so validation sees the data that would be written.
            ValidateInputs(allowPlaceholderApiKey: true, BuildListenersForSave(), BuildSftpListenersForSave());
            UseWaitCursor = true;
            var optionalWarnings = new List<string>();
            if (UsesServiceBusDelivery)
            {
                // The parsed namespace host is sent with every authorization request in the loop
                // below.
                var serviceBusSummary = ServiceBusCredentialIntrospection.FromConnectionString(_serviceBusConnectionString.Text);
                // In multi-facility setups the heartbeat goes out before any per-hospital
                // authorization is requested.
                if (IsMultiFacility)
                {
                    SetStatus("Synchronizing the authorized facility inventory with the control plane...");
                    await TestCloudConnectionAsync();
                }

                SetStatus("Authorizing direct Azure Service Bus delivery with the gateway certificate...");
                // The entity name is resolved again with each hospital id, so a routing mode that
                // depends on the hospital yields a different queue or topic for each request.
                foreach (var testHospitalId in AuthorizedHospitalIds())
                {
                    await TestDirectDeliveryAuthorizationAsync(
                        serviceBusSummary.NamespaceHost,
                        ServiceBusEntityResolver.Resolve(
                            SelectedServiceBusRoutingMode,
                            _serviceBusQueueOrTopic.Text.Trim(),
                            _serviceBusHospitalQueueNameFormat.Text.Trim(),
                            _tenantId.Text.Trim(),
                            testHospitalId,
                            _gatewayId.Text.Trim()),
                        testHospitalId);
                }
                SetStatus(_sendQaServiceBusTestMessage.Checked
                    ? "Testing Azure Service Bus by sending a QA connectivity message..."
                    : "Testing Azure Service Bus access without sending a queue message...");
                // This probe resolves its entity with the hospital id from the form, not with each
                // authorized id from the loop above.
                await TestServiceBusConnectionAsync(_sendQaServiceBusTestMessage.Checked);
            }
            else if (GatewayDeliveryModes.IsCloud(SelectedDeliveryMode))
            {
                SetStatus("Testing cloud gateway connection...");
                await TestCloudConnectionAsync();
            }

            // Since && binds tighter than ||, this reads as UsesBlobStorageDelivery || (IsCloud &&
            // URL not blank). Blob delivery always tests the container, while cloud mode tests it
            // only when an archive URL is filled in.
            if (UsesBlobStorageDelivery || GatewayDeliveryModes.IsCloud(SelectedDeliveryMode) && !string.IsNullOrWhiteSpace(_blobArchiveContainerUrl.Text))
            {
                // The text says "primary" only when Blob Storage is the delivery target without
                // Service Bus; otherwise the blob write is described as the optional archive.
                SetStatus(UsesBlobStorageDelivery && !UsesServiceBusDelivery
                                    ? "Testing primary Azure Blob Storage destination..."
                                    : "Testing optional Blob Archive write permission...");
                try
                {
                    await TestBlobArchiveConnectionAsync();
                }
                catch (Azure.RequestFailedException ex) when (GatewayDeliveryModes.IsCloud(SelectedDeliveryMode))
                {
                    // The filter downgrades a RequestFailedException only in a cloud mode. In
                    // other modes it propagates to the outer catch. Any exception type other than
                    // RequestFailedException also propagates.
                    optionalWarnings.Add($"Optional Blob Archive was not validated: {ex.ErrorCode ?? ex.GetType().Name} - {ex.Message}");
                }
            }

            if (_sftpEnabled.Checked)
            {
                // A separate SFTP destination is probed without enqueuing anything. With the
                // default destination, only the folder check below runs.
                if (!_sftpUseDefaultServiceBusDestination.Checked)
                {
                    SetStatus("Testing SFTP-specific Azure Service Bus access...");
                    await TestServiceBusConnectionAsync(_sftpServiceBusConnectionString.Text.Trim(), ResolveSftpServiceBusEntityName(), sendVisibleQaTestMessage: false);
                }
                SetStatus("Testing SFTP bulk-file folder access...");
                await TestSftpConnectionAsync();
            }

            // EDI listeners are tested one after another, and the first failure stops the rest.
            // The Service Bus probe runs only for listeners with their own destination, but every
            // listener's SFTP folders are checked.
            foreach (var edi in _ediListeners)
            {
                if (!edi.UseDefaultServiceBusDestination)
                {
                    SetStatus($"Testing EDI destination for {edi.Name}...");
                    await TestServiceBusConnectionAsync(edi.ServiceBusConnectionString, edi.ServiceBusQueueOrTopicName, sendVisibleQaTestMessage: false);
                }
                SetStatus($"Testing EDI SFTP folders for {edi.Name}...");
                await TestEdiSftpConnectionAsync(edi);
            }

            SetStatus(optionalWarnings.Count == 0 ? "Connection test passed." : "Connection test passed with optional service warning.");
            // The text is built from parts. For example, Service Bus delivery with the QA message,
            // SFTP enabled, no EDI listeners and no warnings gives "Connection test passed. Azure
            // Service Bus accepted the QA test message and SFTP bulk-file folders were reachable."
            // The Blob clause is added only when both Service Bus and Blob delivery are active and
            // there are no warnings.
            MessageBox.Show(
                (UsesServiceBusDelivery
                    ? "Connection test passed. Azure Service Bus " + (_sendQaServiceBusTestMessage.Checked ? "accepted the QA test message" : "access was validated without enqueuing a test message")
                    : UsesBlobStorageDelivery ? "Connection test passed. Azure Blob Storage accepted the test file" : "Connection test passed. Cloud gateway accepted the heartbeat")
                + (UsesServiceBusDelivery && UsesBlobStorageDelivery && optionalWarnings.Count == 0 ? " and Blob Storage accepted the test file" : string.Empty)
                + (_sftpEnabled.Checked ? " and SFTP bulk-file folders were reachable" : string.Empty)
                + (_ediListeners.Count > 0 ? " and EDI SFTP folders were reachable" : string.Empty) + "." +
                (optionalWarnings.Count == 0 ? string.Empty : Environment.NewLine + Environment.NewLine + "Optional warnings:" + Environment.NewLine + "- " + string.Join(Environment.NewLine + "- ", optionalWarnings)),
                "Gateway Configurator",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Only the exception message is shown, so the status line and dialog carry the HTTP
            // status and body that the probes put into their messages.
            SetStatus("Connection test failed.");
            ShowError(ex.Message);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Writes the normalized base URL back into the text box, then posts a heartbeat to the gateway
    /// endpoint. A non-success status throws with the response body included.
    /// </summary>
    private async Task TestCloudConnectionAsync()
    {
        var baseUrl = NormalizedCloudBaseUrl();
        _cloudUrl.Text = baseUrl;
        var endpoint = GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(baseUrl, "heartbeat");
        var listenersForTest = BuildListenersForSave();

        // Each listener is reported with status "configured", null values and zero counters. The
        // destination field holds the queue or topic name for Service Bus delivery; otherwise it
        // is the base URL followed by "/gateway/events".
        var heartbeat = new GatewayHeartbeat(
            _tenantId.Text.Trim(),
            _hospitalId.Text.Trim(),
            _gatewayId.Text.Trim(),
            "configurator-test",
            "test",
            0,
            listenersForTest.Select(listener => new GatewayListenerHealth(
                listener.Name,
                listener.HospitalId,
                listener.BindIp,
                listener.Port,
                "configured",
                listener.AllowedSenderIpRanges,
                null,
                null,
                null,
                0,
                0,
                0)).ToArray(),
            DateTimeOffset.UtcNow,
            SelectedDeliveryMode,
            UsesServiceBusDelivery ? _serviceBusQueueOrTopic.Text.Trim() : baseUrl + "/gateway/events",
            SelectedDeploymentModel,
            EffectiveFacilities());

        // A new client is created per call and disposed afterwards, together with the request and
        // response.
        using var httpClient = CreateCloudHttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = JsonContent.Create(heartbeat) };
        request.Headers.Add("x-elritec-gateway-id", _gatewayId.Text.Trim());
        request.Headers.Add("x-elritec-api-key", _apiKey.Text.Trim());
        using var response = await httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Cloud gateway test failed with HTTP {(int)response.StatusCode}. {body}");
        }
    }

    /// <summary>
    /// A pass needs three things: a 2xx status, a body that deserializes to an authorization marked
    /// Authorized, and an expiry strictly after now. An expiry equal to the current time fails.
    /// </summary>
    private async Task TestDirectDeliveryAuthorizationAsync(
        string namespaceHost,
        string entityName,
        string hospitalId)
    {
        var baseUrl = NormalizedCloudBaseUrl();
        _cloudUrl.Text = baseUrl;
        var endpoint = GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(
            baseUrl,
            "delivery-authorization");
        // The last argument is the fixed "__connection_test__" value, and the delivery target is
        // always "AzureServiceBus" with the given namespace host and entity.
        var request = new GatewayDeliveryAuthorizationRequest(
            _tenantId.Text.Trim(),
            hospitalId,
            _gatewayId.Text.Trim(),
            "AzureServiceBus",
            namespaceHost,
            entityName,
            "__connection_test__");

        using var httpClient = CreateCloudHttpClient();
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = JsonContent.Create(request) };
        message.Headers.Add("x-elritec-gateway-id", _gatewayId.Text.Trim());
        message.Headers.Add("x-elritec-api-key", _apiKey.Text.Trim());
        message.Headers.Add("x-elritec-tenant-id", _tenantId.Text.Trim());
        using var response = await httpClient.SendAsync(message);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Gateway certificate authorization failed with HTTP {(int)response.StatusCode}. {body}");
        }
        var authorization = await response.Content.ReadFromJsonAsync<GatewayDeliveryAuthorizationResponse>();
        if (authorization is null || !authorization.Authorized || authorization.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("The cloud did not issue a valid direct-delivery authorization lease.");
        }
    }

    /// <summary>
    /// Both clients time out after 15 seconds. With a certificate it is added to a handler that the
    /// client owns and disposes with itself.
    /// </summary>
    private HttpClient CreateCloudHttpClient()
    {
        var clientCertificate = LoadClientCertificate();
        if (clientCertificate is null)
        {
            return new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        var handler = new HttpClientHandler();
        handler.ClientCertificates.Add(clientCertificate);
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// A store thumbprint takes precedence over a certificate file path. When neither is set, null
    /// is returned and requests go out without a client certificate.
    /// </summary>
    private X509Certificate2? LoadClientCertificate()
    {
        if (!string.IsNullOrWhiteSpace(_clientCertificateThumbprint))
        {
            return LoadCertificateFromStore(_clientCertificateThumbprint);
        }
        if (!string.IsNullOrWhiteSpace(_clientCertificatePath))
        {
            // The key is not ephemeral, because the Windows TLS stack cannot use an ephemeral
            // private key for the client certificate handshake.
            return new X509Certificate2(
                _clientCertificatePath,
                _clientCertificatePassword,
                X509KeyStorageFlags.MachineKeySet);
        }
        return null;
    }

    private static X509Certificate2? LoadCertificateFromStore(string thumbprint)
    {
        return CertificatePrivateKeyAccess.LoadAndGrantLocalSystemRead(thumbprint);
    }

    /// <summary>
    /// Drops spaces and colons and upper-cases the rest, so "ab:cd ef" becomes "ABCDEF".
    /// </summary>
    private static string NormalizeThumbprint(string value)
    {
        return value.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace(":", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
    }

    /// <summary>
    /// Resolves the default entity from the routing mode, queue or topic text, name format and the
    /// form's tenant, hospital and gateway ids.
    /// </summary>
    private Task TestServiceBusConnectionAsync(bool sendVisibleQaTestMessage)
    {
        return TestServiceBusConnectionAsync(_serviceBusConnectionString.Text.Trim(), ServiceBusEntityResolver.Resolve(SelectedServiceBusRoutingMode, _serviceBusQueueOrTopic.Text.Trim(), _serviceBusHospitalQueueNameFormat.Text.Trim(), _tenantId.Text.Trim(), _hospitalId.Text.Trim(), _gatewayId.Text.Trim()), sendVisibleQaTestMessage);
    }

    /// <summary>
    /// The await using declarations dispose the sender before the client, in reverse order of
    /// creation.
    /// </summary>
    private async Task TestServiceBusConnectionAsync(string connectionString, string entityName, bool sendVisibleQaTestMessage)
    {
        await using var client = new ServiceBusClient(connectionString);
        await using var sender = client.CreateSender(entityName);
        if (!sendVisibleQaTestMessage)
        {
            // Validate namespace name, credentials, endpoint, and authorization without enqueuing a message.
            await sender.CreateMessageBatchAsync();
            return;
        }
        // The message id gets a new GUID in "N" format, which is 32 hex digits without hyphens, so
        // repeated tests never reuse an id.
        var message = new ServiceBusMessage("{\"type\":\"ElriTecConnectivityTest\"}")
        {
            MessageId = $"elritec-test-{Guid.NewGuid():N}",
            Subject = "ElriTecConnectivityTest",
            ContentType = "application/json"
        };
        // These properties mark the message as a non-billable test and carry the form's tenant,
        // hospital and gateway ids, plus an event type of "ConnectivityTest".
        message.ApplicationProperties["elritecTest"] = true;
        message.ApplicationProperties["billable"] = false;
        message.ApplicationProperties["tenantId"] = _tenantId.Text.Trim();
        message.ApplicationProperties["hospitalId"] = _hospitalId.Text.Trim();
        message.ApplicationProperties["gatewayId"] = _gatewayId.Text.Trim();
        message.ApplicationProperties["eventType"] = "ConnectivityTest";
        await sender.SendMessageAsync(message);
    }

    private async Task TestBlobArchiveConnectionAsync()
    {
        // The container client is built from the URL alone with no separate credential, so any
        // authorization has to be part of the URL itself, such as a SAS query.
        var containerClient = new BlobContainerClient(new Uri(_blobArchiveContainerUrl.Text.Trim()));
        // For example, " \archive\site1\ " is trimmed, its backslashes are turned into slashes,
        // and the outer slashes are removed, giving "archive/site1".
        var prefix = _blobArchivePath.Text.Trim().Replace('\\', '/').Trim('/');
        // With that prefix the name becomes archive/site1/connectivity-tests/<UTC time to
        // milliseconds>-<32-hex GUID>.json. A blank prefix is filtered out, so the name then
        // starts at connectivity-tests with no leading slash.
        var blobName = string.Join('/', new[]
        {
            prefix,
            "connectivity-tests",
            $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json"
        }.Where(segment => !string.IsNullOrWhiteSpace(segment)));
        var blobClient = containerClient.GetBlobClient(blobName);
        await blobClient.UploadAsync(BinaryData.FromString("{\"type\":\"ElriTecBlobArchiveConnectivityTest\"}"));
    }

    private Task TestSftpConnectionAsync()
    {
        // The form is read here, on the UI thread. SSH.NET calls are synchronous, so only they run
        // on the thread pool to keep the UI responsive.
        var formClient = CreateSftpClientFromForm();
        // Distinct removes duplicates, so a folder that serves two roles, such as inbound and
        // processing, is checked only once.
        var paths = new[] { NormalizeSftpPath(_sftpInboundPath.Text), NormalizeSftpPath(_sftpProcessingPath.Text), NormalizeSftpPath(_sftpArchivePath.Text), NormalizeSftpPath(_sftpErrorPath.Text) }.Distinct(StringComparer.Ordinal).ToArray();
        return Task.Run(() =>
        {
            // The task takes ownership of the client, and the using disposes it even when a
            // missing folder throws.
            using var client = formClient;
            client.Connect();
            foreach (var path in paths)
            {
                if (!client.Exists(path))
                {
                    throw new InvalidOperationException($"SFTP folder does not exist: {path}");
                }
            }
            // This line is reached only when every folder exists; on a throw, disposal closes the
            // connection instead.
            client.Disconnect();
        });
    }

    /// <summary>
    /// A private key path takes precedence over the password. A missing key file fails here, before
    /// any network call. An empty passphrase selects the unencrypted-key constructor.
    /// </summary>
    private Renci.SshNet.SftpClient CreateSftpClientFromForm()
    {
        var host = _sftpHost.Text.Trim();
        var username = _sftpUsername.Text.Trim();
        var password = _sftpPassword.Text;
        var privateKeyPath = _sftpPrivateKeyPath.Text.Trim();
        Renci.SshNet.SftpClient client;
        if (!string.IsNullOrWhiteSpace(privateKeyPath))
        {
            if (!File.Exists(privateKeyPath))
            {
                throw new InvalidOperationException($"SFTP private key file does not exist: {privateKeyPath}");
            }
            var keySource = string.IsNullOrEmpty(_sftpPrivateKeyPassphrase.Text)
                ? new Renci.SshNet.PrivateKeyFile(privateKeyPath)
                : new Renci.SshNet.PrivateKeyFile(privateKeyPath, _sftpPrivateKeyPassphrase.Text);
            client = new Renci.SshNet.SftpClient(host, (int)_sftpPort.Value, username, keySource);
        }
        else
        {
            client = new Renci.SshNet.SftpClient(host, (int)_sftpPort.Value, username, password);
        }
        // The check is attached before the client is returned, so every later Connect goes through
        // it.
        AttachSftpHostKeyValidation(client, _sftpHostKeySha256.Text);
        return client;
    }

    /// <summary>
    /// For example, an expected "SHA256:Abc=" loses its case-insensitive prefix and its trailing
    /// '=' to become "Abc". It is then compared with the unpadded Base64 SHA-256 of the received
    /// host key. A blank expected value never trusts the host. FixedTimeEquals returns false when
    /// the two lengths differ.
    /// </summary>
    private static void AttachSftpHostKeyValidation(Renci.SshNet.SftpClient client, string expectedFingerprint)
    {
        client.HostKeyReceived += (_, args) =>
        {
            var expected = expectedFingerprint.Trim();
            if (expected.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
            {
                expected = expected[7..];
            }
            expected = expected.TrimEnd('=');
            var actual = Convert.ToBase64String(SHA256.HashData(args.HostKey)).TrimEnd('=');
            args.CanTrust = !string.IsNullOrWhiteSpace(expected)
                && CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(expected),
                    System.Text.Encoding.ASCII.GetBytes(actual));
        };
    }

    /// <summary>
    /// Works like the form-based check, but the whole client is built on the thread pool from the
    /// listener options. The four paths are checked as stored, without normalization or
    /// de-duplication.
    /// </summary>
    private static Task TestEdiSftpConnectionAsync(SftpBulkFileListenerOptions listener)
    {
        return Task.Run(() =>
        {
            using var client = string.IsNullOrWhiteSpace(listener.PrivateKeyPath)
                ? new Renci.SshNet.SftpClient(listener.Host, listener.Port, listener.Username, listener.Password)
                : new Renci.SshNet.SftpClient(listener.Host, listener.Port, listener.Username, string.IsNullOrEmpty(listener.PrivateKeyPassphrase)
                    ? new Renci.SshNet.PrivateKeyFile(listener.PrivateKeyPath)
                    : new Renci.SshNet.PrivateKeyFile(listener.PrivateKeyPath, listener.PrivateKeyPassphrase));
            AttachSftpHostKeyValidation(client, listener.HostKeySha256);
            client.Connect();
            foreach (var path in new[] { listener.InboundPath, listener.ProcessingPath, listener.ArchivePath, listener.ErrorPath })
            {
                if (!client.Exists(path))
                {
                    throw new InvalidOperationException($"EDI SFTP folder does not exist: {path}");
                }
            }
            client.Disconnect();
        });
    }

    /// <summary>
    /// The legacy file is copied only when the current file is absent, and never over an existing
    /// one. A failed copy is reported in the status line, and loading then stops at the existence
    /// check.
    /// </summary>
    private void LoadExistingConfiguration()
    {
        var path = ConfigPath();
        var legacyPath = LegacyConfigPath();
        if (!File.Exists(path) && File.Exists(legacyPath))
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.Copy(legacyPath, path, overwrite: false);
                SetStatus("Migrated existing configuration to " + path);
            }
            catch (Exception ex)
            {
                SetStatus("Could not migrate existing config: " + ex.Message);
            }
        }
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            // Parse and read errors are shown in the status line and leave the form unchanged. A
            // file without a gateway section is ignored without any message.
            var doc = JsonSerializer.Deserialize<GatewayConfigurationFile>(File.ReadAllText(path), JsonOptions);
            var gateway = doc?.Gateway;
            if (gateway is null)
            {
                return;
            }
            ApplyGatewayConfiguration(gateway);
        }
        catch (Exception ex)
        {
            SetStatus("Could not load existing config: " + ex.Message);
        }
    }
}
