/*
 * Loads a saved GatewayOptions into the form's controls, converts the Ralnodex SFTP delivery
 * settings between their stored (protected) and editable (plain) secret forms, and decides which
 * controls and buttons can be used. ApplyGatewayConfiguration decrypts secrets, puts defaults in
 * place of blank values, rebuilds the facility, listener, SFTP and EDI lists, and then calls the
 * Update*State methods so that dependent controls match the loaded values. SetEditMode sets the
 * shared _editEnabled flag, which EnsureEditMode and UpdateActionState read. UpdateActionState
 * recomputes button states from that flag and from IsProvisionedForSelectedDeliveryMode.
 * SetMissingProvisioningStatus picks a status message according to which delivery kinds are
 * selected.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Forms;
using ElriTec.Shared;

namespace ElriTec.Gateway.Configurator;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Fills every setup control from one GatewayOptions. Secrets pass through
    /// SecretProtector.UnprotectIfNeeded, and blank or missing values are replaced with fixed
    /// defaults. The state-refresh calls at the end must stay last so that enablement is computed
    /// from the loaded values rather than the previous ones.
    /// </summary>
    private void ApplyGatewayConfiguration(GatewayOptions gateway)
    {
        _ralnodexSftp = UnprotectRalnodexSftp(gateway.RalnodexSftp);
        _tenantId.Text = gateway.TenantId;
        _hospitalId.Text = gateway.HospitalId;
        // The flag is raised only around the deployment-model selection and the facility rebuild.
        // The finally block lowers it even if either step throws, so it cannot be left set.
        _applyingConfiguration = true;
        try
        {
            _deploymentModel.SelectedItem = GatewayDeploymentModes.IsMultiFacility(gateway.DeploymentModel)
                ? MultiFacilityDeploymentLabel
                : SingleFacilityDeploymentLabel;
            // An empty facility list is replaced by one facility built from HospitalId, used as
            // both arguments, plus true. For example, HospitalId "H1" with no facilities yields
            // (H1, H1, true). ToList gives the form its own list, so adding or removing facilities
            // does not change gateway.Facilities.
            _facilities = gateway.Facilities.Count > 0
                ? gateway.Facilities.ToList()
                : new List<GatewayFacility> { new(gateway.HospitalId, gateway.HospitalId, true) };
        }
        finally { _applyingConfiguration = false; }
        // Runs after the flag is cleared and passes -1 to the facility refresh.
        RefreshFacilityState(-1);

        _gatewayId.Text = gateway.GatewayId;
        _apiKey.Text = SecretProtector.UnprotectIfNeeded(gateway.ApiKey);
        UpdateGatewayRegistrationCredentialStatus();
        _clientCertificateThumbprint = gateway.ClientCertificateThumbprint;
        _clientCertificatePath = gateway.ClientCertificatePath;
        _clientCertificatePassword = SecretProtector.UnprotectIfNeeded(gateway.ClientCertificatePassword);
        UpdateClientCertificateStatus();
        // A blank delivery mode is treated as "AzureServiceBus".
        var deliveryMode = string.IsNullOrWhiteSpace(gateway.DeliveryMode) ? "AzureServiceBus" : gateway.DeliveryMode;
        if (GatewayDeliveryModes.IsCloud(deliveryMode))
        {
            // Every cloud mode maps to the legacy label. The Contains check keeps repeated loads
            // from adding that label to the combo box more than once.
            if (!_deliveryMode.Items.Contains(LegacyCloudDeliveryLabel)) _deliveryMode.Items.Add(LegacyCloudDeliveryLabel);
            _deliveryMode.SelectedItem = LegacyCloudDeliveryLabel;
        }
        else
        {
            _deliveryMode.SelectedItem = DeliveryLabelFor(deliveryMode);
        }
        // Only the derived base URL is normalized. The comparison ignores letter case, so a result
        // that differs only in casing produces no message. Any other change is shown in the text
        // box and status line but is not written back until the user saves.
        var normalizingUrl = BaseCloudUrl(gateway.CloudHeartbeatEndpoint);
        var normalizedUrl = GatewayCloudEndpointNormalizer.NormalizeBaseUrl(normalizingUrl);
        _cloudUrl.Text = normalizedUrl;
        if (!string.Equals(normalizingUrl, normalizedUrl, StringComparison.OrdinalIgnoreCase))
            SetStatus($"Updated legacy cloud gateway URL to {normalizedUrl}. Click Save and Connect to persist it.");
        _serviceBusConnectionString.Text = SecretProtector.UnprotectIfNeeded(gateway.ServiceBusConnectionString);
        UpdateServiceBusCredentialStatus();
        _blobArchiveContainerUrl.Text = SecretProtector.UnprotectIfNeeded(gateway.BlobArchiveContainerUrl);
        // A blank archive path defaults to "hl7-archive".
        _blobArchivePath.Text = string.IsNullOrWhiteSpace(gateway.BlobArchivePath) ? "hl7-archive" : gateway.BlobArchivePath;
        UpdateBlobArchiveCredentialStatus();
        // A blank entity name falls back to _serviceBusEntitySuggestion rather than to a fixed
        // string.
        _serviceBusQueueOrTopic.Text = string.IsNullOrWhiteSpace(gateway.ServiceBusQueueOrTopicName)
            ? _serviceBusEntitySuggestion
            : gateway.ServiceBusQueueOrTopicName;
        _serviceBusRoutingMode.SelectedItem = RoutingLabelFor(gateway.ServiceBusRoutingMode);
        _serviceBusHospitalQueueNameFormat.Text = string.IsNullOrWhiteSpace(gateway.ServiceBusHospitalQueueNameFormat)
            ? DefaultServiceBusEntityPattern
            : gateway.ServiceBusHospitalQueueNameFormat;
        _outboxPath.Text = string.IsNullOrWhiteSpace(gateway.OutboxPath) ? @"C:\ProgramData\ElriTec\Gateway\outbox" : gateway.OutboxPath;
        _enableUpdateCheck.Checked = gateway.EnableUpdateCheck;
        // With no saved listeners, one listener is built from the current inputs, so _listeners is
        // never empty after this step. Otherwise each saved listener goes through CloneListener.
        _listeners = gateway.Listeners.Count == 0
            ? new List<GatewayListenerOptions> { ListenerFromInputs() }
            : gateway.Listeners.Select(CloneListener).ToList();
        RefreshListenerGrid(0);
        var firstListener = _listeners.FirstOrDefault();
        if (firstListener is not null) PopulateListenerInputs(firstListener);
        // All bulk file listeners are decrypted first and then split by payload type: X12 ones go
        // to the EDI list and all others go to the SFTP list. The two predicates are opposites, so
        // each listener lands in exactly one list.
        var loadedSftpListeners = gateway.SftpBulkFileListeners.Select(UnprotectSftpListener).ToList();
        _sftpListeners = loadedSftpListeners.Where(listener => !SftpPayloadTypes.IsX12(listener.PayloadType)).ToList();
        _ediListeners = loadedSftpListeners.Where(listener => SftpPayloadTypes.IsX12(listener.PayloadType)).ToList();
        RefreshEdiGrid(-1);
        // The SFTP switch is on when at least one non-X12 listener is enabled. EDI listeners do
        // not affect it.
        _sftpEnabled.Checked = _sftpListeners.Any(listener => listener.Enabled);
        RefreshSftpGrid(0);
        var firstSftpListener = _sftpListeners.FirstOrDefault();
        if (firstSftpListener is not null) PopulateSftpInputs(firstSftpListener);
        else
        {
            // With no non-X12 listener, the switch is forced off and the grid is refreshed again
            // with -1, which replaces the selection of row 0 made above.
            _sftpEnabled.Checked = false;
            RefreshSftpGrid(-1);
        }
        // Only the first API listener is loaded into the form. When there is none, each field
        // below takes its stated default and the hospital falls back to gateway.HospitalId.
        var api = gateway.ApiListeners.FirstOrDefault();
        _apiEnabled.Checked = api?.Enabled ?? false;
        _apiName.Text = api?.Name ?? "vendor-api";
        SelectHospital(_apiHospitalId, api?.HospitalId ?? gateway.HospitalId);
        _apiBindIp.Text = api?.BindIp ?? "0.0.0.0";
        // A stored port outside 1 to 65535 is pulled to the nearest bound. For example, 70000
        // becomes 65535, and a missing listener gives 10443.
        _apiPort.Value = Math.Clamp(api?.Port ?? 10443, 1, 65535);
        _apiPath.Text = api?.Path ?? "/api/v1/events";
        _vendorApiKey.Text = SecretProtector.UnprotectIfNeeded(api?.ApiKey ?? string.Empty);
        _apiAllowedSenderIpRanges.Text = string.Join(',', api?.AllowedSenderIpRanges ?? new List<string>());
        // The null-forgiving api! cannot fail here: IsNullOrWhiteSpace returns true for a null
        // PayloadType, so the else branch runs only when api is not null.
        _apiPayloadType.SelectedItem = string.IsNullOrWhiteSpace(api?.PayloadType) ? "HL7" : api!.PayloadType;
        _apiCustomEventType.Text = api?.CustomEventType ?? "VendorData";
        // The default is 10 × 1,048,576 = 10,485,760 bytes. Values are clamped to the range 1,024
        // to 1,073,741,824, so a stored 500 loads as 1,024.
        _apiMaxRequestBytes.Value = Math.Clamp(api?.MaxRequestBytes ?? 10 * 1048576L, 1024L, 1024L * 1048576L);
        _apiAllowedMessageTypes.Text = string.Join(',', api?.AllowedMessageTypes ?? new List<string>());
        _apiMsh3.Text = api?.ExpectedSendingApplication ?? string.Empty;
        _apiMsh4.Text = api?.ExpectedSendingFacility ?? string.Empty;
        // With no API listener, HTTPS defaults to required.
        _apiRequireHttps.Checked = api?.RequireHttps ?? true;
        _apiServerCertificateThumbprint.Text = api?.ServerCertificateThumbprint ?? string.Empty;
        _apiServerCertificatePath.Text = api?.ServerCertificatePath ?? string.Empty;
        _apiServerCertificatePassword.Text = SecretProtector.UnprotectIfNeeded(api?.ServerCertificatePassword ?? string.Empty);
        UpdateDeliveryModeState();
        UpdateSftpState();
        UpdateSftpServiceBusCredentialStatus();
        UpdateApiState();
    }

    /// <summary>
    /// Builds a new options object for saving. Only Password and PrivateKeyPassphrase are encrypted
    /// with the local-machine key; every other field is copied as is. A non-empty Routes list is
    /// assigned by reference, not copied, and an empty one is replaced with the default route set.
    /// </summary>
    private static RalnodexSftpDeliveryOptions ProtectRalnodexSftp(RalnodexSftpDeliveryOptions value) => new()
    {
        Enabled = value.Enabled,
        Host = value.Host,
        Port = value.Port,
        Username = value.Username,
        Password = SecretProtector.ProtectForLocalMachine(value.Password),
        PrivateKeyPath = value.PrivateKeyPath,
        PrivateKeyPassphrase = SecretProtector.ProtectForLocalMachine(value.PrivateKeyPassphrase),
        HostKeySha256 = value.HostKeySha256,
        InboundPath = value.InboundPath,
        QuarantinePath = value.QuarantinePath,
        QuarantineUnmatched = value.QuarantineUnmatched,
        HospitalScopedPaths = value.HospitalScopedPaths,
        Routes = value.Routes.Count > 0 ? value.Routes : DefaultRalnodexRoutes()
    };

    /// <summary>
    /// Returns a fresh list of seven default SFTP routes, all under /inbound, with priorities from
    /// 500 down to 100. The 837 and 835 routes share priority 500 and narrow X12 by transaction
    /// set. "x12-other" matches X12 with no transaction-set filter. "dicom" and
    /// "clinical-documents" match on file extension instead of payload type.
    /// </summary>
    private static List<RalnodexSftpRouteOptions> DefaultRalnodexRoutes() =>
    [
        new()
        {
            Name = "x12-837",
            Priority = 500,
            DestinationPath = "/inbound/x12/837",
            PayloadTypes = ["X12"],
            X12TransactionSets = ["837"]
        },
        new()
        {
            Name = "x12-835",
            Priority = 500,
            DestinationPath = "/inbound/x12/835",
            PayloadTypes = ["X12"],
            X12TransactionSets = ["835"]
        },
        new()
        {
            Name = "dicom",
            Priority = 400,
            DestinationPath = "/inbound/dicom",
            FileExtensions = [".dcm", ".dicom"]
        },
        new()
        {
            Name = "clinical-documents",
            Priority = 350,
            DestinationPath = "/inbound/documents",
            FileExtensions = [".xml", ".cda", ".ccda"]
        },
        new()
        {
            Name = "x12-other",
            Priority = 300,
            DestinationPath = "/inbound/x12",
            PayloadTypes = ["X12"]
        },
        new()
        {
            Name = "hl7",
            Priority = 250,
            DestinationPath = "/inbound/hl7",
            PayloadTypes = ["HL7"]
        },
        new()
        {
            Name = "files",
            Priority = 100,
            DestinationPath = "/inbound/files",
            PayloadTypes = ["CustomData"]
        }
    ];

    /// <summary>
    /// Mirror of ProtectRalnodexSftp: it decrypts the same two secrets and applies the same
    /// default-route rule, so a load followed by a save keeps routes the same.
    /// </summary>
    private static RalnodexSftpDeliveryOptions UnprotectRalnodexSftp(RalnodexSftpDeliveryOptions value) => new()
    {
        Enabled = value.Enabled,
        Host = value.Host,
        Port = value.Port,
        Username = value.Username,
        Password = SecretProtector.UnprotectIfNeeded(value.Password),
        PrivateKeyPath = value.PrivateKeyPath,
        PrivateKeyPassphrase = SecretProtector.UnprotectIfNeeded(value.PrivateKeyPassphrase),
        HostKeySha256 = value.HostKeySha256,
        InboundPath = value.InboundPath,
        QuarantinePath = value.QuarantinePath,
        QuarantineUnmatched = value.QuarantineUnmatched,
        HospitalScopedPaths = value.HospitalScopedPaths,
        Routes = value.Routes.Count > 0 ? value.Routes : DefaultRalnodexRoutes()
    };

    /// <summary>
    /// Turns editing on and tells the user the expected next steps.
    /// </summary>
    private void EnableEditing()
    {
        SetEditMode(true);
        SetStatus("Editing enabled. Update the setup fields, then test, save, and restart the service.");
    }

    private void DisableEditing()
    {
        SetEditMode(false);
        SetStatus("Configuration locked. Click Enable Edit before making setup changes.");
    }

    /// <summary>
    /// Guard for actions that change settings. It returns true when editing is on; otherwise it
    /// shows an error and returns false, and the caller is expected to stop.
    /// </summary>
    private bool EnsureEditMode()
    {
        if (_editEnabled)
        {
            return true;
        }

        ShowError("Configuration is locked. Click Enable Edit before changing or saving gateway settings.");
        return false;
    }

    /// <summary>
    /// Enables or disables every setup control at once. Plain text boxes go through SetTextEditing.
    /// Other controls also depend on their section switch, on multi-facility mode, or on the
    /// selected delivery mode.
    /// </summary>
    private void SetEditMode(bool enabled)
    {
        _editEnabled = enabled;
        SetTextEditing(enabled,
            _tenantId, _hospitalId, _facilityId, _facilityName, _gatewayId, _apiKey,
            _serviceBusQueueOrTopic, _serviceBusHospitalQueueNameFormat, _blobArchivePath,
            _listenerName, _bindIp, _allowedSenderIpRanges, _allowedMessageTypes, _msh3, _msh4,
            _mllpServerCertificateThumbprint, _mllpServerCertificatePath, _mllpServerCertificatePassword,
            _mllpAllowedClientCertificateThumbprints, _sftpName, _sftpHost, _sftpUsername, _sftpPassword,
            _sftpPrivateKeyPath, _sftpPrivateKeyPassphrase, _sftpHostKeySha256,
            _sftpInboundPath, _sftpProcessingPath, _sftpArchivePath, _sftpErrorPath, _sftpFilePatterns,
            _sftpAllowedMessageTypes, _sftpMsh3, _sftpMsh4, _apiName, _apiBindIp, _apiPath, _vendorApiKey,
            _apiAllowedSenderIpRanges, _apiCustomEventType, _apiAllowedMessageTypes, _apiMsh3, _apiMsh4,
            _apiServerCertificateThumbprint, _apiServerCertificatePath, _apiServerCertificatePassword, _outboxPath);
        _deliveryMode.Enabled = enabled;
        _deploymentModel.Enabled = enabled;
        // Hospital pickers can be used only in multi-facility mode, and the SFTP and API pickers
        // also require their section to be switched on.
        _listenerHospital.Enabled = enabled && IsMultiFacility;
        _sftpHospital.Enabled = enabled && IsMultiFacility && _sftpEnabled.Checked;
        _apiHospitalId.Enabled = enabled && IsMultiFacility && _apiEnabled.Checked;
        _serviceBusRoutingMode.Enabled = enabled;
        _port.Enabled = enabled;
        _maxConcurrentConnections.Enabled = enabled;
        _idleTimeoutSeconds.Enabled = enabled;
        _maxFrameBytes.Enabled = enabled;
        _mllpRequireTls.Enabled = enabled;
        // The client-certificate requirement can be set only while TLS is required.
        _mllpRequireClientCertificate.Enabled = enabled && _mllpRequireTls.Checked;
        _sftpEnabled.Enabled = enabled;
        _sftpPort.Enabled = enabled && _sftpEnabled.Checked;
        _sftpPollIntervalSeconds.Enabled = enabled && _sftpEnabled.Checked;
        _sftpStableFileSeconds.Enabled = enabled && _sftpEnabled.Checked;
        _sftpMaxFileBytes.Enabled = enabled && _sftpEnabled.Checked;
        _sftpMaxMessagesPerFile.Enabled = enabled && _sftpEnabled.Checked;
        _apiEnabled.Enabled = enabled;
        _apiPort.Enabled = enabled && _apiEnabled.Checked;
        _apiPayloadType.Enabled = enabled && _apiEnabled.Checked;
        _apiMaxRequestBytes.Enabled = enabled && _apiEnabled.Checked;
        _apiRequireHttps.Enabled = enabled && _apiEnabled.Checked;
        _enableUpdateCheck.Enabled = enabled;
        _sendQaServiceBusTestMessage.Enabled = enabled && UsesServiceBusDelivery;
        _addListenerButton.Enabled = enabled;
        _upsertListenerButton.Enabled = enabled;
        // MLLP removal needs more than one listener, so the last MLLP listener cannot be removed.
        // SFTP removal needs only one.
        _removeListenerButton.Enabled = enabled && _listeners.Count > 1;
        _addSftpListenerButton.Enabled = enabled && _sftpEnabled.Checked;
        _upsertSftpListenerButton.Enabled = enabled && _sftpEnabled.Checked;
        _removeSftpListenerButton.Enabled = enabled && _sftpEnabled.Checked && _sftpListeners.Count > 0;
        _addEdiButton.Enabled = enabled;
        // EDI add does not depend on the SFTP switch, but edit and remove need at least one EDI
        // listener.
        _editEdiButton.Enabled = enabled && _ediListeners.Count > 0;
        _removeEdiButton.Enabled = enabled && _ediListeners.Count > 0;
        _addFacilityButton.Enabled = enabled && IsMultiFacility;
        _updateFacilityButton.Enabled = enabled && IsMultiFacility && SelectedFacilityIndex() >= 0;
        _removeFacilityButton.Enabled = enabled && IsMultiFacility && SelectedFacilityIndex() >= 0;
        _saveAndConnectButton.Enabled = enabled;
        _saveButton.Enabled = enabled;
        _importButton.Enabled = enabled;
        _setGatewayRegistrationCredentialButton.Enabled = enabled;
        _setServiceBusCredentialButton.Enabled = enabled && UsesServiceBusDelivery;
        _setBlobArchiveCredentialButton.Enabled = enabled && UsesBlobStorageDelivery;
        _setClientCertificateButton.Enabled = enabled && GatewayDeliveryModes.RequiresGatewayClientCertificate(SelectedDeliveryMode);
        // The Test button follows provisioning alone, so it remains usable while the configuration
        // is locked.
        _testButton.Enabled = IsProvisionedForSelectedDeliveryMode();
        // Enable Edit and Disable Edit are always in opposite states.
        _enableEditButton.Enabled = !enabled;
        _disableEditButton.Enabled = enabled;
        UpdateDeliveryModeState();
        UpdateSftpState();
        UpdateApiState();
        // UpdateActionState runs last and sets several of the same buttons again. In particular,
        // it makes Save and Connect also require provisioning, which the assignment above does not
        // check.
        UpdateActionState();
    }

    /// <summary>
    /// Recomputes button states from _editEnabled and the current provisioning result, then
    /// refreshes the four credential status displays. Plain Save needs only edit mode, while Save
    /// and Connect also needs provisioning.
    /// </summary>
    private void UpdateActionState()
    {
        var provisioned = IsProvisionedForSelectedDeliveryMode();
        _saveAndConnectButton.Enabled = _editEnabled && provisioned;
        _saveButton.Enabled = _editEnabled;
        _importButton.Enabled = _editEnabled;
        _setGatewayRegistrationCredentialButton.Enabled = _editEnabled;
        _setServiceBusCredentialButton.Enabled = _editEnabled && UsesServiceBusDelivery;
        _setBlobArchiveCredentialButton.Enabled = _editEnabled && UsesBlobStorageDelivery;
        _setClientCertificateButton.Enabled = _editEnabled && GatewayDeliveryModes.RequiresGatewayClientCertificate(SelectedDeliveryMode);
        _testButton.Enabled = provisioned;
        _sendQaServiceBusTestMessage.Enabled = _editEnabled && UsesServiceBusDelivery;
        _addListenerButton.Enabled = _editEnabled;
        _upsertListenerButton.Enabled = _editEnabled;
        _removeListenerButton.Enabled = _editEnabled && _listeners.Count > 1;
        _addSftpListenerButton.Enabled = _editEnabled && _sftpEnabled.Checked;
        _upsertSftpListenerButton.Enabled = _editEnabled && _sftpEnabled.Checked;
        _removeSftpListenerButton.Enabled = _editEnabled && _sftpEnabled.Checked && _sftpListeners.Count > 0;
        UpdateServiceBusCredentialStatus();
        UpdateBlobArchiveCredentialStatus();
        UpdateClientCertificateStatus();
        UpdateGatewayRegistrationCredentialStatus();
    }

    /// <summary>
    /// Decides whether the selected delivery mode has what it needs. A mode that requires a client
    /// certificate needs both a cloud URL and a configured certificate. Service Bus needs a
    /// connection string, and Blob Storage needs a container URL. A mode that uses neither Service
    /// Bus nor Blob Storage passes only if it has a cloud URL.
    /// </summary>
    private bool IsProvisionedForSelectedDeliveryMode()
    {
        if (GatewayDeliveryModes.RequiresGatewayClientCertificate(SelectedDeliveryMode)
            && (string.IsNullOrWhiteSpace(_cloudUrl.Text) || !HasConfiguredClientCertificate()))
        {
            return false;
        }

        if (UsesServiceBusDelivery && string.IsNullOrWhiteSpace(_serviceBusConnectionString.Text))
        {
            return false;
        }

        if (UsesBlobStorageDelivery
            && string.IsNullOrWhiteSpace(_blobArchiveContainerUrl.Text))
        {
            return false;
        }

        // For example, Blob delivery with a container URL and an empty cloud URL passes here,
        // unless its mode also requires a client certificate, which the first check would already
        // have rejected.
        return UsesServiceBusDelivery
            || UsesBlobStorageDelivery
            || !string.IsNullOrWhiteSpace(_cloudUrl.Text);
    }

    /// <summary>
    /// The message is chosen by which delivery kinds are selected, not by which check failed. For
    /// example, a Service Bus mode missing its client certificate still gets the Service Bus access
    /// message.
    /// </summary>
    private void SetMissingProvisioningStatus()
    {
        SetStatus(UsesServiceBusDelivery && UsesBlobStorageDelivery
            ? "Service Bus and Blob Storage access are both required. Configure both credentials."
            : UsesServiceBusDelivery
            ? "Azure Service Bus access is missing. Click Enable Edit, then Set Access or import the onboarding profile."
            : UsesBlobStorageDelivery
            ? "Azure Blob Storage access is missing. Click Enable Edit, then Set Blob Access and provide a container SAS URL."
            : "Onboarding profile incomplete. Click Enable Edit, then Import Profile to load cloud gateway settings.");
    }
}
