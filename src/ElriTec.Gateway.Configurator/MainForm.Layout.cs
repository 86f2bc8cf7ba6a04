/*
 * Builds the gateway configurator window and sets the order in which it comes alive. Field
 * initializers create every input control with its default text. The constructor then sets value
 * ranges, drop-down items and change handlers, and composes the controls into a four-row shell
 * whose main area is a seven-tab TabControl. Only after the layout exists does it seed the
 * interface lists and sync the derived Service Bus names. It then loads existing configuration,
 * syncs the names again, refreshes service status and turns editing off. Change handlers are
 * attached before loading, so any values set during loading run the same refresh logic as typing.
 */
using ElriTec.Shared;

namespace ElriTec.Gateway.Configurator;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Field initializers cannot call instance members in C#, so the TextBox helper used throughout
    /// these declarations must be static. These defaults are in place before the constructor body
    /// runs.
    /// </summary>
    private readonly TextBox _tenantId = TextBox(string.Empty);
    private readonly TextBox _hospitalId = TextBox(string.Empty);
    private readonly ComboBox _deploymentModel = new();
    private readonly DataGridView _facilityGrid = new();
    private readonly TextBox _facilityId = TextBox(string.Empty);
    private readonly TextBox _facilityName = TextBox(string.Empty);
    private readonly TextBox _gatewayId = TextBox(string.Empty);
    /// <summary>
    /// Inputs that hold keys, passwords, connection strings or container URLs are created with the
    /// secret flag set. Plain identifiers and paths are not.
    /// </summary>
    private readonly TextBox _apiKey = TextBox(string.Empty, secret: true);
    private readonly TextBox _cloudUrl = TextBox(string.Empty);
    private readonly ComboBox _deliveryMode = new();
    private readonly TextBox _serviceBusConnectionString = TextBox(string.Empty, secret: true);
    /// <summary>
    /// Client certificate settings are kept as plain strings, not controls. In this layout the only
    /// certificate UI is the status label and the button wired to SetClientCertificate.
    /// </summary>
    private string _clientCertificateThumbprint = string.Empty;
    private string _clientCertificatePath = string.Empty;
    private string _clientCertificatePassword = string.Empty;
    private RalnodexSftpDeliveryOptions _ralnodexSftp = new();
    /// <summary>
    /// This default matches the initial value of _serviceBusEntitySuggestion. A fresh form
    /// therefore starts with the entity name equal to the suggestion.
    /// </summary>
    private readonly TextBox _serviceBusQueueOrTopic = TextBox("tenant-hospital-hl7-events");
    private readonly ComboBox _serviceBusRoutingMode = new();
    /// <summary>
    /// The pattern carries {tenantId} and {hospitalId} placeholders, used for entity-per-hospital
    /// routing.
    /// </summary>
    private readonly TextBox _serviceBusHospitalQueueNameFormat = TextBox("{tenantId}-{hospitalId}-hl7-events");
    /// <summary>
    /// Read-only display of the destination that results. The constructor makes it non-editable and
    /// removes it from tab order, and it is refreshed whenever the entity name or naming pattern
    /// changes.
    /// </summary>
    private readonly TextBox _effectiveServiceBusEntity = TextBox(string.Empty);
    private readonly TextBox _blobArchiveContainerUrl = TextBox(string.Empty, secret: true);
    private readonly TextBox _blobArchivePath = TextBox("hl7-archive");
    private readonly TextBox _listenerName = TextBox("adt-feed");
    /// <summary>
    /// This selector and the SFTP and API hospital selectors are all prepared by
    /// ConfigureHospitalSelector in the constructor, not filled here.
    /// </summary>
    private readonly ComboBox _listenerHospital = new();
    private readonly TextBox _bindIp = TextBox("0.0.0.0");
    /// <summary>
    /// NumericUpDown fields are declared bare; their minimum, maximum and default values are all
    /// set in the constructor.
    /// </summary>
    private readonly NumericUpDown _port = new();
    private readonly NumericUpDown _maxConcurrentConnections = new();
    private readonly NumericUpDown _idleTimeoutSeconds = new();
    private readonly NumericUpDown _maxFrameBytes = new();
    private readonly TextBox _allowedSenderIpRanges = TextBox("10.255.201.109");
    private readonly TextBox _allowedMessageTypes = TextBox("ADT");
    private readonly TextBox _msh3 = TextBox("EPIC");
    private readonly TextBox _msh4 = TextBox("ACME_MAIN");
    /// <summary>
    /// TLS and mutual TLS both start checked, so a new MLLP listener defaults to the strictest
    /// transport option.
    /// </summary>
    private readonly CheckBox _mllpRequireTls = new()
    {
        Text = "Require TLS",
        AutoSize = true,
        Checked = true,
    };
    private readonly CheckBox _mllpRequireClientCertificate = new()
    {
        Text = "Require mutual TLS client certificate",
        AutoSize = true,
        Checked = true,
    };
    private readonly TextBox _mllpServerCertificateThumbprint = TextBox(string.Empty);
    private readonly TextBox _mllpServerCertificatePath = TextBox(string.Empty);
    private readonly TextBox _mllpServerCertificatePassword = TextBox(string.Empty, secret: true);
    private readonly TextBox _mllpAllowedClientCertificateThumbprints = TextBox(string.Empty);
    private readonly DataGridView _listenerGrid = new();
    private readonly CheckBox _sftpEnabled = new()
    {
        Text = "Enable SFTP bulk-file interface",
        AutoSize = true,
    };
    private readonly TextBox _sftpName = TextBox("bulk-feed");
    private readonly ComboBox _sftpHospital = new();
    private readonly TextBox _sftpHost = TextBox("sftp.facility.local");
    private readonly NumericUpDown _sftpPort = new();
    private readonly TextBox _sftpUsername = TextBox(string.Empty);
    private readonly TextBox _sftpPassword = TextBox(string.Empty, secret: true);
    private readonly TextBox _sftpPrivateKeyPath = TextBox(string.Empty);
    private readonly TextBox _sftpPrivateKeyPassphrase = TextBox(string.Empty, secret: true);
    private readonly TextBox _sftpHostKeySha256 = TextBox(string.Empty);
    private readonly TextBox _sftpInboundPath = TextBox("/inbound");
    private readonly TextBox _sftpProcessingPath = TextBox("/processing");
    private readonly TextBox _sftpArchivePath = TextBox("/archive");
    private readonly TextBox _sftpErrorPath = TextBox("/error");
    private readonly TextBox _sftpFilePatterns = TextBox("*.hl7,*.txt,*.dat");
    private readonly ComboBox _sftpPayloadType = new();
    private readonly TextBox _sftpCustomEventType = TextBox("CustomData");
    /// <summary>
    /// Starts checked, which matches the initial "Using MLLP destination" text given to the SFTP
    /// credential status label.
    /// </summary>
    private readonly CheckBox _sftpUseDefaultServiceBusDestination = new()
    {
        Text = "Use gateway primary destination",
        AutoSize = true,
        Checked = true,
    };
    /// <summary>
    /// These SFTP-specific Service Bus inputs mirror the primary delivery inputs. They apply only
    /// to an SFTP mapping that does not use the gateway's primary destination.
    /// </summary>
    private readonly TextBox _sftpServiceBusConnectionString = TextBox(string.Empty, secret: true);
    private readonly Label _sftpServiceBusCredentialStatus = new();
    private readonly TextBox _sftpServiceBusQueueOrTopic = TextBox("tenant-hospital-hl7-events");
    private readonly ComboBox _sftpServiceBusRoutingMode = new();
    private readonly TextBox _sftpServiceBusHospitalQueueNameFormat = TextBox("{tenantId}-{hospitalId}-hl7-events");
    private readonly NumericUpDown _sftpPollIntervalSeconds = new();
    private readonly NumericUpDown _sftpStableFileSeconds = new();
    private readonly NumericUpDown _sftpMaxFileBytes = new();
    private readonly NumericUpDown _sftpMaxMessagesPerFile = new();
    private readonly TextBox _sftpAllowedMessageTypes = TextBox("ADT,BAR,DFT,MFN,ORM,ORU");
    private readonly TextBox _sftpMsh3 = TextBox("EPIC");
    private readonly TextBox _sftpMsh4 = TextBox("ACME_MAIN");
    private readonly DataGridView _sftpGrid = new();
    private readonly DataGridView _ediGrid = new();
    private readonly CheckBox _apiEnabled = new()
    {
        Text = "Enable vendor REST API interface",
        AutoSize = true,
    };
    private readonly TextBox _apiName = TextBox("vendor-api");
    private readonly ComboBox _apiHospitalId = new();
    private readonly TextBox _apiBindIp = TextBox("0.0.0.0");
    private readonly NumericUpDown _apiPort = new();
    private readonly TextBox _apiPath = TextBox("/api/v1/events");
    private readonly TextBox _vendorApiKey = TextBox(string.Empty, secret: true);
    private readonly TextBox _apiAllowedSenderIpRanges = TextBox(string.Empty);
    private readonly ComboBox _apiPayloadType = new();
    private readonly TextBox _apiCustomEventType = TextBox("VendorData");
    private readonly NumericUpDown _apiMaxRequestBytes = new();
    private readonly TextBox _apiAllowedMessageTypes = TextBox("ADT,ORU,ORM");
    private readonly TextBox _apiMsh3 = TextBox(string.Empty);
    private readonly TextBox _apiMsh4 = TextBox(string.Empty);
    /// <summary>
    /// HTTPS starts required. Toggling it calls UpdateApiState, as the enable box and payload type
    /// do.
    /// </summary>
    private readonly CheckBox _apiRequireHttps = new()
    {
        Text = "Require HTTPS",
        AutoSize = true,
        Checked = true,
    };
    private readonly TextBox _apiServerCertificateThumbprint = TextBox(string.Empty);
    private readonly TextBox _apiServerCertificatePath = TextBox(string.Empty);
    private readonly TextBox _apiServerCertificatePassword = TextBox(string.Empty, secret: true);
    private readonly TextBox _outboxPath = TextBox(@"C:\ProgramData\ElriTec\Gateway\outbox");
    private readonly CheckBox _enableUpdateCheck = new()
    {
        Text = "Check for approved gateway updates",
        AutoSize = true,
    };
    private readonly CheckBox _sendQaServiceBusTestMessage = new()
    {
        Text = "QA only: send visible Service Bus test message",
        AutoSize = true,
    };
    private readonly Label _status = new();
    private readonly Label _serviceState = new();
    private readonly Label _gatewayRegistrationCredentialStatus = new();
    private readonly Label _serviceBusCredentialStatus = new();
    private readonly Label _blobArchiveCredentialStatus = new();
    private readonly Label _clientCertificateStatus = new();
    /// <summary>
    /// Working lists behind the grids. The constructor seeds _listeners with one entry and leaves
    /// the other two empty before loading saved configuration.
    /// </summary>
    private List<GatewayListenerOptions> _listeners = [];
    private List<GatewayFacility> _facilities = [];
    private List<SftpBulkFileListenerOptions> _sftpListeners = [];
    private List<SftpBulkFileListenerOptions> _ediListeners = [];
    /// <summary>
    /// Holds the Service Bus entity name last suggested for the primary destination. Both
    /// suggestion fields start equal to the default entity text so the first sync has a consistent
    /// baseline.
    /// </summary>
    private string _serviceBusEntitySuggestion = "tenant-hospital-hl7-events";
    private string _sftpServiceBusEntitySuggestion = "tenant-hospital-hl7-events";

    public MainForm()
    {
        Text = "Elritec Gateway Agent";
        // The icon associated with the running executable is reused as the window icon. If
        // extraction yields null, the form keeps its default icon.
        Icon? appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        if (appIcon is not null)
        {
            Icon = appIcon;
        }
        // The window can shrink no further than 1280x780 and opens at 1480x900, centered on
        // screen.
        MinimumSize = new Size(1280, 780);
        Size = new Size(1480, 900);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9F);
        BackColor = AppBackground;
        // DropDownList restricts the box to its listed items. SelectedIndex is set before the
        // handler is attached, so moving from -1 to 0 during setup does not call
        // DeploymentModelSelectionChanged. The same order is used for every combo box below.
        _deploymentModel.DropDownStyle = ComboBoxStyle.DropDownList;
        _deploymentModel.Items.AddRange([SingleFacilityDeploymentLabel, MultiFacilityDeploymentLabel]);
        _deploymentModel.SelectedIndex = 0;
        _deploymentModel.SelectedIndexChanged += (_, _) => DeploymentModelSelectionChanged();
        ConfigureHospitalSelector(_listenerHospital);
        ConfigureHospitalSelector(_sftpHospital);
        ConfigureHospitalSelector(_apiHospitalId);
        _deliveryMode.DropDownStyle = ComboBoxStyle.DropDownList;
        _deliveryMode.Items.AddRange([ServiceBusDeliveryLabel, BlobStorageDeliveryLabel, BothDeliveryLabel]);
        _deliveryMode.SelectedIndex = 0;
        _deliveryMode.SelectedIndexChanged += (_, _) => DeliveryModeSelectionChanged();
        // Tenant, hospital and gateway ID edits all resync the Service Bus entity suggestions,
        // because the suggested names are derived from these identifiers.
        _tenantId.TextChanged += (_, _) => SyncServiceBusEntitySuggestions();
        _hospitalId.TextChanged += (_, _) =>
        {
            SyncServiceBusEntitySuggestions();
            // In single-facility mode the primary hospital ID also defines the facility list, so
            // the facility state is rebuilt with -1, the same argument used at startup. In
            // multi-facility mode the list is edited on its own tab and left alone.
            if (!IsMultiFacility)
            {
                RefreshFacilityState(-1);
            }
        };
        _gatewayId.TextChanged += (_, _) => SyncServiceBusEntitySuggestions();
        _serviceBusRoutingMode.DropDownStyle = ComboBoxStyle.DropDownList;
        _serviceBusRoutingMode.Items.AddRange([SingleDestinationRoutingLabel, EntityPerHospitalRoutingLabel]);
        _serviceBusRoutingMode.SelectedIndex = 0;
        // Routing-mode changes go through UpdateDeliveryModeState rather than updating the
        // effective entity directly. Name and pattern edits call UpdateEffectiveServiceBusEntity
        // themselves.
        _serviceBusRoutingMode.SelectedIndexChanged += (_, _) => UpdateDeliveryModeState();
        _serviceBusQueueOrTopic.TextChanged += (_, _) => UpdateEffectiveServiceBusEntity();
        _serviceBusHospitalQueueNameFormat.TextChanged += (_, _) => UpdateEffectiveServiceBusEntity();
        _effectiveServiceBusEntity.ReadOnly = true;
        _effectiveServiceBusEntity.TabStop = false;
        _sftpServiceBusRoutingMode.DropDownStyle = ComboBoxStyle.DropDownList;
        _sftpServiceBusRoutingMode.Items.AddRange([SingleDestinationRoutingLabel, EntityPerHospitalRoutingLabel]);
        _sftpServiceBusRoutingMode.SelectedIndex = 0;
        // SFTP routing changes, the SFTP enable box and the default-destination box all call
        // UpdateSftpState. Payload type changes have their own handler.
        _sftpServiceBusRoutingMode.SelectedIndexChanged += (_, _) => UpdateSftpState();
        _sftpPayloadType.DropDownStyle = ComboBoxStyle.DropDownList;
        _sftpPayloadType.Items.AddRange([Hl7PayloadTypeLabel, CustomPayloadTypeLabel]);
        _sftpPayloadType.SelectedIndex = 0;
        _sftpPayloadType.SelectedIndexChanged += (_, _) => UpdateSftpPayloadTypeState();
        _apiPayloadType.DropDownStyle = ComboBoxStyle.DropDownList;
        // Unlike the other drop-downs, the API payload items are literal strings rather than label
        // constants, so saving and loading must match these exact texts.
        _apiPayloadType.Items.AddRange(["HL7", "X12", "CustomData"]);
        _apiPayloadType.SelectedIndex = 0;
        _apiPayloadType.SelectedIndexChanged += (_, _) => UpdateApiState();
        // A NumericUpDown starts with a maximum of 100, and assigning a Value outside
        // Minimum..Maximum throws ArgumentOutOfRangeException. Each block therefore sets the range
        // before the value. For example, _port.Value = 10141 would throw if Maximum were still
        // 100.
        _port.Minimum = 1;
        _port.Maximum = 65535;
        _port.Value = 10141;
        _maxConcurrentConnections.Minimum = 1;
        _maxConcurrentConnections.Maximum = 500;
        _maxConcurrentConnections.Value = 50;
        _idleTimeoutSeconds.Minimum = 5;
        _idleTimeoutSeconds.Maximum = 3600;
        _idleTimeoutSeconds.Value = 120;
        // The MLLP frame limit runs from 1 KiB to 10 MiB (1024 to 10485760 bytes), with a default
        // of 256 KiB (262144).
        _maxFrameBytes.Minimum = 1024;
        _maxFrameBytes.Maximum = 10485760;
        _maxFrameBytes.Value = 262144;
        _sftpPort.Minimum = 1;
        _sftpPort.Maximum = 65535;
        _sftpPort.Value = 22;
        _sftpPollIntervalSeconds.Minimum = 5;
        _sftpPollIntervalSeconds.Maximum = 3600;
        _sftpPollIntervalSeconds.Value = 30;
        _sftpStableFileSeconds.Minimum = 1;
        _sftpStableFileSeconds.Maximum = 300;
        _sftpStableFileSeconds.Value = 5;
        // SFTP files may be 1 KiB to 1 GiB (1073741824 bytes), with a default of 50 MiB
        // (52428800). Up to 50,000 messages per file are allowed by default, within 1 to
        // 1,000,000.
        _sftpMaxFileBytes.Minimum = 1024;
        _sftpMaxFileBytes.Maximum = 1073741824;
        _sftpMaxFileBytes.Value = 52428800;
        _sftpMaxMessagesPerFile.Minimum = 1;
        _sftpMaxMessagesPerFile.Maximum = 1000000;
        _sftpMaxMessagesPerFile.Value = 50000;
        _apiPort.Minimum = 1;
        _apiPort.Maximum = 65535;
        _apiPort.Value = 10443;
        // API requests share the 1 GiB ceiling and default to 10 MiB (10485760 bytes).
        _apiMaxRequestBytes.Minimum = 1024;
        _apiMaxRequestBytes.Maximum = 1073741824;
        _apiMaxRequestBytes.Value = 10485760;
        // Check boxes used as row values get primary text color and 6 pixels of top padding, which
        // lines them up with the text inputs in neighboring rows.
        _enableUpdateCheck.ForeColor = TextPrimary;
        _enableUpdateCheck.Padding = new Padding(0, 6, 0, 0);
        _sendQaServiceBusTestMessage.ForeColor = TextPrimary;
        _sendQaServiceBusTestMessage.Padding = new Padding(0, 6, 0, 0);
        _sftpEnabled.ForeColor = TextPrimary;
        _sftpEnabled.Padding = new Padding(0, 6, 0, 0);
        _sftpEnabled.CheckedChanged += (_, _) => UpdateSftpState();
        _sftpUseDefaultServiceBusDestination.ForeColor = TextPrimary;
        _sftpUseDefaultServiceBusDestination.Padding = new Padding(0, 6, 0, 0);
        _sftpUseDefaultServiceBusDestination.CheckedChanged += (_, _) => UpdateSftpState();
        _apiEnabled.ForeColor = TextPrimary;
        _apiEnabled.Padding = new Padding(0, 6, 0, 0);
        _apiEnabled.CheckedChanged += (_, _) => UpdateApiState();
        _apiRequireHttps.ForeColor = TextPrimary;
        _apiRequireHttps.Padding = new Padding(0, 6, 0, 0);
        _apiRequireHttps.CheckedChanged += (_, _) => UpdateApiState();
        // Each credential block pairs an ellipsized status label with a Set button. The status
        // starts as "Not configured", or "Disabled" for blob archive, until configuration is
        // loaded.
        _gatewayRegistrationCredentialStatus.ForeColor = TextSecondary;
        _gatewayRegistrationCredentialStatus.Font = new Font("Segoe UI", 9F);
        _gatewayRegistrationCredentialStatus.Text = "Not configured";
        _gatewayRegistrationCredentialStatus.AutoEllipsis = true;
        // Each Button call returns a control bound to the given handler and style. Handlers are
        // bound here, before layout, so the control builders below can place buttons that already
        // exist.
        _setGatewayRegistrationCredentialButton = Button("Set Registration", SetGatewayRegistrationCredential, ButtonStyle.Secondary);
        _serviceBusCredentialStatus.ForeColor = TextSecondary;
        _serviceBusCredentialStatus.Font = new Font("Segoe UI", 9F);
        _serviceBusCredentialStatus.Text = "Not configured";
        _serviceBusCredentialStatus.AutoEllipsis = true;
        _setServiceBusCredentialButton = Button("Set Access", SetServiceBusCredential, ButtonStyle.Secondary);
        _blobArchiveCredentialStatus.ForeColor = TextSecondary;
        _blobArchiveCredentialStatus.Font = new Font("Segoe UI", 9F);
        _blobArchiveCredentialStatus.Text = "Disabled";
        _blobArchiveCredentialStatus.AutoEllipsis = true;
        _setBlobArchiveCredentialButton = Button("Set Blob Access", SetBlobArchiveCredential, ButtonStyle.Secondary);
        _clientCertificateStatus.ForeColor = TextSecondary;
        _clientCertificateStatus.Font = new Font("Segoe UI", 9F);
        _clientCertificateStatus.Text = "Not configured";
        _clientCertificateStatus.AutoEllipsis = true;
        _setClientCertificateButton = Button("Set Certificate", SetClientCertificate, ButtonStyle.Secondary);
        _sftpServiceBusCredentialStatus.ForeColor = TextSecondary;
        _sftpServiceBusCredentialStatus.Font = new Font("Segoe UI", 9F);
        // The SFTP bus status starts by stating that the MLLP destination is used. This matches
        // the default-destination box being checked.
        _sftpServiceBusCredentialStatus.Text = "Using MLLP destination";
        _sftpServiceBusCredentialStatus.AutoEllipsis = true;
        _setSftpServiceBusCredentialButton = Button("Set SFTP Bus", SetSftpServiceBusCredential, ButtonStyle.Secondary);
        _addListenerButton = Button("Add MLLP Interface", AddNewListener, ButtonStyle.Secondary);
        _upsertListenerButton = Button("Update Selected", UpsertSelectedListener, ButtonStyle.Secondary);
        _removeListenerButton = Button("Remove Selected", RemoveSelectedListener, ButtonStyle.Secondary);
        _addSftpListenerButton = Button("Add SFTP Folder", AddNewSftpListener, ButtonStyle.Secondary);
        _upsertSftpListenerButton = Button("Update Selected", UpsertSelectedSftpListener, ButtonStyle.Secondary);
        _removeSftpListenerButton = Button("Remove Selected", RemoveSelectedSftpListener, ButtonStyle.Secondary);
        _addEdiButton = Button("Add EDI Folder", AddEdiListener, ButtonStyle.Secondary);
        _editEdiButton = Button("Edit Selected", EditEdiListener, ButtonStyle.Secondary);
        _removeEdiButton = Button("Remove Selected", RemoveEdiListener, ButtonStyle.Secondary);
        _addFacilityButton = Button("Add Facility", AddFacility, ButtonStyle.Secondary);
        _updateFacilityButton = Button("Update Selected", UpdateFacility, ButtonStyle.Secondary);
        _removeFacilityButton = Button("Remove Selected", RemoveFacility, ButtonStyle.Secondary);
        // The grids must be configured before the Section calls below, because the grid control
        // builders wrap these same grid instances.
        ConfigureFacilityGrid();
        ConfigureListenerGrid();
        ConfigureSftpGrid();
        ConfigureEdiGrid();

        // The shell stacks four rows: a 116-pixel header, an 84-pixel command bar, the content
        // area taking all remaining height, and a 76-pixel status band. These are filled in that
        // order at the end of the constructor.
        TableLayoutPanel shell = new()
        {
            Dock = DockStyle.Fill,
            BackColor = AppBackground,
            ColumnCount = 1,
            RowCount = 4,
        };
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 116F));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 84F));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));

        // The content panel adds side margins of 24 pixels around the tab host and has a single
        // cell.
        TableLayoutPanel content = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 6, 24, 8),
            BackColor = AppBackground,
            ColumnCount = 1,
            RowCount = 1,
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The certificate row is the only row kept in a field. The same instance is placed inside
        // the gateway section below.
        _clientCertificateRow = Row("Gateway mTLS Certificate", ClientCertificateControl());
        // Section takes a title, a description and any number of rows, and returns one control per
        // tab. Rows that wrap grids pass a larger height so the grid has room to show several
        // entries.
        Control gatewayTab = Section(
            "Gateway Configuration",
            "Choose who owns the runtime cloud resources, then identify the authorized organization and facilities. Customer-managed cloud keeps PostgreSQL, Key Vault, Service Bus, storage, credentials, and healthcare data under customer control.",
            Row("Tenant / Organization ID", _tenantId),
            Row("Deployment Model", _deploymentModel),
            Row("Primary Hospital / Facility ID", _hospitalId),
            Row("Gateway Device ID", _gatewayId),
            Row("Gateway Registration", GatewayRegistrationCredentialControl()),
            _clientCertificateRow,
            Row("Local Retry Queue", _outboxPath),
            Row("Approved Updates", _enableUpdateCheck));
        Control facilitiesTab = Section(
            "Authorized Facilities",
            "Multi Facility gateways can process only the hospitals listed here. The primary facility must remain in the list.",
            Row("Facilities", FacilityGridControl(), height: 300),
            Row("Hospital / Facility ID", _facilityId),
            Row("Facility Name", _facilityName));
        Control deliveryTab = Section(
            "Delivery Destination",
            "Configure where accepted messages are delivered. Use customer-specific Service Bus entities such as northwind-nwnd-hl7-events, or enter an existing customer queue/topic.",
            Row("Delivery Target", _deliveryMode),
            Row("Azure Service Bus Access", ServiceBusCredentialControl()),
            Row("Service Bus Entity Name (single destination)", _serviceBusQueueOrTopic),
            Row("Delivery Routing", _serviceBusRoutingMode),
            Row("Hospital Entity Naming Pattern", _serviceBusHospitalQueueNameFormat),
            Row("Effective Service Bus Destination", _effectiveServiceBusEntity),
            Row("Service Bus Test Mode", _sendQaServiceBusTestMessage),
            Row("Azure Blob Storage Access", BlobArchiveCredentialControl()),
            Row("Blob Folder Prefix", _blobArchivePath));
        Control mllpTab = Section(
            "MLLP Listener",
            "Configure one dedicated port for each hospital and MSH-9 message type. Add separate listeners for ADT, BAR, DFT, MFN, ORM, ORU, and other message types.",
            Row("MLLP Interfaces", ListenerGridControl(), height: 300),
            Row("Interface Name", _listenerName),
            Row("Hospital / Facility", _listenerHospital),
            Row("Listen On", _bindIp),
            Row("MLLP Port", _port),
            Row("Allowed EHR Sender IPs", _allowedSenderIpRanges),
            Row("Message Type (MSH-9)", _allowedMessageTypes),
            Row("Concurrent Sender Limit", _maxConcurrentConnections),
            Row("Connection Timeout Seconds", _idleTimeoutSeconds),
            Row("Maximum Message Size Bytes", _maxFrameBytes),
            Row("Expected Sending App (MSH-3)", _msh3),
            Row("Expected Facility (MSH-4)", _msh4),
            Row("Transport Security", _mllpRequireTls),
            Row("Client Authentication", _mllpRequireClientCertificate),
            Row("Server Certificate Thumbprint", _mllpServerCertificateThumbprint),
            Row("Server Certificate PFX Path", _mllpServerCertificatePath),
            Row("PFX Password", _mllpServerCertificatePassword),
            Row("Allowed Client Certificate Thumbprints", _mllpAllowedClientCertificateThumbprints));
        Control sftpTab = Section(
            "SFTP Facility Folders",
            "Optional facility bulk-file pickup. Add one row per facility folder, for example /inbound/NWND, /inbound/RVSD, and /inbound/ACME. Each mapping can use its own MSH rules and optional Service Bus destination.",
            Row("Bulk File Interface", _sftpEnabled),
            Row("Configured SFTP Folder Mappings", SftpGridControl(), height: 170),
            Row("SFTP Interface Name", _sftpName),
            Row("Hospital / Facility", _sftpHospital),
            Row("SFTP Host", _sftpHost),
            Row("SFTP Port", _sftpPort),
            Row("Username", _sftpUsername),
            Row("Password", _sftpPassword),
            Row("Private Key Path", _sftpPrivateKeyPath),
            Row("Private Key Passphrase", _sftpPrivateKeyPassphrase),
            Row("Pinned Server Host Key (SHA256)", _sftpHostKeySha256),
            Row("Inbound Folder", _sftpInboundPath),
            Row("Processing Folder", _sftpProcessingPath),
            Row("Archive Folder", _sftpArchivePath),
            Row("Error Folder", _sftpErrorPath),
            Row("File Patterns", _sftpFilePatterns),
            Row("Payload Type", _sftpPayloadType),
            Row("Custom Event Type", _sftpCustomEventType),
            Row("Service Bus Destination", _sftpUseDefaultServiceBusDestination),
            Row("SFTP Service Bus Access", SftpServiceBusCredentialControl()),
            Row("SFTP Queue or Topic Name", _sftpServiceBusQueueOrTopic),
            Row("SFTP Delivery Routing", _sftpServiceBusRoutingMode),
            Row("SFTP Entity Naming Pattern", _sftpServiceBusHospitalQueueNameFormat),
            Row("Poll Interval Seconds", _sftpPollIntervalSeconds),
            Row("Stable File Seconds", _sftpStableFileSeconds),
            Row("Maximum File Size Bytes", _sftpMaxFileBytes),
            Row("Maximum Messages Per File", _sftpMaxMessagesPerFile),
            Row("Allowed Message Types (MSH-9)", _sftpAllowedMessageTypes),
            Row("Expected Sending App (MSH-3)", _sftpMsh3),
            Row("Expected Facility (MSH-4)", _sftpMsh4));
        // The EDI tab holds only a grid. Folder details are edited through the add and edit
        // buttons rather than inline fields.
        Control ediTab = Section(
            "EDI X12",
            "Receive X12 files from facility SFTP folders and deliver each interchange to the configured primary destination.",
            Row("EDI Facility Folders", EdiGridControl(), height: 310));
        Control apiTab = Section(
            "Vendor REST API",
            "Accept vendor-pushed HL7, X12, JSON, XML, or custom payloads over an authenticated HTTPS endpoint and place them into the durable delivery outbox.",
            Row("API Interface", _apiEnabled),
            Row("Interface Name", _apiName),
            Row("Hospital / Facility ID", _apiHospitalId),
            Row("Listen On", _apiBindIp),
            Row("HTTPS Port", _apiPort),
            Row("Endpoint Path", _apiPath),
            Row("Vendor API Key", _vendorApiKey),
            Row("Allowed Vendor IPs / CIDRs", _apiAllowedSenderIpRanges),
            Row("Payload Type", _apiPayloadType),
            Row("Custom Event Type", _apiCustomEventType),
            Row("Maximum Request Size Bytes", _apiMaxRequestBytes),
            Row("Allowed Message Types", _apiAllowedMessageTypes),
            Row("Expected Sender (MSH-3 / ISA-06)", _apiMsh3),
            Row("Expected Facility (MSH-4 / ISA-08)", _apiMsh4),
            Row("Transport Security", _apiRequireHttps),
            Row("Server Certificate Thumbprint", _apiServerCertificateThumbprint),
            Row("Server Certificate PFX Path", _apiServerCertificatePath),
            Row("PFX Password", _apiServerCertificatePassword));
        // With OwnerDrawFixed the tab headers are not painted by the control itself. DrawMainTab,
        // attached just below, draws each 170x40 header.
        TabControl interfaces = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Point(16, 7),
            Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
            HotTrack = true,
            DrawMode = TabDrawMode.OwnerDrawFixed,
            SizeMode = TabSizeMode.Fixed,
            ItemSize = new Size(170, 40),
        };
        interfaces.DrawItem += DrawMainTab;
        // Tabs are added in the order the user walks through setup, from identity and facilities
        // to delivery and then each inbound interface type.
        interfaces.TabPages.Add(TabPage("Gateway Configuration", gatewayTab));
        interfaces.TabPages.Add(TabPage("Facilities", facilitiesTab));
        interfaces.TabPages.Add(TabPage("Delivery", deliveryTab));
        interfaces.TabPages.Add(TabPage("MLLP Listener", mllpTab));
        interfaces.TabPages.Add(TabPage("SFTP Folders", sftpTab));
        interfaces.TabPages.Add(TabPage("EDI X12", ediTab));
        interfaces.TabPages.Add(TabPage("Vendor API", apiTab));
        Panel interfaceShell = new()
        {
            Dock = DockStyle.Fill,
            BackColor = AppBackground,
            Padding = new Padding(0),
        };
        interfaceShell.Controls.Add(interfaces);

        _saveAndConnectButton = Button("Save and Start", SaveAndConnect, ButtonStyle.Primary);
        _saveButton = Button("Save Draft", SaveConfiguration, ButtonStyle.Secondary);
        _importButton = Button("Import Profile", ImportSecureProfile, ButtonStyle.Secondary);
        // The test button wraps the async connection test in a lambda. Start and stop share
        // RunServiceCommand, which receives the verb as a string.
        _testButton = Button("Test Connection", async () => await TestConnectionAsync(), ButtonStyle.Secondary);
        _enableEditButton = Button("Enable Edit", EnableEditing, ButtonStyle.Secondary);
        _disableEditButton = Button("Lock", DisableEditing, ButtonStyle.Secondary);
        _restartServiceButton = Button("Restart Service", RestartServiceFromButton, ButtonStyle.Secondary);
        _startServiceButton = Button("Start Service", () => RunServiceCommand("start"), ButtonStyle.Secondary);
        _stopServiceButton = Button("Stop Service", () => RunServiceCommand("stop"), ButtonStyle.Secondary);
        _checkStatusButton = Button("Refresh Status", RefreshServiceStatus, ButtonStyle.Secondary);
        // The status line fills its cell and truncates long messages with an ellipsis. The service
        // state label sizes to its text and starts in the warning color until a status refresh
        // runs.
        _status.AutoEllipsis = true;
        _status.Dock = DockStyle.Fill;
        _status.Font = new Font("Segoe UI", 9F);
        _status.ForeColor = TextSecondary;
        _status.Text = "Ready";
        _serviceState.AutoSize = true;
        _serviceState.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
        _serviceState.ForeColor = Warning;
        _serviceState.Text = "Service status pending";
        // The tab host goes into content first, then the four shell rows are filled top to bottom,
        // matching the row styles set above.
        content.Controls.Add(interfaceShell, 0, 0);
        shell.Controls.Add(CreateHeader(), 0, 0);
        shell.Controls.Add(CreateCommandBar(), 0, 1);
        shell.Controls.Add(content, 0, 2);
        shell.Controls.Add(CreateStatusBand(), 0, 3);
        Controls.Add(shell);
        // The facility state is built with -1 before any listener exists, so hospital selectors
        // are ready when the first listener is read from the inputs.
        RefreshFacilityState(-1);
        // A new form starts with exactly one MLLP listener, built from the default input values,
        // and selects row 0. The SFTP and EDI lists are set to empty and refreshed with -1.
        _listeners = [ListenerFromInputs()];
        RefreshListenerGrid(0);
        _sftpListeners = [];
        _ediListeners = [];
        RefreshSftpGrid(-1);
        RefreshEdiGrid(-1);
        // Suggestions are synced once from the default identifiers, then again after loading. The
        // second pass makes the derived entity names reflect whatever tenant, hospital and gateway
        // values loading left in place.
        SyncServiceBusEntitySuggestions();
        LoadExistingConfiguration();
        SyncServiceBusEntitySuggestions();
        // Service status is queried after loading. The form finishes with editing off, so whatever
        // edit state the earlier steps left is overridden and the user must choose Enable Edit
        // before changing anything.
        RefreshServiceStatus();
        SetEditMode(false);
    }
}
