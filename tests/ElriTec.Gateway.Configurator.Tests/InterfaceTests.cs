/*
 * Exercises the MLLP listener, SFTP folder, EDI folder and credential editors of the configurator
 * window. Each test opens the form on a profile that already holds the listener adt-feed for
 * hospital H1, with editing enabled, and afterwards disposes the window and deletes the settings
 * file. Tests fill inputs by field name and click add or set buttons. They then read the status
 * label and grid row counts, or the text of the message box the form raises, which Window.Message
 * closes.
 */
namespace ElriTec.Gateway.Configurator.Tests;

public sealed class InterfaceTests : IDisposable
{
    private readonly Window _window;

    public InterfaceTests()
    {
        // Starting from Env.Profile means the listener grid already has the adt-feed row, so the
        // first added listener makes two.
        Env.WriteSettings(Env.ConfigPath, Env.Profile("http://127.0.0.1:9", "Endpoint=sb://127.0.0.1:5672;SharedAccessKeyName=send;SharedAccessKey=c2VjcmV0;UseDevelopmentEmulator=true"));
        _window = Window.Open();
        // Inputs stay read-only until Enable Edit is clicked, so every test here needs this click.
        _window.Click("_enableEditButton");
    }

    public void Dispose()
    {
        _window.Dispose();
        File.Delete(Env.ConfigPath);
    }

    private void FillListener(string name, string bindIp, int port, string messageTypes)
    {
        _window.Type("_listenerName", name);
        _window.Type("_bindIp", bindIp);
        // The port is set through Act directly, because NumericUpDown takes a decimal Value rather
        // than text.
        UiThread.Act(() => _window.Get<NumericUpDown>("_port").Value = port);
        _window.Type("_allowedMessageTypes", messageTypes);
        _window.Type("_msh3", "EPIC");
        _window.Type("_msh4", "ACME");
        // Both TLS boxes are cleared on every fill, so nothing from an earlier fill carries over.
        _window.Check("_mllpRequireTls", false);
        _window.Check("_mllpRequireClientCertificate", false);
    }

    [Fact]
    public void MllpListenersAreAddedAndRemovedWithTheirValidationMessages()
    {
        FillListener("oru-feed", "127.0.0.1", 10142, "ORU");
        _window.Click("_addListenerButton");
        Env.Until(() => _window.Rows("_listenerGrid") == 2);
        Assert.Equal("MLLP interface added: oru-feed on 127.0.0.1:10142", _window.Status);

        // The same name and endpoint again must be refused as a duplicate.
        FillListener("oru-feed", "127.0.0.1", 10142, "ORU");
        _window.Click("_addListenerButton");
        Assert.StartsWith("MLLP interface 'oru-feed' or endpoint '127.0.0.1:10142' already exists.", Window.Message());
        FillListener("any-feed", "0.0.0.0", 10142, "BAR");
        _window.Click("_addListenerButton");
        Assert.StartsWith("MLLP listener endpoint conflict 'oru-feed (127.0.0.1:10142) conflicts with any-feed (0.0.0.0:10142)'.", Window.Message());
        FillListener("mixed-feed", "127.0.0.1", 10143, "DFT,MFN");
        _window.Click("_addListenerButton");
        Assert.StartsWith("MLLP listener 'mixed-feed' must have exactly one MSH-9 message type.", Window.Message());

        // Row 1 is oru-feed, added after adt-feed; removing it must leave adt-feed alone in row 0.
        _window.SelectRow("_listenerGrid", 1);
        _window.Click("_removeListenerButton");
        Env.Until(() => _window.Rows("_listenerGrid") == 1);
        Assert.Equal("adt-feed", UiThread.Invoke(() => _window.Get<DataGridView>("_listenerGrid").Rows[0].Cells[0].Value));
    }

    [Fact]
    public void SftpAndEdiFoldersAreAddedWithTheirValidationMessages()
    {
        _window.Check("_sftpEnabled", true);
        // Fills every SFTP folder input; the inbound path has no leading slash, and the status
        // check below shows it stored as /in/bulk.
        void FillFolder(string name, string hostKey)
        {
            foreach (var (field, text) in new[] { ("_sftpName", name), ("_sftpHost", "127.0.0.1"), ("_sftpUsername", "gwsftp"), ("_sftpPassword", "pw"), ("_sftpHostKeySha256", hostKey),
                         ("_sftpInboundPath", "in/" + name), ("_sftpProcessingPath", "/processing/" + name), ("_sftpArchivePath", "/archive/" + name), ("_sftpErrorPath", "/error/" + name), ("_sftpFilePatterns", "*.hl7"),
                         ("_sftpMsh3", "EPIC"), ("_sftpMsh4", "ACME") })
            {
                _window.Type(field, text);
            }
        }

        FillFolder("bulk", "SHA256:abc");
        _window.Click("_addSftpListenerButton");
        Env.Until(() => _window.Rows("_sftpGrid") == 1);
        Assert.Equal("SFTP folder mapping added: bulk -> /in/bulk", _window.Status);

        // A host key of a single space counts as missing.
        FillFolder("bulk-2", " ");
        _window.Click("_addSftpListenerButton");
        Assert.Equal("A pinned SHA-256 SFTP server host key is required for mapping 'bulk-2'.", Window.Message());
        FillFolder("bulk-3", "SHA256:abc");
        // Reusing bulk's processing folder on the same host and default port 22 must be refused as
        // a shared path.
        _window.Type("_sftpProcessingPath", "/processing/bulk");
        _window.Click("_addSftpListenerButton");
        Assert.StartsWith("SFTP path '/processing/bulk' on 127.0.0.1:22 is shared by 'bulk' (H1, processing) and 'bulk-3'", Window.Message());
        // The other bulk-3 inputs are still in place after the refusal, so only the processing
        // path changes before the retry.
        _window.Type("_sftpProcessingPath", "/processing/bulk-3");
        _window.Click("_addSftpListenerButton");
        Env.Until(() => _window.Rows("_sftpGrid") == 2);

        void AddEdiFolder(string inbound)
        {
            _window.Click("_addEdiButton");
            // Dialog waits for the EDI dialog opened by the posted click; Submit fills its fields
            // and runs its Save.
            Window.Submit(Window.Dialog<EdiSftpDialog>(), ("_host", "127.0.0.1"), ("_username", "gwsftp"), ("_password", "pw"), ("_hostKeySha256", "SHA256:abc"), ("_inbound", inbound));
        }

        AddEdiFolder("/in/bulk");
        // The first EDI folder reuses bulk's inbound path; the message names the new entry
        // edi-feed, a name this test never typed.
        Assert.StartsWith("SFTP path '/in/bulk' on 127.0.0.1:22 is shared by 'bulk' (H1, inbound) and 'edi-feed' (H1, inbound).", Window.Message());
        AddEdiFolder("/inbound/edi");
        Env.Until(() => _window.Rows("_ediGrid") == 1);
        Assert.Equal("edi-feed", UiThread.Invoke(() => _window.Get<DataGridView>("_ediGrid").Rows[0].Cells[0].Value));
        _window.Click("_saveButton");
        Env.Until(() => _window.Status == "Configuration saved to " + Env.ConfigPath, because: () => _window.Status);
        // The saved file must list both SFTP mappings and the EDI folder in SftpBulkFileListeners,
        // in this order.
        Assert.Equal(["bulk", "bulk-3", "edi-feed"], Env.ReadSettings().SftpBulkFileListeners.Select(listener => listener.Name));
    }

    [Fact]
    public void CredentialDialogsStoreTheirValueAndTheStatusNeverShowsTheSecret()
    {
        const string connectionString = "Endpoint=sb://bus.example.net/;SharedAccessKeyName=send;SharedAccessKey=bmV3LWtleQ==";
        _window.Click("_setGatewayRegistrationCredentialButton");
        Window.Submit(Window.Dialog<GatewayRegistrationCredentialDialog>(), ("_registrationKey", "axg_new_registration"));
        // The registration key lands in the _apiKey field, while its status label says only that a
        // key is stored.
        Env.Until(() => _window.Text("_apiKey") == "axg_new_registration");
        Assert.Equal("Configured (registration key stored)", _window.Text("_gatewayRegistrationCredentialStatus"));

        _window.Click("_setServiceBusCredentialButton");
        var serviceBus = Window.Dialog<ServiceBusCredentialDialog>();
        // The same dialog instance is reused for the second Submit after the refusal.
        Window.Submit(serviceBus, ("_connectionString", "not a connection string"));
        Assert.Equal("The connection string must hold Endpoint, SharedAccessKeyName and SharedAccessKey.", Window.Message());
        Window.Submit(serviceBus, ("_connectionString", connectionString));
        Env.Until(() => _window.Text("_serviceBusCredentialStatus").StartsWith("Configured: bus.example.net (send, fingerprint "));
        // Setting the Service Bus credential writes the settings file with no separate Save click.
        Env.Until(() => Env.ReadSettings().ServiceBusConnectionString == connectionString);

        _window.Check("_sftpEnabled", true);
        _window.Click("_setSftpServiceBusCredentialButton");
        Window.Submit(Window.Dialog<ServiceBusCredentialDialog>(), ("_connectionString", connectionString));
        Env.Until(() => _window.Text("_sftpServiceBusCredentialStatus").StartsWith("Configured: bus.example.net"));
        // Giving the SFTP folders their own Service Bus credential turns off their use of the
        // default destination.
        Assert.False(_window.Get<CheckBox>("_sftpUseDefaultServiceBusDestination").Checked);

        _window.Choose("_deliveryMode", "Both");
        _window.Click("_setBlobArchiveCredentialButton");
        Window.Submit(Window.Dialog<BlobArchiveCredentialDialog>(), ("_containerUrl", "https://127.0.0.1:10000/devstoreaccount1/archive?sv=2024&sig=c2VjcmV0"));
        // The status shows the container URL with its query string, which carries the SAS
        // signature, cut off.
        Env.Until(() => _window.Text("_blobArchiveCredentialStatus") == "Configured: https://127.0.0.1:10000/devstoreaccount1/archive");

        _window.Click("_setClientCertificateButton");
        Window.Submit(Window.Dialog<ClientCertificateDialog>(), ("_certificatePath", "/missing/client.pfx"));
        Assert.Equal("PFX file '/missing/client.pfx' does not exist.", Window.Message());
        // After the refusal the dialog is looked up again rather than reused.
        Window.Submit(Window.Dialog<ClientCertificateDialog>(), ("_certificatePath", Env.ClientPfx), ("_certificatePassword", "changed-password"));
        Env.Until(() => Env.ReadSettings().ClientCertificatePassword == "changed-password");
        Assert.Equal("Configured: PFX gateway-client.pfx", _window.Text("_clientCertificateStatus"));
        // Every credential status label is checked against fragments of the secrets entered above,
        // so none of them may show in visible text.
        Assert.DoesNotContain(UiThread.Invoke(() => new[] { "_gatewayRegistrationCredentialStatus", "_serviceBusCredentialStatus", "_sftpServiceBusCredentialStatus", "_blobArchiveCredentialStatus", "_clientCertificateStatus" }
            .Select(label => _window.Get<Label>(label).Text).ToArray()), text => text.Contains("bmV3LWtleQ") || text.Contains("c2VjcmV0") || text.Contains("axg_new"));
    }
}
