/*
 * Backs the gateway configurator window: it maps the form's combo-box labels to and from the
 * delivery, routing and payload values in ElriTec.Shared, and it checks the entered settings
 * before they are used, throwing InvalidOperationException with the first problem found. A group
 * of Update methods recomputes which inputs are enabled and what the credential status labels say,
 * from the feature checkboxes, the selected modes and the shared _editEnabled flag. Service Bus
 * entity names are suggested and previewed through ServiceBusEntityResolver. The Windows service
 * is started, stopped and queried by running sc.exe and reading its text output.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using Azure.Storage.Blobs;
using Azure.Messaging.ServiceBus;
using ElriTec.Shared;

namespace ElriTec.Gateway.Configurator;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Every sc.exe call appends this name, so it must match the name the service is installed
    /// under.
    /// </summary>
    private const string ServiceName = "ElriTecGateway";
    /// <summary>
    /// The pattern holds the {tenantId} and {hospitalId} placeholders. For example, tenant "t1"
    /// with hospital "h2" would give "t1-h2-hl7-events".
    /// </summary>
    private const string DefaultServiceBusEntityPattern = "{tenantId}-{hospitalId}-hl7-events";
    /// <summary>
    /// This name has no tenant or hospital part, so the same entity name would serve every
    /// hospital.
    /// </summary>
    private const string LegacySharedServiceBusEntityName = "hl7-events";
    /// <summary>
    /// This is a plain example name that follows the pattern's shape. It has no braces, so it is
    /// not a template to be filled in.
    /// </summary>
    private const string DefaultServiceBusEntitySuggestion = "tenant-hospital-hl7-events";
    /// <summary>
    /// These strings are the visible combo-box items; the Selected properties and the LabelFor
    /// methods compare against them in both directions, so renaming one changes what a stored mode
    /// loads as and what a selection saves as.
    /// </summary>
    private const string SingleDestinationRoutingLabel = "Single destination";
    private const string EntityPerHospitalRoutingLabel = "Entity per hospital";
    private const string Hl7PayloadTypeLabel = "HL7 batch";
    private const string CustomPayloadTypeLabel = "Custom data";
    private const string ServiceBusDeliveryLabel = "Service Bus";
    private const string BlobStorageDeliveryLabel = "Blob Storage";
    private const string BothDeliveryLabel = "Both";
    private const string LegacyCloudDeliveryLabel = "Existing cloud delivery (read-only)";
    /// <summary>
    /// Display text for the two deployment choices, kept beside the other selector labels.
    /// </summary>
    private const string SingleFacilityDeploymentLabel = "Single Facility";
    private const string MultiFacilityDeploymentLabel = "Multi Facility";
    private readonly Button _addFacilityButton;
    private readonly Button _updateFacilityButton;
    private readonly Button _removeFacilityButton;
    private readonly Button _addListenerButton;
    private readonly Button _upsertListenerButton;
    private readonly Button _removeListenerButton;
    private readonly Button _setSftpServiceBusCredentialButton;
    private readonly Button _addEdiButton;
    private readonly Button _editEdiButton;
    private readonly Button _removeEdiButton;
    private readonly Button _addSftpListenerButton;
    private readonly Button _upsertSftpListenerButton;
    private readonly Button _removeSftpListenerButton;
    private readonly Button _saveAndConnectButton;
    private readonly Button _saveButton;
    private readonly Button _importButton;
    private readonly Button _setGatewayRegistrationCredentialButton;
    private readonly Button _setServiceBusCredentialButton;
    private readonly Button _setBlobArchiveCredentialButton;
    private readonly Button _setClientCertificateButton;
    private readonly Button _testButton;
    private readonly Button _enableEditButton;
    private readonly Button _disableEditButton;
    private readonly Button _startServiceButton;
    private readonly Button _stopServiceButton;
    private readonly Button _restartServiceButton;
    private readonly Button _checkStatusButton;
    /// <summary>
    /// The whole row is shown or hidden as one control by UpdateDeliveryModeState, rather than each
    /// certificate input on its own.
    /// </summary>
    private readonly Control _clientCertificateRow;
    /// <summary>
    /// These flags are kept per grid, so one grid can refresh while the others are left alone.
    /// </summary>
    private bool _isRefreshingFacilityGrid;
    private bool _applyingConfiguration;
    private bool _isRefreshingListenerGrid;
    private bool _isRefreshingSftpGrid;
    /// <summary>
    /// The Update methods AND this into the Enabled state of selectors and buttons, while plain
    /// text inputs follow only their feature switch.
    /// </summary>
    private bool _editEnabled;
    /// <summary>
    /// Of this palette, RefreshServiceStatus uses Accent for a running service and Warning for
    /// every other state.
    /// </summary>
    private static readonly Color AppBackground = Color.FromArgb(244, 247, 250);
    private static readonly Color CardBackground = Color.White;
    private static readonly Color TextPrimary = Color.FromArgb(15, 23, 42);
    private static readonly Color TextSecondary = Color.FromArgb(100, 116, 139);
    private static readonly Color Accent = Color.FromArgb(13, 148, 136);
    private static readonly Color AccentDark = Color.FromArgb(15, 118, 110);
    private static readonly Color HeaderBackground = Color.FromArgb(15, 23, 42);
    private static readonly Color HeaderSecondary = Color.FromArgb(148, 163, 184);
    private static readonly Color BorderColor = Color.FromArgb(203, 213, 225);
    private static readonly Color NavigationBackground = Color.FromArgb(241, 245, 249);
    private static readonly Color Warning = Color.FromArgb(180, 83, 9);

    /// <summary>
    /// Written and read as the agent's bootstrapper writes it: camelCase, indented, read without
    /// regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private enum ButtonStyle
    {
        Primary,
        Secondary,
        Ghost
    }

    /// <summary>
    /// A ComboBox shows an item through ToString, so the list displays the name while the selected
    /// item still carries HospitalId.
    /// </summary>
    internal sealed record HospitalChoice(string HospitalId, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }

    internal sealed record FacilityGridRow(int SourceIndex, string HospitalId, string Name, string Status);

    internal sealed record ListenerGridRow(int SourceIndex, string Name, string Hospital, string AllowedSenderIps, int Port, string MessageTypes, string Msh3, string Msh4);

    internal sealed record SftpGridRow(string Name, string Hospital, string Server, string InboundFolder, string Payload, string MessageTypes, string Destination);

    /// <summary>
    /// The agent's own settings file (Program.GetMutableConfigurationPath), so a saved draft is what
    /// the service reads at its next start.
    /// </summary>
    private static string ConfigPath() => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElriTec", "Gateway", "appsettings.json")
        : "/etc/elritec/gateway/appsettings.json";

    /// <summary>
    /// Where earlier installs kept the settings: the file the bootstrapper writes beside the
    /// gateway's programs.
    /// </summary>
    private static string LegacyConfigPath() => Path.Combine(AppContext.BaseDirectory, "appsettings.Production.json");

    /// <summary>
    /// Reads the combo's label back into a mode value; a label not listed here, or no selection at
    /// all (a null label), falls through to Service Bus delivery.
    /// </summary>
    private string SelectedDeliveryMode => _deliveryMode.SelectedItem?.ToString() switch
    {
        BlobStorageDeliveryLabel => GatewayDeliveryModes.AzureBlobStorage,
        BothDeliveryLabel => GatewayDeliveryModes.AzureServiceBusAndBlobStorage,
        LegacyCloudDeliveryLabel => GatewayDeliveryModes.ElriTecCloud,
        _ => GatewayDeliveryModes.AzureServiceBus
    };

    /// <summary>
    /// The main and SFTP routing selectors share the label test in RoutingModeFor.
    /// </summary>
    private string SelectedServiceBusRoutingMode => RoutingModeFor(_serviceBusRoutingMode);

    private string SelectedSftpServiceBusRoutingMode => RoutingModeFor(_sftpServiceBusRoutingMode);

    /// <summary>
    /// Only the exact Custom data label gives CustomData; any other item, and no selection, gives
    /// Hl7Batch.
    /// </summary>
    private string SelectedSftpPayloadType => Equals(_sftpPayloadType.SelectedItem, CustomPayloadTypeLabel) ? SftpPayloadTypes.CustomData : SftpPayloadTypes.Hl7Batch;

    /// <summary>
    /// Both flags are recomputed from the combo on every read, so they follow a new selection at
    /// once.
    /// </summary>
    private bool UsesServiceBusDelivery => GatewayDeliveryModes.UsesServiceBus(SelectedDeliveryMode);

    private bool UsesBlobStorageDelivery => GatewayDeliveryModes.UsesBlobStorage(SelectedDeliveryMode);

    /// <summary>
    /// Equals compares the selected item with the label string, so only that exact label gives
    /// per-hospital routing; anything else is single-entity.
    /// </summary>
    private static string RoutingModeFor(ComboBox selector) =>
        Equals(selector.SelectedItem, EntityPerHospitalRoutingLabel) ? ServiceBusRoutingModes.QueuePerHospital : ServiceBusRoutingModes.SingleEntity;

    /// <summary>
    /// The order matters: a combined mode passes both the Service Bus and the Blob test, so it is
    /// checked first; a mode that matches none of the tests is shown as Service Bus.
    /// </summary>
    private static string DeliveryLabelFor(string deliveryMode) =>
        GatewayDeliveryModes.UsesServiceBus(deliveryMode) && GatewayDeliveryModes.UsesBlobStorage(deliveryMode) ? BothDeliveryLabel
        : GatewayDeliveryModes.UsesBlobStorage(deliveryMode) ? BlobStorageDeliveryLabel
        : GatewayDeliveryModes.IsCloud(deliveryMode) ? LegacyCloudDeliveryLabel
        : ServiceBusDeliveryLabel;

    /// <summary>
    /// The stored mode is matched without regard to case, so a value written in any case still
    /// loads as the per-hospital label.
    /// </summary>
    private static string RoutingLabelFor(string routingMode) =>
        string.Equals(routingMode, ServiceBusRoutingModes.QueuePerHospital, StringComparison.OrdinalIgnoreCase) ? EntityPerHospitalRoutingLabel : SingleDestinationRoutingLabel;

    /// <summary>
    /// Custom data is tested before X12; anything matching neither shows as an HL7 batch.
    /// </summary>
    private static string PayloadTypeLabelFor(string payloadType) =>
        SftpPayloadTypes.IsCustomData(payloadType) ? CustomPayloadTypeLabel : SftpPayloadTypes.IsX12(payloadType) ? "X12 EDI" : Hl7PayloadTypeLabel;

    /// <summary>
    /// Either a store thumbprint or a PFX path counts as configured.
    /// </summary>
    private bool HasConfiguredClientCertificate() =>
        !string.IsNullOrWhiteSpace(_clientCertificateThumbprint) || !string.IsNullOrWhiteSpace(_clientCertificatePath);

    /// <summary>
    /// The base URL a saved endpoint was built from: "https://host/gateway/heartbeat" gives
    /// "https://host".
    /// </summary>
    private static string BaseCloudUrl(Uri endpoint)
    {
        // AbsolutePath excludes the query string, so a query on the saved endpoint never reaches
        // the result.
        var path = endpoint.AbsolutePath;
        var gatewayIndex = path.IndexOf("/gateway", StringComparison.OrdinalIgnoreCase);
        return endpoint.GetLeftPart(UriPartial.Authority) + (gatewayIndex >= 0 ? path[..gatewayIndex] : path).TrimEnd('/');
    }

    private string NormalizedCloudBaseUrl()
    {
        var baseUrl = GatewayCloudEndpointNormalizer.NormalizeBaseUrl(_cloudUrl.Text);
        // A result that does not parse as an absolute URI counts as missing, and the message tells
        // the person how to load it.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
        {
            throw new InvalidOperationException("Elritec Cloud URL is missing. Click Enable Edit, then Import Profile to load the onboarding profile.");
        }

        return baseUrl;
    }

    /// <summary>
    /// The SFTP destination uses its own routing mode, entity name and pattern but the shared
    /// tenant and gateway IDs, resolved for the hospital picked on the SFTP tab.
    /// </summary>
    private string ResolveSftpServiceBusEntityName() => ServiceBusEntityResolver.Resolve(
        SelectedSftpServiceBusRoutingMode,
        _sftpServiceBusQueueOrTopic.Text.Trim(),
        _sftpServiceBusHospitalQueueNameFormat.Text.Trim(),
        _tenantId.Text.Trim(),
        SelectedHospital(_sftpHospital),
        _gatewayId.Text.Trim());

    private void SetStatus(string message) => _status.Text = message;

    private void ShowError(string message) =>
        MessageBox.Show(this, message, "Gateway Configurator", MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>
    /// Whitespace-only text counts as missing. Throwing instead of returning lets ValidateInputs
    /// stop at the first problem.
    /// </summary>
    private static void Require(TextBox input, string message)
    {
        if (string.IsNullOrWhiteSpace(input.Text))
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// " ADT, ,ORU " gives ["ADT", "ORU"].
    /// </summary>
    private static List<string> SplitCsv(string value) =>
        [.. value.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)];

    /// <summary>
    /// "  x " gives "x", and a blank or whitespace-only value gives null.
    /// </summary>
    private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// " inbound\NWND/ " gives "/inbound/NWND"; blank stays blank so that the required-folder
    /// check still sees it.
    /// </summary>
    private static string NormalizeSftpPath(string path) => string.IsNullOrWhiteSpace(path)
        ? string.Empty
        : "/" + string.Join("/", path.Replace('\\', '/').Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// " /hl7/ " gives "/hl7", and a blank path gives "/". Only the outer slashes are trimmed, so
    /// inner ones stay.
    /// </summary>
    private static string NormalizeApiPath(string path) => "/" + path.Trim().Trim('/');

    /// <summary>
    /// The short form always demands the registration key and only asks for a Service Bus
    /// credential when the caller passes true.
    /// </summary>
    private void ValidateInputs(bool requireServiceBusCredential, List<GatewayListenerOptions> listeners, List<SftpBulkFileListenerOptions> sftpListeners)
        => ValidateInputs(allowPlaceholderApiKey: false, listeners, sftpListeners, requireServiceBusCredential);

    /// <summary>
    /// Checks the settings the agent validates at start, in the order a person fills them in; the
    /// first problem throws with its message. A connection test may run before the registration
    /// key is set.
    /// </summary>
    private void ValidateInputs(bool allowPlaceholderApiKey, IReadOnlyCollection<GatewayListenerOptions> listeners,
        IReadOnlyCollection<SftpBulkFileListenerOptions> sftpListeners, bool requireServiceBusCredential = false)
    {
        // Identity fields come first, so a blank tenant is reported before any other problem.
        Require(_tenantId, "Tenant / Organization ID is required.");
        Require(_hospitalId, "Primary Hospital / Facility ID is required.");
        Require(_gatewayId, "Gateway Device ID is required.");
        if (!allowPlaceholderApiKey)
        {
            Require(_apiKey, "Gateway registration is missing. Click Set Registration and paste the gateway registration key.");
        }

        // The policy is given the deployment model, the primary hospital and the effective
        // facility list; a non-null result is the message to show.
        var facilityError = GatewayFacilityPolicy.Validate(SelectedDeploymentModel, _hospitalId.Text, EffectiveFacilities());
        if (facilityError is not null)
        {
            throw new InvalidOperationException(facilityError);
        }

        // The certificate is demanded only for delivery modes that need one; other modes pass with
        // no certificate set.
        if (GatewayDeliveryModes.RequiresGatewayClientCertificate(SelectedDeliveryMode) && !HasConfiguredClientCertificate())
        {
            throw new InvalidOperationException("The gateway mTLS certificate is missing. Click Set Certificate.");
        }

        if (UsesServiceBusDelivery)
        {
            // Callers decide whether the connection string must already be present; the entity
            // name below is required either way.
            if (requireServiceBusCredential)
            {
                Require(_serviceBusConnectionString, "Service Bus credential is missing. Click Set Access and paste the customer's send-only connection string.");
            }

            Require(_serviceBusQueueOrTopic, "Service Bus entity name is required.");
            // The naming pattern matters only for per-hospital routing, so single-destination
            // routing passes with it blank.
            if (SelectedServiceBusRoutingMode == ServiceBusRoutingModes.QueuePerHospital)
            {
                Require(_serviceBusHospitalQueueNameFormat, "Hospital entity naming pattern is required for entity-per-hospital routing.");
            }
        }

        // The container URL must parse as absolute and use https; an http URL or a bare container
        // name fails.
        if (UsesBlobStorageDelivery && !(Uri.TryCreate(_blobArchiveContainerUrl.Text.Trim(), UriKind.Absolute, out var container) && container.Scheme == Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("Azure Blob Storage access must be an HTTPS container SAS URL. Click Set Blob Access.");
        }

        Require(_outboxPath, "Local Retry Queue folder is required.");
        // MLLP listeners count just by being in the list, while SFTP folders count only when
        // enabled; the check fails only when MLLP, SFTP and the API are all absent.
        if (listeners.Count == 0 && !sftpListeners.Any(listener => listener.Enabled) && !_apiEnabled.Checked)
        {
            throw new InvalidOperationException("At least one MLLP, SFTP, or API interface is required.");
        }

        // API fields are checked only when the API interface is switched on.
        if (_apiEnabled.Checked)
        {
            ValidateApiListener();
        }
    }

    private void ValidateApiListener()
    {
        Require(_apiName, "Vendor API interface name is required.");
        Require(_vendorApiKey, "Vendor API key is required.");
        // The selected API hospital must be among the hospitals this gateway serves; a non-null
        // result is the message.
        var hospitalError = GatewayFacilityPolicy.ValidateInterfaceHospital(_apiName.Text.Trim(), SelectedHospital(_apiHospitalId), AuthorizedHospitalIds());
        if (hospitalError is not null)
        {
            throw new InvalidOperationException(hospitalError);
        }

        if (!IpAllowlistPolicy.TryValidateRanges(SplitCsv(_apiAllowedSenderIpRanges.Text), out var ipError))
        {
            throw new InvalidOperationException($"Allowed Vendor IPs / CIDRs is invalid: {ipError}");
        }

        // Comparing the two emptiness tests for equality catches both cases: both blank and both
        // filled fail, and exactly one filled passes.
        if (_apiRequireHttps.Checked && string.IsNullOrWhiteSpace(_apiServerCertificateThumbprint.Text) == string.IsNullOrWhiteSpace(_apiServerCertificatePath.Text))
        {
            throw new InvalidOperationException("The HTTPS vendor API requires exactly one server certificate thumbprint or PFX path.");
        }
    }

    private void DeliveryModeSelectionChanged()
    {
        // Suggestions are synced first so the entity text is current when the state methods read
        // it; action buttons are updated last.
        SyncServiceBusEntitySuggestions();
        UpdateDeliveryModeState();
        UpdateActionState();
    }

    /// <summary>
    /// Service Bus fields apply only to Service Bus delivery and Blob fields only to Blob delivery;
    /// the certificate row is shown only for the modes that need a gateway certificate.
    /// </summary>
    private void UpdateDeliveryModeState()
    {
        var serviceBus = UsesServiceBusDelivery;
        _serviceBusQueueOrTopic.Enabled = serviceBus;
        // The routing selector also needs edit mode, while the text fields follow only the
        // delivery mode.
        _serviceBusRoutingMode.Enabled = _editEnabled && serviceBus;
        // The pattern field is enabled only for per-hospital routing, matching what ValidateInputs
        // requires.
        _serviceBusHospitalQueueNameFormat.Enabled = serviceBus && SelectedServiceBusRoutingMode == ServiceBusRoutingModes.QueuePerHospital;
        _effectiveServiceBusEntity.Enabled = serviceBus;
        // The archive path stays editable whenever a container URL is stored, even if Blob
        // delivery is not selected.
        _blobArchivePath.Enabled = UsesBlobStorageDelivery || !string.IsNullOrWhiteSpace(_blobArchiveContainerUrl.Text);
        _clientCertificateRow.Visible = GatewayDeliveryModes.RequiresGatewayClientCertificate(SelectedDeliveryMode);
        UpdateEffectiveServiceBusEntity();
    }

    private void UpdateEffectiveServiceBusEntity()
    {
        // Per-hospital routing previews one name for each authorized hospital, sorted;
        // single-destination routing previews only the primary hospital.
        var hospitals = SelectedServiceBusRoutingMode == ServiceBusRoutingModes.QueuePerHospital ? AuthorizedHospitalIds().OrderBy(id => id).ToArray() : [_hospitalId.Text.Trim()];
        // Distinct drops repeated names, so an entity that several hospitals share is listed once.
        _effectiveServiceBusEntity.Text = string.Join(", ", hospitals.Select(hospitalId => ServiceBusEntityResolver.Resolve(
            SelectedServiceBusRoutingMode,
            _serviceBusQueueOrTopic.Text.Trim(),
            _serviceBusHospitalQueueNameFormat.Text.Trim(),
            _tenantId.Text.Trim(),
            hospitalId,
            _gatewayId.Text.Trim())).Distinct());
    }

    /// <summary>
    /// Suggests "{tenant}-{hospital}-hl7-events" as the entity name; an entity field that is blank
    /// or still holds an earlier suggestion (or the old shared name) follows the new one, while a
    /// name the person typed is kept.
    /// </summary>
    private void SyncServiceBusEntitySuggestions()
    {
        // When either ID is blank the fixed suggestion is used; otherwise the pattern is passed as
        // both the name and the format, so the per-hospital resolution fills its placeholders.
        var suggestion = string.IsNullOrWhiteSpace(_tenantId.Text) || string.IsNullOrWhiteSpace(_hospitalId.Text)
            ? DefaultServiceBusEntitySuggestion
            : ServiceBusEntityResolver.Resolve(ServiceBusRoutingModes.QueuePerHospital, DefaultServiceBusEntityPattern, DefaultServiceBusEntityPattern,
                _tenantId.Text, _hospitalId.Text, _gatewayId.Text);
        // A field is overwritten only if it is blank or still holds a suggestion, so a name the
        // person typed survives a change of tenant or hospital.
        if (IsSuggestion(_serviceBusQueueOrTopic.Text, _serviceBusEntitySuggestion))
        {
            _serviceBusQueueOrTopic.Text = suggestion;
        }

        if (IsSuggestion(_sftpServiceBusQueueOrTopic.Text, _sftpServiceBusEntitySuggestion))
        {
            _sftpServiceBusQueueOrTopic.Text = suggestion;
        }

        // The new suggestion is stored only after the checks above, because IsSuggestion must
        // compare against the previous one; storing it first would make the old text look like a
        // typed name.
        _serviceBusEntitySuggestion = suggestion;
        _sftpServiceBusEntitySuggestion = suggestion;
        UpdateEffectiveServiceBusEntity();
    }

    /// <summary>
    /// Comparison uses trimmed text and ignores case, so " HL7-EVENTS " counts as the shared name
    /// and is replaced.
    /// </summary>
    private static bool IsSuggestion(string value, string previousSuggestion) =>
        string.IsNullOrWhiteSpace(value)
        || string.Equals(value.Trim(), previousSuggestion, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value.Trim(), DefaultServiceBusEntitySuggestion, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value.Trim(), LegacySharedServiceBusEntityName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SFTP inputs follow the interface switch; the separate Service Bus fields apply only when the
    /// folder does not use the primary destination and delivery uses Service Bus.
    /// </summary>
    private void UpdateSftpState()
    {
        // Text inputs and the grid follow only the SFTP switch; selectors and the credential
        // button below also need edit mode.
        var enabled = _sftpEnabled.Checked;
        foreach (Control input in new Control[]
                 {
                     _sftpName, _sftpHost, _sftpPort, _sftpUsername, _sftpPassword, _sftpPrivateKeyPath, _sftpPrivateKeyPassphrase,
                     _sftpHostKeySha256, _sftpInboundPath, _sftpProcessingPath, _sftpArchivePath, _sftpErrorPath, _sftpFilePatterns,
                     _sftpPollIntervalSeconds, _sftpStableFileSeconds, _sftpMaxFileBytes, _sftpMaxMessagesPerFile, _sftpGrid
                 })
        {
            input.Enabled = enabled;
        }

        _sftpPayloadType.Enabled = _editEnabled && enabled;
        // The hospital picker matters only with several facilities, so it stays disabled in
        // single-facility deployments.
        _sftpHospital.Enabled = _editEnabled && enabled && IsMultiFacility;
        _sftpUseDefaultServiceBusDestination.Enabled = _editEnabled && enabled && UsesServiceBusDelivery;
        // A separate destination applies only when SFTP is on, delivery uses Service Bus, and the
        // folder does not reuse the MLLP destination.
        var separateDestination = enabled && UsesServiceBusDelivery && !_sftpUseDefaultServiceBusDestination.Checked;
        _setSftpServiceBusCredentialButton.Enabled = _editEnabled && enabled && UsesServiceBusDelivery;
        _sftpServiceBusQueueOrTopic.Enabled = separateDestination;
        _sftpServiceBusRoutingMode.Enabled = _editEnabled && separateDestination;
        _sftpServiceBusHospitalQueueNameFormat.Enabled = separateDestination && SelectedSftpServiceBusRoutingMode == ServiceBusRoutingModes.QueuePerHospital;
        // The credential label reads the reuse checkbox, so it is refreshed here; action buttons
        // are updated last.
        UpdateSftpServiceBusCredentialStatus();
        UpdateSftpPayloadTypeState();
        UpdateActionState();
    }

    /// <summary>
    /// HL7 folders check MSH-9/MSH-3/MSH-4; a CustomData folder names its event type instead.
    /// </summary>
    private void UpdateSftpPayloadTypeState()
    {
        // An HL7 filter and a custom event type are mutually exclusive: each is enabled only for
        // its payload type, and all stay disabled while SFTP is off.
        var customData = SftpPayloadTypes.IsCustomData(SelectedSftpPayloadType);
        _sftpCustomEventType.Enabled = _sftpEnabled.Checked && customData;
        _sftpAllowedMessageTypes.Enabled = _sftpEnabled.Checked && !customData;
        _sftpMsh3.Enabled = _sftpEnabled.Checked && !customData;
        _sftpMsh4.Enabled = _sftpEnabled.Checked && !customData;
    }

    private void UpdateApiState()
    {
        var enabled = _apiEnabled.Checked;
        foreach (Control input in new Control[]
                 {
                     _apiName, _apiBindIp, _apiPath, _vendorApiKey, _apiAllowedSenderIpRanges, _apiAllowedMessageTypes, _apiMsh3, _apiMsh4
                 })
        {
            input.Enabled = enabled;
        }

        // Numeric, choice and switch inputs also need edit mode, unlike the text inputs above.
        _apiPort.Enabled = _editEnabled && enabled;
        _apiPayloadType.Enabled = _editEnabled && enabled;
        _apiMaxRequestBytes.Enabled = _editEnabled && enabled;
        _apiRequireHttps.Enabled = _editEnabled && enabled;
        _apiHospitalId.Enabled = _editEnabled && enabled && IsMultiFacility;
        _apiCustomEventType.Enabled = enabled && Equals(_apiPayloadType.SelectedItem, SftpPayloadTypes.CustomData);
        // Certificate inputs apply only when HTTPS is required, matching the exactly-one check in
        // ValidateApiListener.
        _apiServerCertificateThumbprint.Enabled = enabled && _apiRequireHttps.Checked;
        _apiServerCertificatePath.Enabled = enabled && _apiRequireHttps.Checked;
        _apiServerCertificatePassword.Enabled = enabled && _apiRequireHttps.Checked;
    }

    /// <summary>
    /// Only presence is reported; the stored key is never shown.
    /// </summary>
    private void UpdateGatewayRegistrationCredentialStatus() =>
        _gatewayRegistrationCredentialStatus.Text = string.IsNullOrWhiteSpace(_apiKey.Text) ? "Not configured" : "Configured (registration key stored)";

    /// <summary>
    /// Shows where the credential points, never the key: namespace, policy and fingerprint.
    /// </summary>
    private void UpdateServiceBusCredentialStatus() =>
        _serviceBusCredentialStatus.Text = DescribeServiceBusCredential(_serviceBusConnectionString.Text);

    /// <summary>
    /// When the folder reuses the MLLP destination its own connection string is not described.
    /// </summary>
    private void UpdateSftpServiceBusCredentialStatus() =>
        _sftpServiceBusCredentialStatus.Text = _sftpUseDefaultServiceBusDestination.Checked
            ? "Using MLLP destination"
            : DescribeServiceBusCredential(_sftpServiceBusConnectionString.Text);

    /// <summary>
    /// Blank gives "Not configured"; otherwise the namespace host, access-key name and fingerprint
    /// come from ServiceBusCredentialIntrospection, never the key.
    /// </summary>
    private static string DescribeServiceBusCredential(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return "Not configured";
        }

        var summary = ServiceBusCredentialIntrospection.FromConnectionString(connectionString);
        return $"Configured: {summary.NamespaceHost} ({summary.SharedAccessKeyName}, fingerprint {summary.Fingerprint})";
    }

    /// <summary>
    /// The SAS query is the secret, so only the account and container are shown.
    /// </summary>
    private void UpdateBlobArchiveCredentialStatus() =>
        _blobArchiveCredentialStatus.Text = Uri.TryCreate(_blobArchiveContainerUrl.Text.Trim(), UriKind.Absolute, out var container)
            ? "Configured: " + container.GetLeftPart(UriPartial.Path)
            : UsesBlobStorageDelivery ? "Not configured" : "Disabled";

    /// <summary>
    /// A thumbprint wins when both are set; a PFX is shown by file name only, without its folder.
    /// </summary>
    private void UpdateClientCertificateStatus() =>
        _clientCertificateStatus.Text = !string.IsNullOrWhiteSpace(_clientCertificateThumbprint)
            ? "Configured: LocalMachine\\My " + NormalizeThumbprint(_clientCertificateThumbprint)
            : !string.IsNullOrWhiteSpace(_clientCertificatePath)
                ? "Configured: PFX " + Path.GetFileName(_clientCertificatePath)
                : "Not configured";

    /// <summary>
    /// Runs "sc.exe {command} ElriTecGateway" and shows its answer; the state label is refreshed
    /// afterwards.
    /// </summary>
    private void RunServiceCommand(string command)
    {
        try
        {
            var (exitCode, output) = RunServiceControl(command);
            // On failure only the last non-blank output line is shown, which in sc.exe output
            // usually holds the reason.
            SetStatus(exitCode == 0
                ? $"Service {command} requested."
                : $"Service {command} failed: {output.Split('\n').Select(line => line.Trim()).LastOrDefault(line => line.Length > 0)}");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ShowError($"Could not run the Windows service control manager: {ex.Message}");
        }

        // The state label is refreshed even after an error, so it never shows a stale state.
        RefreshServiceStatus();
    }

    private void RestartServiceFromButton() => RestartService("Restarting the gateway service...");

    private void RestartServiceAfterSave() => RestartService("Configuration saved. Restarting the gateway service to apply it...");

    /// <summary>
    /// A stopped service is simply started; a running one is stopped first, waiting up to 30
    /// seconds for it to stop.
    /// </summary>
    private void RestartService(string status)
    {
        SetStatus(status);
        // Only RUNNING triggers a stop; a stopped, pending or unknown state goes straight to
        // start.
        if (QueryServiceState() == "RUNNING")
        {
            RunServiceCommand("stop");
            // Polling every 250 ms gives about 120 checks; when the deadline passes, start is
            // still requested.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (QueryServiceState() != "STOPPED" && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(250);
            }
        }

        RunServiceCommand("start");
    }

    private void RefreshServiceStatus()
    {
        // An empty state and null give different texts: the service is not installed versus sc.exe
        // could not be run.
        var state = QueryServiceState();
        _serviceState.Text = state switch
        {
            "RUNNING" => "Service running",
            "STOPPED" => "Service stopped",
            "" => "Service not installed",
            null => "Service status unavailable",
            _ => "Service " + state.ToLowerInvariant().Replace('_', ' ')
        };
        _serviceState.ForeColor = state == "RUNNING" ? Accent : Warning;
    }

    /// <summary>
    /// The STATE word of "sc.exe query", e.g. RUNNING; empty when the service is not installed and
    /// null when service control cannot be reached.
    /// </summary>
    private static string? QueryServiceState()
    {
        try
        {
            var (exitCode, output) = RunServiceControl("query");
            // sc.exe prints a line such as "STATE : 4 RUNNING"; the first line starting with STATE
            // is used.
            var stateLine = output.Split('\n').FirstOrDefault(line => line.Trim().StartsWith("STATE", StringComparison.OrdinalIgnoreCase));
            // The last word of that line is the state. A nonzero exit or no STATE line gives
            // empty, which the status label reports as not installed.
            return exitCode == 0 && stateLine is not null ? stateLine.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Last() : string.Empty;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only launch failures reach here, and null tells callers service control was
            // unreachable.
            return null;
        }
    }

    private static (int ExitCode, string Output) RunServiceControl(string command)
    {
        // Output can be redirected only with UseShellExecute off; CreateNoWindow keeps a console
        // from flashing.
        var startInfo = new System.Diagnostics.ProcessStartInfo("sc.exe", $"{command} {ServiceName}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        using var process = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start sc.exe.");
        // Both streams are read and joined so error text reaches the callers' messages.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        // ExitCode can be read only after the process has exited, so the wait comes first.
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
