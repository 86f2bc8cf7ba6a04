using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using Azure.Storage.Blobs;
using Azure.Messaging.ServiceBus;

namespace ElriTec.Gateway.Configurator;

internal sealed partial class MainForm : Form
{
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
    private const string SingleDestinationRoutingLabel = "Single destination";
    private const string EntityPerHospitalRoutingLabel = "Entity per hospital";
    private const string Hl7PayloadTypeLabel = "HL7 batch";
    private const string CustomPayloadTypeLabel = "Custom data";
    private const string ServiceBusDeliveryLabel = "Service Bus";
    private const string BlobStorageDeliveryLabel = "Blob Storage";
    private const string BothDeliveryLabel = "Both";
    private const string LegacyCloudDeliveryLabel = "Existing cloud delivery (read-only)";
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
    private readonly Control _clientCertificateRow;
    /// <summary>
    /// These flags are kept per grid, so one grid can refresh while the others are left alone.
    /// </summary>
    private bool _isRefreshingFacilityGrid;
    private bool _applyingConfiguration;
    private bool _isRefreshingListenerGrid;
    private bool _isRefreshingSftpGrid;
    private bool _editEnabled;
}
