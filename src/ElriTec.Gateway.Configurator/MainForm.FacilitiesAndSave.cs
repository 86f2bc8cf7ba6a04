/*
 * Maintains the gateway's facility list, collects credentials from dialogs, and writes the gateway
 * configuration file. The deployment-model combo decides the mode: in single-facility mode the
 * list is rebuilt from the primary hospital ID alone, and in multi-facility mode the user edits it
 * through the grid. Each grid row carries its index into _facilities, which is how update and
 * remove find their target. A full save rebuilds the whole file from the form, and secrets go
 * through SecretProtector. Service Bus and certificate changes instead patch the existing file on
 * disk, and fall back to a full save when no file exists yet.
 */
using System.Text.Json;
using ElriTec.Shared;

namespace ElriTec.Gateway.Configurator;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Any selection other than the exact multi-facility label, including no selection at all, maps
    /// to "SingleFacility". The comparison is ordinal, so the label must match character for
    /// character.
    /// </summary>
    private string SelectedDeploymentModel =>
        string.Equals(_deploymentModel.SelectedItem?.ToString(), MultiFacilityDeploymentLabel, StringComparison.Ordinal)
            ? "MultiFacility"
            : "SingleFacility";

    /// <summary>
    /// The profile is read from disk on every access rather than cached. It is "ElritecCloud" only
    /// when the default file exists and holds that word, in any letter case, with surrounding
    /// whitespace ignored. A missing, unreadable or differently worded file gives "CustomerCloud".
    /// </summary>
    private static string SelectedDeploymentProfile => InstalledDeploymentProfile();

    /// <summary>
    /// Only IOException and UnauthorizedAccessException are turned into "CustomerCloud". Any other
    /// exception propagates to the caller.
    /// </summary>
    private static string InstalledDeploymentProfile()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "deployment-profile.default");
            // If the file is deleted between File.Exists and the read, the FileNotFoundException
            // is an IOException and falls into the catch.
            return File.Exists(path) && string.Equals(File.ReadAllText(path).Trim(), "ElritecCloud", StringComparison.OrdinalIgnoreCase)
                ? "ElritecCloud"
                : "CustomerCloud";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "CustomerCloud";
        }
    }

    private bool IsMultiFacility => GatewayDeploymentModes.IsMultiFacility(SelectedDeploymentModel);

    /// <summary>
    /// Rules and repairs the facility list when the user changes the deployment model. It returns
    /// at once while _applyingConfiguration is set, so loading a configuration does not trigger
    /// these rules.
    /// </summary>
    private void DeploymentModelSelectionChanged()
    {
        if (_applyingConfiguration)
        {
            return;
        }

        // Switching to single mode is refused while more than one facility is enabled. The combo
        // is put back on the multi label, and the method returns before RefreshFacilityState,
        // which would otherwise cut the list down to the primary facility.
        if (!IsMultiFacility && _facilities.Count(facility => facility.Enabled) > 1)
        {
            _deploymentModel.SelectedItem = MultiFacilityDeploymentLabel;
            ShowError("Remove additional facilities before changing this gateway to Single Facility mode.");
            return;
        }

        // On entering multi mode, the primary hospital is added as the first facility, with its ID
        // also used as its name, unless the list already has it. For example, primary " H1 " and
        // an existing "h1" count as the same, so nothing is added.
        if (IsMultiFacility && !string.IsNullOrWhiteSpace(_hospitalId.Text) &&
            !_facilities.Any(facility => SameHospital(facility.HospitalId, _hospitalId.Text)))
        {
            _facilities.Add(new GatewayFacility(_hospitalId.Text.Trim(), _hospitalId.Text.Trim(), true));
        }

        RefreshFacilityState();
        // Reapplies the current edit-mode flag after the grid has been rebuilt.
        SetEditMode(_editEnabled);
    }

    /// <summary>
    /// Builds the facility set that is saved and used for authorization. In single mode the list is
    /// ignored and the result is the primary ID alone, or empty when that ID is blank. In multi
    /// mode only enabled entries are kept, trimmed, and marked enabled. For example, [A enabled, B
    /// disabled] gives [A].
    /// </summary>
    private IReadOnlyList<GatewayFacility> EffectiveFacilities()
    {
        if (!IsMultiFacility)
        {
            return string.IsNullOrWhiteSpace(_hospitalId.Text)
                ? Array.Empty<GatewayFacility>()
                : [new GatewayFacility(_hospitalId.Text.Trim(), _hospitalId.Text.Trim(), true)];
        }

        return _facilities
            .Where(facility => facility.Enabled)
            .Select(facility => new GatewayFacility(facility.HospitalId.Trim(), facility.Name.Trim(), true))
            .ToArray();
    }

    private IReadOnlySet<string> AuthorizedHospitalIds() =>
        GatewayFacilityPolicy.AuthorizedHospitalIds(SelectedDeploymentModel, _hospitalId.Text, EffectiveFacilities());

    /// <summary>
    /// In single mode this replaces _facilities with the primary facility alone, or with an empty
    /// list, discarding any other entries. It then rebinds the grid and selects selectedIndex when
    /// that is in range; -1 leaves no row selected.
    /// </summary>
    private void RefreshFacilityState(int selectedIndex = -1)
    {
        if (!IsMultiFacility)
        {
            _facilities = string.IsNullOrWhiteSpace(_hospitalId.Text)
                ? []
                : [new GatewayFacility(_hospitalId.Text.Trim(), _hospitalId.Text.Trim(), true)];
        }

        // The flag marks the rebinding window. The finally block clears it even if binding throws,
        // so it cannot stay set.
        _isRefreshingFacilityGrid = true;
        try
        {
            // Setting DataSource to null first forces the grid to rebind to the freshly built
            // list.
            _facilityGrid.DataSource = null;
            // SourceIndex records each row's position in _facilities, so SelectedFacilityIndex can
            // map a grid row back to its list entry.
            _facilityGrid.DataSource = _facilities
                .Select((facility, index) => new FacilityGridRow(
                    index,
                    facility.HospitalId,
                    facility.Name,
                    facility.Enabled ? "Active" : "Disabled"))
                .ToList();
            // Clearing the selection and the current cell stops the grid's default first-row
            // selection from standing as a user choice.
            _facilityGrid.ClearSelection();
            _facilityGrid.CurrentCell = null;
            if (selectedIndex >= 0 && selectedIndex < _facilityGrid.Rows.Count)
            {
                _facilityGrid.Rows[selectedIndex].Selected = true;
                _facilityGrid.CurrentCell = _facilityGrid.Rows[selectedIndex].Cells[0];
            }
        }
        finally
        {
            _isRefreshingFacilityGrid = false;
        }

        // Runs after the refresh flag has been cleared, whatever the mode.
        RefreshHospitalSelectors();
    }

    /// <summary>
    /// Errors from input validation and from the duplicate check both reach ShowError through the
    /// catch. The new entry goes to the end of the list and is selected. Nothing is written to disk
    /// here.
    /// </summary>
    private void AddFacility()
    {
        try
        {
            var facility = FacilityFromInputs();
            // IDs are compared trimmed and case-insensitively, so "h1 " duplicates "H1".
            if (_facilities.Any(existing => SameHospital(existing.HospitalId, facility.HospitalId)))
            {
                throw new InvalidOperationException($"Hospital/facility '{facility.HospitalId}' already exists.");
            }

            _facilities.Add(facility);
            RefreshFacilityState(_facilities.Count - 1);
            SetStatus($"Facility '{facility.HospitalId}' added. Save the configuration to persist it.");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Replaces the selected entry with the input fields. FacilityFromInputs always sets Enabled to
    /// true, so updating a disabled facility makes it active again.
    /// </summary>
    private void UpdateFacility()
    {
        var index = SelectedFacilityIndex();
        if (index < 0 || index >= _facilities.Count)
        {
            ShowError("Select a facility to update.");
            return;
        }

        try
        {
            var original = _facilities[index];
            var facility = FacilityFromInputs();
            // The row being edited is left out of the duplicate check, so keeping its own ID, or
            // changing only its letter case, passes.
            if (_facilities.Where((_, candidateIndex) => candidateIndex != index)
                    .Any(existing => SameHospital(existing.HospitalId, facility.HospitalId)))
            {
                throw new InvalidOperationException($"Hospital/facility '{facility.HospitalId}' already exists.");
            }

            // The entry that matches the primary ID must keep matching it. With primary "h1" and
            // original "H1", a new ID of "H2" is rejected, while "H1 " is accepted.
            if (SameHospital(original.HospitalId, _hospitalId.Text) && !SameHospital(facility.HospitalId, _hospitalId.Text))
            {
                throw new InvalidOperationException("The primary facility ID cannot be renamed here. Update the Primary Hospital / Facility ID first.");
            }

            _facilities[index] = facility;
            RefreshFacilityState(index);
            SetStatus($"Facility '{facility.HospitalId}' updated. Save the configuration to persist it.");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// With no valid selection this returns silently, unlike UpdateFacility, which shows an error.
    /// </summary>
    private void RemoveFacility()
    {
        var index = SelectedFacilityIndex();
        if (index < 0 || index >= _facilities.Count)
        {
            return;
        }

        var facility = _facilities[index];
        if (SameHospital(facility.HospitalId, _hospitalId.Text))
        {
            ShowError("The primary facility cannot be removed from a Multi Facility gateway.");
            return;
        }

        // The interface set ignores case, so a facility is blocked if any listener or the enabled
        // API uses its ID in any letter case.
        if (ConfiguredInterfaceHospitalIds().Contains(facility.HospitalId))
        {
            ShowError($"Facility '{facility.HospitalId}' is still assigned to an interface. Reassign or remove those interfaces first.");
            return;
        }

        _facilities.RemoveAt(index);
        // Selection moves to the same position, or to the new last row. For example, removing
        // index 2 from 3 entries selects min(2, 1) = 1. Removing the only entry gives -1, so
        // nothing is selected.
        RefreshFacilityState(Math.Min(index, _facilities.Count - 1));
        SetStatus($"Facility '{facility.HospitalId}' removed. Save the configuration to persist it.");
    }

    /// <summary>
    /// Reads and trims the facility ID and name inputs. Either one blank throws
    /// InvalidOperationException, which callers show to the user.
    /// </summary>
    private GatewayFacility FacilityFromInputs()
    {
        var hospitalId = _facilityId.Text.Trim();
        var name = _facilityName.Text.Trim();
        if (string.IsNullOrWhiteSpace(hospitalId))
        {
            throw new InvalidOperationException("Hospital / Facility ID is required.");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("Facility name is required.");
        }

        return new GatewayFacility(hospitalId, name, true);
    }

    /// <summary>
    /// Gives -1 when there is no current row or when its bound item is not a FacilityGridRow.
    /// </summary>
    private int SelectedFacilityIndex() =>
        _facilityGrid.CurrentRow?.DataBoundItem is FacilityGridRow row ? row.SourceIndex : -1;

    /// <summary>
    /// Gathers the hospital IDs of the three listener collections. The API hospital is added only
    /// while the API checkbox is checked.
    /// </summary>
    private HashSet<string> ConfiguredInterfaceHospitalIds()
    {
        var hospitalIds = _listeners.Select(listener => listener.HospitalId)
            .Concat(_sftpListeners.Select(listener => listener.HospitalId))
            .Concat(_ediListeners.Select(listener => listener.HospitalId));
        hospitalIds = hospitalIds.Concat(_apiEnabled.Checked ? [SelectedHospital(_apiHospitalId)] : []);
        return new HashSet<string>(hospitalIds, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Calls Trim on both arguments, so neither may be null.
    /// </summary>
    private static bool SameHospital(string left, string right) =>
        string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Saves without requiring a Service Bus credential and discards the result.
    /// </summary>
    private void SaveConfiguration() => TrySaveConfiguration();

    /// <summary>
    /// Requires provisioning for the chosen delivery mode, then saves, requiring a Service Bus
    /// credential only when delivery uses Service Bus. The service is restarted only after a
    /// successful save.
    /// </summary>
    private void SaveAndConnect()
    {
        if (!IsProvisionedForSelectedDeliveryMode())
        {
            SetMissingProvisioningStatus();
            return;
        }

        if (!TrySaveConfiguration(UsesServiceBusDelivery))
        {
            return;
        }

        RestartServiceAfterSave();
    }

    /// <summary>
    /// Edit mode is checked before anything is shown. The note about connection strings appears
    /// before the file dialog opens.
    /// </summary>
    private void ImportSecureProfile()
    {
        if (!EnsureEditMode())
        {
            return;
        }

        MessageBox.Show(
            "Import is only for gateway profile JSON files. To paste a Service Bus connection string, use Set Service Bus Credential.",
            "Gateway Configurator",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        using var dialog = new OpenFileDialog
        {
            Title = "Import Gateway Profile",
            Filter = "Gateway profile (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(dialog.FileName);
            // A null result or a missing Gateway section is rejected. Parse and read errors fall
            // into the same catch and are prefixed with the import message.
            var file = JsonSerializer.Deserialize<GatewayConfigurationFile>(json, JsonOptions);
            if (file?.Gateway is null)
            {
                throw new InvalidOperationException("Selected file is not a valid gateway profile.");
            }

            ApplyGatewayConfiguration(file.Gateway);
            SetStatus("Secure profile imported. Review hospital interface settings, then save and connect.");
            UpdateActionState();
            MessageBox.Show(
                "Secure profile imported. Hidden cloud, Service Bus, and optional Blob Archive credentials were loaded. Secrets are not displayed after import.",
                "Gateway Configurator",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ShowError("Could not import secure profile: " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike the registration key, this credential is written to the config file at once through
    /// PersistServiceBusCredential.
    /// </summary>
    private void SetServiceBusCredential()
    {
        if (!EnsureEditMode())
        {
            return;
        }

        using var dialog = new ServiceBusCredentialDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _serviceBusConnectionString.Text = dialog.ConnectionString;
        UpdateServiceBusCredentialStatus();
        UpdateActionState();
        PersistServiceBusCredential();
    }

    /// <summary>
    /// The key is only held in _apiKey here. It is protected and written on the next
    /// TrySaveConfiguration.
    /// </summary>
    private void SetGatewayRegistrationCredential()
    {
        if (!EnsureEditMode())
        {
            return;
        }

        using var dialog = new GatewayRegistrationCredentialDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _apiKey.Text = dialog.RegistrationKey;
        UpdateGatewayRegistrationCredentialStatus();
        UpdateActionState();
        SetStatus("Gateway registration credential loaded. Save the configuration to apply it.");
    }

    /// <summary>
    /// Loading a dedicated SFTP credential clears the use-default-destination option. Nothing is
    /// written to disk here.
    /// </summary>
    private void SetSftpServiceBusCredential()
    {
        if (!EnsureEditMode())
        {
            return;
        }

        using var dialog = new ServiceBusCredentialDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _sftpServiceBusConnectionString.Text = dialog.ConnectionString;
        _sftpUseDefaultServiceBusDestination.Checked = false;
        UpdateSftpServiceBusCredentialStatus();
        UpdateSftpState();
        SetStatus("SFTP Service Bus access loaded. Click Test Connection, then Save Draft or Save & Start.");
    }

    /// <summary>
    /// The URL is held in the form until the next save. The status text depends on whether the
    /// current delivery mode uses Blob Storage.
    /// </summary>
    private void SetBlobArchiveCredential()
    {
        if (!EnsureEditMode())
        {
            return;
        }

        using var dialog = new BlobArchiveCredentialDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _blobArchiveContainerUrl.Text = dialog.ContainerUrl;
        UpdateBlobArchiveCredentialStatus();
        UpdateActionState();
        SetStatus(UsesBlobStorageDelivery
            ? "Blob Storage access loaded. Click Test Connection, then Save Draft or Save & Start."
            : "Blob archive access stored. Select Blob Storage or Both to use it for delivery.");
    }

    /// <summary>
    /// The dialog opens pre-filled with the current thumbprint and path. The fields are assigned
    /// only after the private-key check passes, so a failure keeps the previous certificate values.
    /// </summary>
    private void SetClientCertificate()
    {
        if (!EnsureEditMode())
        {
            return;
        }

        using var dialog = new ClientCertificateDialog(_clientCertificateThumbprint, _clientCertificatePath);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Only a thumbprint triggers the key-access step. A certificate given by path alone
            // skips it, and the returned object is disposed at once.
            if (!string.IsNullOrWhiteSpace(dialog.Thumbprint))
            {
                // Fail fast if SYSTEM can't read the private key, before persisting config.
                using (CertificatePrivateKeyAccess.LoadAndGrantLocalSystemRead(dialog.Thumbprint)) { }
            }

            _clientCertificateThumbprint = dialog.Thumbprint;
            _clientCertificatePath = dialog.CertificatePath;
            _clientCertificatePassword = dialog.CertificatePassword;
            UpdateClientCertificateStatus();
            UpdateActionState();
            PersistClientCertificate();
        }
        catch (Exception ex)
        {
            ShowError("Could not configure the gateway mTLS certificate. Run Gateway Configurator as Administrator and verify the PFX was imported into Local Computer\\Personal. " + ex.Message);
        }
    }

    /// <summary>
    /// When no config file exists, this runs a full save instead, and that save reports its own
    /// errors. Otherwise it rewrites only the three certificate fields, keeping every other setting
    /// as stored on disk rather than as shown in the form.
    /// </summary>
    private void PersistClientCertificate()
    {
        try
        {
            var configPath = ConfigPath();
            if (!File.Exists(configPath))
            {
                TrySaveConfiguration(UsesServiceBusDelivery);
                return;
            }

            // An empty or null deserialization result starts from a new file object and new
            // options rather than failing.
            var file = JsonSerializer.Deserialize<GatewayConfigurationFile>(File.ReadAllText(configPath), JsonOptions) ?? new GatewayConfigurationFile();
            var gateway = file.Gateway ?? new GatewayOptions();
            gateway.ClientCertificateThumbprint = _clientCertificateThumbprint.Trim();
            gateway.ClientCertificatePath = _clientCertificatePath.Trim();
            gateway.ClientCertificatePassword = SecretProtector.ProtectForLocalMachine(_clientCertificatePassword);
            file.Gateway = gateway;
            WriteProtectedConfigFile(configPath, file);
            WindowsAclHardener.HardenGatewayPaths(configPath, gateway.OutboxPath, gateway.LogPath);
            SetStatus($"Gateway mTLS certificate saved securely to {configPath}.");
        }
        catch (Exception ex)
        {
            ShowError("Could not save gateway mTLS certificate to ProgramData config: " + ex.Message);
        }
    }

    /// <summary>
    /// Patches only the Service Bus fields of the stored file. Any failure from Require, from
    /// parsing or from the write is reported through the catch.
    /// </summary>
    private void PersistServiceBusCredential()
    {
        try
        {
            Require(_serviceBusConnectionString, "Service Bus credential is missing. Click Set Service Bus and paste the customer's send-only connection string.");
            var configPath = ConfigPath();
            if (!File.Exists(configPath))
            {
                // With no file yet, a full save is run that demands the Service Bus credential.
                TrySaveConfiguration(requireServiceBusCredential: true);
                return;
            }

            var file = JsonSerializer.Deserialize<GatewayConfigurationFile>(File.ReadAllText(configPath), JsonOptions) ?? new GatewayConfigurationFile();
            var gateway = file.Gateway ?? new GatewayOptions();
            // The connection string is parsed untrimmed, while the stored secret is trimmed. The
            // host, key name, fingerprint and timestamp are all rewritten together.
            var credential = ServiceBusCredentialIntrospection.FromConnectionString(_serviceBusConnectionString.Text);
            gateway.ServiceBusConnectionString = SecretProtector.ProtectForLocalMachine(_serviceBusConnectionString.Text.Trim());
            gateway.ServiceBusNamespaceHost = credential.NamespaceHost;
            gateway.ServiceBusSharedAccessKeyName = credential.SharedAccessKeyName;
            gateway.ServiceBusCredentialFingerprint = credential.Fingerprint;
            gateway.ServiceBusCredentialUpdatedAt = DateTimeOffset.UtcNow;
            file.Gateway = gateway;
            WriteProtectedConfigFile(configPath, file);
            WindowsAclHardener.HardenGatewayPaths(configPath, gateway.OutboxPath, gateway.LogPath);
            SetStatus($"Azure Service Bus access saved securely to {configPath}. Restart the service after testing.");
        }
        catch (Exception ex)
        {
            ShowError("Could not save Service Bus credential to ProgramData config: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a complete new file from the form and overwrites the stored one, rather than merging
    /// with it. Returns true only after the directories, the write and path hardening all succeed;
    /// any exception is shown and gives false.
    /// </summary>
    private bool TrySaveConfiguration(bool requireServiceBusCredential = false)
    {
        if (!EnsureEditMode())
        {
            return false;
        }

        try
        {
            var listeners = BuildListenersForSave();
            var sftpListeners = BuildSftpListenersForSave();
            ValidateInputs(requireServiceBusCredential, listeners, sftpListeners);
            // A blank connection string leaves the credential metadata empty and the timestamp
            // null.
            var credential = string.IsNullOrWhiteSpace(_serviceBusConnectionString.Text)
                ? null
                : ServiceBusCredentialIntrospection.FromConnectionString(_serviceBusConnectionString.Text);
            var cloudBaseUrl = NormalizedCloudBaseUrl();
            // The normalized URL is written back to the textbox, so the form shows what was saved.
            _cloudUrl.Text = cloudBaseUrl;
            // Every endpoint is derived from the same base URL with a different suffix: events,
            // heartbeat, activity, delivery-authorization and updates/latest. The free-space floor
            // is 512 × 1024 × 1024 = 536,870,912 bytes, which still fits in an int. Delivery
            // settings for RalnodexSftp are kept only under the ElritecCloud profile; otherwise an
            // empty configuration is saved.
            var file = new GatewayConfigurationFile
            {
                Gateway = new GatewayOptions
                {
                    DeploymentProfile = SelectedDeploymentProfile,
                    TenantId = _tenantId.Text.Trim(),
                    HospitalId = _hospitalId.Text.Trim(),
                    DeploymentModel = SelectedDeploymentModel,
                    Facilities = EffectiveFacilities().ToList(),
                    GatewayId = _gatewayId.Text.Trim(),
                    ApiKey = SecretProtector.ProtectForLocalMachine(_apiKey.Text.Trim()),
                    ClientCertificateThumbprint = _clientCertificateThumbprint,
                    ClientCertificatePath = _clientCertificatePath,
                    ClientCertificatePassword = SecretProtector.ProtectForLocalMachine(_clientCertificatePassword),
                    DeliveryMode = SelectedDeliveryMode,
                    CloudEndpoint = GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(cloudBaseUrl, "events"),
                    CloudHeartbeatEndpoint = GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(cloudBaseUrl, "heartbeat"),
                    CloudActivityEndpoint = GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(cloudBaseUrl, "activity"),
                    CloudDeliveryAuthorizationEndpoint = GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(cloudBaseUrl, "delivery-authorization"),
                    ServiceBusConnectionString = SecretProtector.ProtectForLocalMachine(_serviceBusConnectionString.Text.Trim()),
                    ServiceBusNamespaceHost = credential?.NamespaceHost ?? string.Empty,
                    ServiceBusSharedAccessKeyName = credential?.SharedAccessKeyName ?? string.Empty,
                    ServiceBusCredentialFingerprint = credential?.Fingerprint ?? string.Empty,
                    ServiceBusCredentialUpdatedAt = credential is null ? null : DateTimeOffset.UtcNow,
                    ServiceBusQueueOrTopicName = _serviceBusQueueOrTopic.Text.Trim(),
                    ServiceBusRoutingMode = SelectedServiceBusRoutingMode,
                    ServiceBusHospitalQueueNameFormat = _serviceBusHospitalQueueNameFormat.Text.Trim(),
                    BlobArchiveContainerUrl = SecretProtector.ProtectForLocalMachine(_blobArchiveContainerUrl.Text.Trim()),
                    BlobArchivePath = _blobArchivePath.Text.Trim(),
                    OutboxPath = _outboxPath.Text.Trim(),
                    MinimumFreeDiskSpaceBytes = 512 * 1024 * 1024,
                    LogPath = @"C:\ProgramData\ElriTec\Gateway\logs",
                    LogRetentionDays = 14,
                    SentRetentionDays = 7,
                    CleanupIntervalMinutes = 60,
                    EnableUpdateCheck = _enableUpdateCheck.Checked,
                    AutoInstallUpdates = false,
                    UpdateManifestEndpoint = GatewayCloudEndpointNormalizer.BuildGatewayEndpoint(cloudBaseUrl, "updates/latest"),
                    UpdateCheckIntervalMinutes = 360,
                    Listeners = listeners,
                    SftpBulkFileListeners = sftpListeners.Select(ProtectSftpListener).ToList(),
                    ApiListeners = BuildApiListenersForSave(),
                    RalnodexSftp = SelectedDeploymentProfile == "ElritecCloud"
                        ? ProtectRalnodexSftp(_ralnodexSftp)
                        : new RalnodexSftpDeliveryOptions()
                }
            };

            // Both the outbox and the config directories are created before the write;
            // CreateDirectory does nothing for a directory that exists.
            Directory.CreateDirectory(file.Gateway.OutboxPath);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath())!);
            var path = ConfigPath();
            WriteProtectedConfigFile(path, file);
            WindowsAclHardener.HardenGatewayPaths(path, file.Gateway.OutboxPath, file.Gateway.LogPath);
            SetStatus($"Configuration saved to {path}");
            UpdateActionState();
            return true;
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Gives an empty list while the API is disabled; otherwise one listener, always enabled, built
    /// from the API fields.
    /// </summary>
    private List<ApiListenerOptions> BuildApiListenersForSave()
    {
        if (!_apiEnabled.Checked)
        {
            return [];
        }

        return
        [
            new ApiListenerOptions
            {
                // The port and size come from numeric controls cast from decimal. PayloadType
                // falls back to "HL7" when nothing is selected. The vendor key and server
                // certificate password are protected; the thumbprint and path are trimmed.
                Name = _apiName.Text.Trim(),
                Enabled = true,
                HospitalId = SelectedHospital(_apiHospitalId),
                BindIp = _apiBindIp.Text.Trim(),
                Port = (int)_apiPort.Value,
                Path = NormalizeApiPath(_apiPath.Text),
                ApiKey = SecretProtector.ProtectForLocalMachine(_vendorApiKey.Text.Trim()),
                AllowedSenderIpRanges = SplitCsv(_apiAllowedSenderIpRanges.Text),
                PayloadType = _apiPayloadType.SelectedItem?.ToString() ?? "HL7",
                CustomEventType = _apiCustomEventType.Text.Trim(),
                MaxRequestBytes = (long)_apiMaxRequestBytes.Value,
                AllowedMessageTypes = SplitCsv(_apiAllowedMessageTypes.Text),
                ExpectedSendingApplication = EmptyToNull(_apiMsh3.Text),
                ExpectedSendingFacility = EmptyToNull(_apiMsh4.Text),
                RequireHttps = _apiRequireHttps.Checked,
                ServerCertificateThumbprint = _apiServerCertificateThumbprint.Text.Trim(),
                ServerCertificatePath = _apiServerCertificatePath.Text.Trim(),
                ServerCertificatePassword = SecretProtector.ProtectForLocalMachine(_apiServerCertificatePassword.Text)
            }
        ];
    }
}
