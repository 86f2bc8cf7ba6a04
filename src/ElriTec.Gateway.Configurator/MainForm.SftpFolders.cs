/*
 * Manages the configurator's SFTP and EDI folder mappings. It copies listener options, converts
 * their secrets with SecretProtector, loads a listener into the editor controls and shows the
 * lists in two grids. It adds, edits and removes EDI mappings, validates each mapping and then the
 * combined SFTP and EDI set, and writes the configuration file. EDI edits work on a cloned list
 * that replaces _ediListeners only after validation passes, so a rejected edit leaves the list and
 * grid unchanged. The cross-listener check rejects duplicate names and any remote folder used
 * twice on the same host and port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using ElriTec.Shared;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Renci.SshNet;

namespace ElriTec.Gateway.Configurator;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds a new options object property by property, giving FilePatterns and
    /// AllowedMessageTypes fresh lists so that changing a copy's lists leaves the source's lists
    /// alone. A blank PayloadType becomes "HL7" and a blank CustomEventType becomes "CustomData".
    /// Any property added to SftpBulkFileListenerOptions must also be added here and in the two
    /// methods below, or it is dropped on every copy.
    /// </summary>
    private static SftpBulkFileListenerOptions CloneSftpListener(SftpBulkFileListenerOptions listener)
    {
        return new SftpBulkFileListenerOptions
        {
            Name = listener.Name,
            Enabled = listener.Enabled,
            HospitalId = listener.HospitalId,
            Host = listener.Host,
            Port = listener.Port,
            Username = listener.Username,
            Password = listener.Password,
            PrivateKeyPath = listener.PrivateKeyPath,
            PrivateKeyPassphrase = listener.PrivateKeyPassphrase,
            HostKeySha256 = listener.HostKeySha256,
            InboundPath = listener.InboundPath,
            ProcessingPath = listener.ProcessingPath,
            ArchivePath = listener.ArchivePath,
            ErrorPath = listener.ErrorPath,
            FilePatterns = listener.FilePatterns.ToList(),
            PayloadType = string.IsNullOrWhiteSpace(listener.PayloadType) ? "HL7" : listener.PayloadType,
            CustomEventType = string.IsNullOrWhiteSpace(listener.CustomEventType) ? "CustomData" : listener.CustomEventType,
            UseDefaultServiceBusDestination = listener.UseDefaultServiceBusDestination,
            ServiceBusConnectionString = listener.ServiceBusConnectionString,
            ServiceBusNamespaceHost = listener.ServiceBusNamespaceHost,
            ServiceBusSharedAccessKeyName = listener.ServiceBusSharedAccessKeyName,
            ServiceBusCredentialFingerprint = listener.ServiceBusCredentialFingerprint,
            ServiceBusCredentialUpdatedAt = listener.ServiceBusCredentialUpdatedAt,
            ServiceBusQueueOrTopicName = listener.ServiceBusQueueOrTopicName,
            ServiceBusRoutingMode = listener.ServiceBusRoutingMode,
            ServiceBusHospitalQueueNameFormat = listener.ServiceBusHospitalQueueNameFormat,
            PollIntervalSeconds = listener.PollIntervalSeconds,
            StableFileSeconds = listener.StableFileSeconds,
            MaxFileBytes = listener.MaxFileBytes,
            MaxMessagesPerFile = listener.MaxMessagesPerFile,
            AllowedMessageTypes = listener.AllowedMessageTypes.ToList(),
            ExpectedSendingApplication = listener.ExpectedSendingApplication,
            ExpectedSendingFacility = listener.ExpectedSendingFacility
        };
    }

    /// <summary>
    /// Clones first so the payload defaults apply, then runs Password, PrivateKeyPassphrase and the
    /// Service Bus connection string through ProtectForLocalMachine. When
    /// UseDefaultServiceBusDestination is true, the connection string is replaced with an empty
    /// string instead of being protected, so a separate credential is discarded in the result.
    /// </summary>
    private static SftpBulkFileListenerOptions ProtectSftpListener(SftpBulkFileListenerOptions listener)
    {
        var copy = CloneSftpListener(listener);
        return new SftpBulkFileListenerOptions
        {
            Name = copy.Name,
            Enabled = copy.Enabled,
            HospitalId = copy.HospitalId,
            Host = copy.Host,
            Port = copy.Port,
            Username = copy.Username,
            Password = SecretProtector.ProtectForLocalMachine(copy.Password),
            PrivateKeyPath = copy.PrivateKeyPath,
            PrivateKeyPassphrase = SecretProtector.ProtectForLocalMachine(copy.PrivateKeyPassphrase),
            HostKeySha256 = copy.HostKeySha256,
            InboundPath = copy.InboundPath,
            ProcessingPath = copy.ProcessingPath,
            ArchivePath = copy.ArchivePath,
            ErrorPath = copy.ErrorPath,
            FilePatterns = copy.FilePatterns.ToList(),
            PayloadType = copy.PayloadType,
            CustomEventType = copy.CustomEventType,
            UseDefaultServiceBusDestination = copy.UseDefaultServiceBusDestination,
            ServiceBusConnectionString = copy.UseDefaultServiceBusDestination
                ? string.Empty
                : SecretProtector.ProtectForLocalMachine(copy.ServiceBusConnectionString),
            ServiceBusNamespaceHost = copy.ServiceBusNamespaceHost,
            ServiceBusSharedAccessKeyName = copy.ServiceBusSharedAccessKeyName,
            ServiceBusCredentialFingerprint = copy.ServiceBusCredentialFingerprint,
            ServiceBusCredentialUpdatedAt = copy.ServiceBusCredentialUpdatedAt,
            ServiceBusQueueOrTopicName = copy.ServiceBusQueueOrTopicName,
            ServiceBusRoutingMode = copy.ServiceBusRoutingMode,
            ServiceBusHospitalQueueNameFormat = copy.ServiceBusHospitalQueueNameFormat,
            PollIntervalSeconds = copy.PollIntervalSeconds,
            StableFileSeconds = copy.StableFileSeconds,
            MaxFileBytes = copy.MaxFileBytes,
            MaxMessagesPerFile = copy.MaxMessagesPerFile,
            AllowedMessageTypes = copy.AllowedMessageTypes.ToList(),
            ExpectedSendingApplication = copy.ExpectedSendingApplication,
            ExpectedSendingFacility = copy.ExpectedSendingFacility
        };
    }

    /// <summary>
    /// Reverses ProtectSftpListener for the same three secrets using UnprotectIfNeeded. The
    /// connection string is unprotected whatever UseDefaultServiceBusDestination holds. Every other
    /// property is carried over from the clone unchanged.
    /// </summary>
    private static SftpBulkFileListenerOptions UnprotectSftpListener(SftpBulkFileListenerOptions listener)
    {
        var copy = CloneSftpListener(listener);
        return new SftpBulkFileListenerOptions
        {
            Name = copy.Name,
            Enabled = copy.Enabled,
            HospitalId = copy.HospitalId,
            Host = copy.Host,
            Port = copy.Port,
            Username = copy.Username,
            Password = SecretProtector.UnprotectIfNeeded(copy.Password),
            PrivateKeyPath = copy.PrivateKeyPath,
            PrivateKeyPassphrase = SecretProtector.UnprotectIfNeeded(copy.PrivateKeyPassphrase),
            HostKeySha256 = copy.HostKeySha256,
            InboundPath = copy.InboundPath,
            ProcessingPath = copy.ProcessingPath,
            ArchivePath = copy.ArchivePath,
            ErrorPath = copy.ErrorPath,
            FilePatterns = copy.FilePatterns.ToList(),
            PayloadType = copy.PayloadType,
            CustomEventType = copy.CustomEventType,
            UseDefaultServiceBusDestination = copy.UseDefaultServiceBusDestination,
            ServiceBusConnectionString = SecretProtector.UnprotectIfNeeded(copy.ServiceBusConnectionString),
            ServiceBusNamespaceHost = copy.ServiceBusNamespaceHost,
            ServiceBusSharedAccessKeyName = copy.ServiceBusSharedAccessKeyName,
            ServiceBusCredentialFingerprint = copy.ServiceBusCredentialFingerprint,
            ServiceBusCredentialUpdatedAt = copy.ServiceBusCredentialUpdatedAt,
            ServiceBusQueueOrTopicName = copy.ServiceBusQueueOrTopicName,
            ServiceBusRoutingMode = copy.ServiceBusRoutingMode,
            ServiceBusHospitalQueueNameFormat = copy.ServiceBusHospitalQueueNameFormat,
            PollIntervalSeconds = copy.PollIntervalSeconds,
            StableFileSeconds = copy.StableFileSeconds,
            MaxFileBytes = copy.MaxFileBytes,
            MaxMessagesPerFile = copy.MaxMessagesPerFile,
            AllowedMessageTypes = copy.AllowedMessageTypes.ToList(),
            ExpectedSendingApplication = copy.ExpectedSendingApplication,
            ExpectedSendingFacility = copy.ExpectedSendingFacility
        };
    }

    /// <summary>
    /// Copies one listener into the editor controls, replacing blank values with display defaults
    /// and clamping numbers into fixed ranges before assigning them to the numeric controls.
    /// </summary>
    private void PopulateSftpInputs(SftpBulkFileListenerOptions listener)
    {
        _sftpEnabled.Checked = listener.Enabled;
        // An unnamed listener shows "bulk-feed" rather than an empty box.
        _sftpName.Text = string.IsNullOrWhiteSpace(listener.Name) ? "bulk-feed" : listener.Name;
        SelectHospital(_sftpHospital, listener.HospitalId);
        _sftpHost.Text = listener.Host;
        // Out-of-range ports are pulled to the nearest bound, e.g. 0 shows as 1 and 70000 as
        // 65535.
        _sftpPort.Value = Math.Clamp(listener.Port, 1, 65535);
        _sftpUsername.Text = listener.Username;
        _sftpPassword.Text = listener.Password;
        _sftpPrivateKeyPath.Text = listener.PrivateKeyPath;
        _sftpPrivateKeyPassphrase.Text = listener.PrivateKeyPassphrase;
        _sftpHostKeySha256.Text = listener.HostKeySha256;
        _sftpInboundPath.Text = string.IsNullOrWhiteSpace(listener.InboundPath) ? "/inbound" : listener.InboundPath;
        _sftpProcessingPath.Text = string.IsNullOrWhiteSpace(listener.ProcessingPath) ? "/processing" : listener.ProcessingPath;
        _sftpArchivePath.Text = string.IsNullOrWhiteSpace(listener.ArchivePath) ? "/archive" : listener.ArchivePath;
        _sftpErrorPath.Text = string.IsNullOrWhiteSpace(listener.ErrorPath) ? "/error" : listener.ErrorPath;
        // An empty pattern list shows "*.hl7,*.txt,*.dat"; otherwise the patterns are joined with
        // commas, e.g. ["*.hl7","*.x12"] becomes "*.hl7,*.x12".
        _sftpFilePatterns.Text = listener.FilePatterns.Count == 0 ? "*.hl7,*.txt,*.dat" : string.Join(",", listener.FilePatterns);
        _sftpPayloadType.SelectedItem = PayloadTypeLabelFor(listener.PayloadType);
        _sftpCustomEventType.Text = string.IsNullOrWhiteSpace(listener.CustomEventType) ? "CustomData" : listener.CustomEventType;
        _sftpUseDefaultServiceBusDestination.Checked = listener.UseDefaultServiceBusDestination;
        _sftpServiceBusConnectionString.Text = listener.ServiceBusConnectionString;
        // A blank entity name falls back to the suggestion held in
        // _sftpServiceBusEntitySuggestion.
        _sftpServiceBusQueueOrTopic.Text = string.IsNullOrWhiteSpace(listener.ServiceBusQueueOrTopicName) ? _sftpServiceBusEntitySuggestion : listener.ServiceBusQueueOrTopicName;
        _sftpServiceBusRoutingMode.SelectedItem = RoutingLabelFor(listener.ServiceBusRoutingMode);
        _sftpServiceBusHospitalQueueNameFormat.Text = string.IsNullOrWhiteSpace(listener.ServiceBusHospitalQueueNameFormat) ? DefaultServiceBusEntityPattern : listener.ServiceBusHospitalQueueNameFormat;
        // Poll interval is held to 5–3600 seconds, e.g. 2 shows as 5 and 7200 as 3600.
        _sftpPollIntervalSeconds.Value = Math.Clamp(listener.PollIntervalSeconds, 5, 3600);
        _sftpStableFileSeconds.Value = Math.Clamp(listener.StableFileSeconds, 1, 300);
        // Max file size is held between 1024 bytes and 1_073_741_824 bytes (2^30, one GiB).
        _sftpMaxFileBytes.Value = Math.Clamp(listener.MaxFileBytes, 1024, 1_073_741_824);
        _sftpMaxMessagesPerFile.Value = Math.Clamp(listener.MaxMessagesPerFile, 1, 1000000);
        _sftpAllowedMessageTypes.Text = string.Join(",", listener.AllowedMessageTypes);
        // Null MSH-3 and MSH-4 values are shown as empty text.
        _sftpMsh3.Text = listener.ExpectedSendingApplication ?? string.Empty;
        _sftpMsh4.Text = listener.ExpectedSendingFacility ?? string.Empty;
    }

    /// <summary>
    /// True when any one of name, host, username or inbound path holds non-whitespace text.
    /// Password, key, port and the other fields don't count toward "has content".
    /// </summary>
    private bool HasSftpEditorContent()
    {
        return !string.IsNullOrWhiteSpace(_sftpName.Text)
            || !string.IsNullOrWhiteSpace(_sftpHost.Text)
            || !string.IsNullOrWhiteSpace(_sftpUsername.Text)
            || !string.IsNullOrWhiteSpace(_sftpInboundPath.Text);
    }

    /// <summary>
    /// Returns the editor to blank text and fixed defaults: port 22, poll 30 s, stable 5 s,
    /// 52428800 bytes (50 × 1048576), 50000 messages, and the default Service Bus destination
    /// checked. Unlike PopulateSftpInputs, the folder paths are left empty rather than set to
    /// "/inbound" and the others.
    /// </summary>
    private void ResetSftpEditor()
    {
        _sftpName.Clear();
        // The hospital picker follows the current text of the main hospital ID box.
        SelectHospital(_sftpHospital, _hospitalId.Text);
        _sftpHost.Clear();
        _sftpPort.Value = 22;
        _sftpUsername.Clear();
        _sftpPassword.Clear();
        _sftpPrivateKeyPath.Clear();
        _sftpPrivateKeyPassphrase.Clear();
        _sftpHostKeySha256.Clear();
        _sftpInboundPath.Clear();
        _sftpProcessingPath.Clear();
        _sftpArchivePath.Clear();
        _sftpErrorPath.Clear();
        _sftpFilePatterns.Clear();
        // Index 0 selects the first payload type and, further down, the first routing mode in each
        // combo list.
        _sftpPayloadType.SelectedIndex = 0;
        _sftpCustomEventType.Clear();
        _sftpUseDefaultServiceBusDestination.Checked = true;
        _sftpServiceBusConnectionString.Clear();
        _sftpServiceBusQueueOrTopic.Clear();
        _sftpServiceBusRoutingMode.SelectedIndex = 0;
        _sftpServiceBusHospitalQueueNameFormat.Clear();
        _sftpPollIntervalSeconds.Value = 30;
        _sftpStableFileSeconds.Value = 5;
        _sftpMaxFileBytes.Value = 52428800;
        _sftpMaxMessagesPerFile.Value = 50000;
        _sftpAllowedMessageTypes.Clear();
        _sftpMsh3.Clear();
        _sftpMsh4.Clear();
        UpdateSftpServiceBusCredentialStatus();
        UpdateSftpState();
        // Called with no index, so the refreshed grid ends with no row selected.
        RefreshSftpGrid();
    }

    /// <summary>
    /// Rebinds the SFTP grid from _sftpListeners and optionally reselects a row.
    /// _isRefreshingSftpGrid is true only while rows and selection are being replaced, and it is
    /// reset in finally so an exception can't leave it stuck on.
    /// </summary>
    private void RefreshSftpGrid(int selectedIndex = -1)
    {
        _isRefreshingSftpGrid = true;
        try
        {
            // Clearing DataSource first makes the grid drop its previous binding before the new
            // row list is attached.
            _sftpGrid.DataSource = null;
            // The detail column shows CustomEventType for custom-data listeners and the
            // comma-joined allowed message types otherwise. The Service Bus column shows "Default"
            // or the listener's queue or topic name.
            _sftpGrid.DataSource = _sftpListeners
                .Select(listener => new SftpGridRow(
                    listener.Name,
                    listener.HospitalId,
                    $"{listener.Host}:{listener.Port}",
                    listener.InboundPath,
                    PayloadTypeLabelFor(listener.PayloadType),
                    SftpPayloadTypes.IsCustomData(listener.PayloadType) ? listener.CustomEventType : string.Join(",", listener.AllowedMessageTypes),
                    listener.UseDefaultServiceBusDestination ? "Default" : listener.ServiceBusQueueOrTopicName))
                .ToList();
            // Binding can leave a current cell on the first row, so selection and current cell are
            // cleared and a row is chosen only when the caller asks for one.
            _sftpGrid.ClearSelection();
            _sftpGrid.CurrentCell = null;
            if (_sftpGrid.Rows.Count > 0 && selectedIndex >= 0)
            {
                // An index past the end is pulled back, e.g. selectedIndex 5 with 3 rows selects
                // row 2.
                var rowIndex = Math.Clamp(selectedIndex, 0, _sftpGrid.Rows.Count - 1);
                _sftpGrid.Rows[rowIndex].Selected = true;
                _sftpGrid.CurrentCell = _sftpGrid.Rows[rowIndex].Cells[0];
            }
        }
        finally
        {
            _isRefreshingSftpGrid = false;
        }

        // Runs after the flag is cleared, so action state is computed from the finished grid.
        UpdateActionState();
    }

    /// <summary>
    /// Makes the EDI grid a read-only, single-selection, full-row grid with no user-added or
    /// user-deleted rows and columns filling the width; the shared style is applied after these
    /// settings.
    /// </summary>
    private void ConfigureEdiGrid()
    {
        _ediGrid.Dock = DockStyle.Fill;
        _ediGrid.ReadOnly = true;
        _ediGrid.AllowUserToAddRows = false;
        _ediGrid.AllowUserToDeleteRows = false;
        _ediGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _ediGrid.MultiSelect = false;
        _ediGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _ediGrid.RowHeadersVisible = false;
        _ediGrid.BackgroundColor = Color.White;
        _ediGrid.BorderStyle = BorderStyle.FixedSingle;
        ApplyEnterpriseGridStyle(_ediGrid);
    }

    /// <summary>
    /// Builds a two-row layout: the grid takes all remaining height and a fixed 44-pixel row holds
    /// the add, edit and remove buttons. With wrapping off, the buttons stay on one line.
    /// </summary>
    private Control EdiGridControl()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false
        };
        actions.Controls.AddRange([_addEdiButton, _editEdiButton, _removeEdiButton]);

        layout.Controls.Add(_ediGrid, 0, 0);
        layout.Controls.Add(actions, 0, 1);
        return layout;
    }

    /// <summary>
    /// Rebinds the EDI grid from _ediListeners through anonymous rows. There is no refresh flag
    /// here, and whenever rows exist one becomes current. Edit and remove are enabled only in edit
    /// mode with at least one mapping.
    /// </summary>
    private void RefreshEdiGrid(int index = -1)
    {
        _ediGrid.DataSource = null;
        _ediGrid.DataSource = _ediListeners.Select(listener => new
        {
            Name = listener.Name,
            Hospital = listener.HospitalId,
            Source = $"{listener.Host}:{listener.Port}",
            Inbound = listener.InboundPath,
            Types = string.Join(",", listener.AllowedMessageTypes),
            ServiceBus = listener.UseDefaultServiceBusDestination ? "Default" : listener.ServiceBusQueueOrTopicName
        }).ToList();

        if (_ediGrid.Rows.Count > 0)
        {
            // The default -1 clamps to row 0, and 10 with 4 rows clamps to row 3.
            var rowIndex = Math.Clamp(index, 0, _ediGrid.Rows.Count - 1);
            _ediGrid.CurrentCell = _ediGrid.Rows[rowIndex].Cells[0];
        }

        _editEdiButton.Enabled = _editEnabled && _ediListeners.Count > 0;
        _removeEdiButton.Enabled = _editEnabled && _ediListeners.Count > 0;
    }

    private void AddEdiListener()
    {
        // Index -1 means the dialog starts empty and its result is appended.
        EditEdiMapping(-1);
    }

    private void EditEdiListener()
    {
        // With no current row this passes -1, so the edit button then behaves like add.
        EditEdiMapping(_ediGrid.CurrentRow?.Index ?? -1);
    }

    /// <summary>
    /// Opens the mapping dialog and applies its result. The mapping is validated alone, then the
    /// cloned list with it in place is validated together with all SFTP listeners. Only then are
    /// _ediListeners and the grid replaced.
    /// </summary>
    private void EditEdiMapping(int index)
    {
        if (!EnsureEditMode())
        {
            return;
        }

        // An index outside the list yields null, which is treated as a new mapping.
        var existing = index >= 0 && index < _ediListeners.Count ? _ediListeners[index] : null;
        using var dialog = new EdiSftpDialog(existing, _hospitalId.Text.Trim(), UsesServiceBusDelivery, AuthorizedHospitalIds());
        // Cancelling, or OK with a null Mapping, changes nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Mapping is null)
        {
            return;
        }

        try
        {
            ValidateSftpListener(dialog.Mapping);
            // Each current mapping is cloned so the candidate list can be built and validated
            // without touching _ediListeners.
            var nextMappings = _ediListeners.Select(CloneSftpListener).ToList();
            if (existing is null)
            {
                nextMappings.Add(dialog.Mapping);
            }
            else
            {
                nextMappings[index] = dialog.Mapping;
            }

            // Checking SFTP and EDI listeners together catches a name or remote folder clash
            // between the two lists, not just within EDI mappings.
            ValidateSftpListenerCollection(_sftpListeners.Concat(nextMappings).ToArray());
            _ediListeners = nextMappings;
            // A new mapping is selected as the last row; an edited one keeps its row.
            RefreshEdiGrid(existing is null ? nextMappings.Count - 1 : index);
            SetStatus("EDI folder mapping updated. Click Save Draft or Save and Start to persist.");
        }
        catch (Exception exception)
        {
            // Any validation failure is shown as a message, and the mappings stay as they were.
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// Removes the current EDI mapping in place after the edit-mode check, with no revalidation
    /// since removing can't create a clash. Selection stays on the same index or moves back one,
    /// e.g. removing row 2 of 3 selects row 1. Removing the last mapping gives -1, and the empty
    /// grid selects nothing.
    /// </summary>
    private void RemoveEdiListener()
    {
        if (!EnsureEditMode())
        {
            return;
        }

        var index = _ediGrid.CurrentRow?.Index ?? -1;
        if (index < 0 || index >= _ediListeners.Count)
        {
            return;
        }

        _ediListeners.RemoveAt(index);
        RefreshEdiGrid(Math.Min(index, _ediListeners.Count - 1));
        SetStatus("EDI folder mapping removed. Click Save Draft or Save and Start to persist.");
    }

    private int SelectedSftpListenerIndex()
    {
        // Returns -1 when the grid has no current row.
        return _sftpGrid.CurrentRow?.Index ?? -1;
    }

    /// <summary>
    /// Two listeners count as the same when their names match ignoring case, or when host, port and
    /// inbound path all match ignoring case. For example, "Feed-A" and "feed-a" match; so do two
    /// differently named listeners on the same host and port that both read "/in".
    /// </summary>
    private static bool SameSftpListenerIdentity(SftpBulkFileListenerOptions left, SftpBulkFileListenerOptions right)
    {
        return string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase)
               || (string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase)
                   && left.Port == right.Port
                   && string.Equals(left.InboundPath, right.InboundPath, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Runs every per-listener check first, then rejects duplicate names ignoring case, then
    /// rejects any remote folder used twice on the same host and port. The first problem found is
    /// thrown as InvalidOperationException.
    /// </summary>
    private void ValidateSftpListenerCollection(IReadOnlyCollection<SftpBulkFileListenerOptions> listeners)
    {
        foreach (var listener in listeners)
        {
            ValidateSftpListener(listener);
        }

        // Names are compared ignoring case, so "Lab" and "LAB" count as duplicates.
        var duplicateName = listeners.GroupBy(listener => listener.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicateName is not null)
        {
            throw new InvalidOperationException(
                $"Duplicate SFTP folder mapping name '{duplicateName.Key}'. Each mapping must have a unique name.");
        }

        // Keys are host:port:path compared ignoring case. Each value remembers the first owner and
        // role of a path so the error can name both sides.
        var paths = new Dictionary<string, (string Name, string HospitalId, string Role)>(StringComparer.OrdinalIgnoreCase);
        foreach (var listener in listeners)
        {
            var roles = new[]
            {
                ("inbound", listener.InboundPath),
                ("processing", listener.ProcessingPath),
                ("archive", listener.ArchivePath),
                ("error", listener.ErrorPath)
            };

            foreach (var (role, rawPath) in roles)
            {
                // Collapses repeated and trailing slashes, e.g. "//inbound/a/" becomes
                // "/inbound/a" and "inbound" becomes "/inbound". As a result, "/in" and "/in/"
                // within one listener collide here even though the per-listener distinct check
                // treats them as different strings.
                var normalizedPath = "/" + string.Join('/', rawPath.Split('/', StringSplitOptions.RemoveEmptyEntries));
                // The port is part of the key, so the same path on the same host but a different
                // port is allowed. The host is trimmed but keeps its case, which the comparer
                // ignores.
                var key = $"{listener.Host.Trim()}:{listener.Port}:{normalizedPath}";
                if (paths.TryGetValue(key, out var existing))
                {
                    throw new InvalidOperationException(
                        $"SFTP path '{rawPath}' on {listener.Host}:{listener.Port} is shared by '{existing.Name}' ({existing.HospitalId}, {existing.Role}) and '{listener.Name}' ({listener.HospitalId}, {role}). Configure separate inbound, processing, archive, and error folders for every hospital.");
                }

                // Every role of every listener is recorded, so a clash is caught within one
                // listener as well as between listeners.
                paths[key] = (listener.Name, listener.HospitalId, role);
            }
        }
    }

    /// <summary>
    /// Checks a single mapping in a fixed order and throws InvalidOperationException on the first
    /// failure. The hospital authorization check comes first, so it runs even before the blank-name
    /// check.
    /// </summary>
    private void ValidateSftpListener(SftpBulkFileListenerOptions listener)
    {
        var hospitalError = GatewayFacilityPolicy.ValidateInterfaceHospital(listener.Name, listener.HospitalId, AuthorizedHospitalIds());
        if (hospitalError is not null)
        {
            throw new InvalidOperationException(hospitalError);
        }
        if (string.IsNullOrWhiteSpace(listener.Name))
        {
            throw new InvalidOperationException("SFTP folder mapping name is required.");
        }
        if (string.IsNullOrWhiteSpace(listener.Host))
        {
            throw new InvalidOperationException($"SFTP host is required for mapping '{listener.Name}'.");
        }
        if (string.IsNullOrWhiteSpace(listener.Username))
        {
            throw new InvalidOperationException($"SFTP username is required for mapping '{listener.Name}'.");
        }
        // Either a password or a private key path satisfies authentication; both may be given.
        if (string.IsNullOrWhiteSpace(listener.Password) && string.IsNullOrWhiteSpace(listener.PrivateKeyPath))
        {
            throw new InvalidOperationException($"SFTP authentication requires either a password or a private key path for mapping '{listener.Name}'.");
        }
        if (string.IsNullOrWhiteSpace(listener.HostKeySha256))
        {
            throw new InvalidOperationException($"A pinned SHA-256 SFTP server host key is required for mapping '{listener.Name}'.");
        }
        // The key file must exist on this machine, checked after trimming the path.
        if (!string.IsNullOrWhiteSpace(listener.PrivateKeyPath) && !File.Exists(listener.PrivateKeyPath.Trim()))
        {
            throw new InvalidOperationException($"SFTP private key path does not exist for mapping '{listener.Name}'.");
        }
        if (listener.FilePatterns.Count == 0)
        {
            throw new InvalidOperationException($"SFTP file patterns are required for mapping '{listener.Name}'.");
        }
        // Exactly "HL7", ignoring case; only HL7 mappings require the expected MSH-3 and MSH-4
        // values below.
        var isHl7 = string.Equals(listener.PayloadType, "HL7", StringComparison.OrdinalIgnoreCase);
        if (!SftpPayloadTypes.IsSupported(listener.PayloadType))
        {
            throw new InvalidOperationException($"Payload Type for SFTP mapping '{listener.Name}' must be HL7, CustomData, or X12.");
        }
        if (SftpPayloadTypes.IsCustomData(listener.PayloadType) && string.IsNullOrWhiteSpace(listener.CustomEventType))
        {
            throw new InvalidOperationException($"Custom Event Type is required for SFTP mapping '{listener.Name}'.");
        }
        if (isHl7 && string.IsNullOrWhiteSpace(listener.ExpectedSendingApplication))
        {
            throw new InvalidOperationException($"Expected Sending App (MSH-3) is required for SFTP mapping '{listener.Name}'.");
        }
        if (isHl7 && string.IsNullOrWhiteSpace(listener.ExpectedSendingFacility))
        {
            throw new InvalidOperationException($"Expected Facility (MSH-4) is required for SFTP mapping '{listener.Name}'.");
        }
        // X12 mappings must list at least one allowed transaction set.
        if (SftpPayloadTypes.IsX12(listener.PayloadType) && listener.AllowedMessageTypes.Count == 0)
        {
            throw new InvalidOperationException($"Allowed X12 transaction sets are required for EDI mapping '{listener.Name}'.");
        }
        var requiredFolders = new[] { listener.InboundPath, listener.ProcessingPath, listener.ArchivePath, listener.ErrorPath };
        if (requiredFolders.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidOperationException($"SFTP inbound, processing, archive, and error folders are required for mapping '{listener.Name}'.");
        }
        // Compares the raw strings exactly, so "/In" and "/in" pass here; case and slash variants
        // are caught by the collection check.
        if (requiredFolders.Distinct(StringComparer.Ordinal).Count() != requiredFolders.Length)
        {
            throw new InvalidOperationException($"SFTP inbound, processing, archive, and error folders must be different paths for mapping '{listener.Name}'.");
        }
        // A separate Service Bus destination needs both a connection string and a queue or topic
        // name; the default destination needs neither.
        if (!listener.UseDefaultServiceBusDestination && string.IsNullOrWhiteSpace(listener.ServiceBusConnectionString))
        {
            throw new InvalidOperationException($"SFTP mapping '{listener.Name}' needs a Service Bus credential or must use the default destination.");
        }
        if (!listener.UseDefaultServiceBusDestination && string.IsNullOrWhiteSpace(listener.ServiceBusQueueOrTopicName))
        {
            throw new InvalidOperationException($"SFTP mapping '{listener.Name}' needs a queue or topic name when using a separate Service Bus destination.");
        }
    }
    /// <summary>
    /// Serializes the configuration to a uniquely named temporary file next to the target, then
    /// copies it over the target with overwrite. If the copy is denied on Windows and the target
    /// exists, file access for administrators is repaired and the copy is tried once more; a second
    /// failure propagates.
    /// </summary>
    private static void WriteProtectedConfigFile(string path, GatewayConfigurationFile config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The "N" format gives 32 hex digits without dashes, so concurrent saves don't share a
        // temporary name.
        string temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        // Serialization finishes before the temporary file is written, so a serialization error
        // never reaches the target file.
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(config, JsonOptions));
        try
        {
            File.Copy(temporaryPath, path, true);
        }
        catch (UnauthorizedAccessException) when (OperatingSystem.IsWindows() && File.Exists(path))
        {
            WindowsAclHardener.RepairFileAccessForAdministrators(path);
            File.Copy(temporaryPath, path, true);
        }
        finally
        {
            // Runs whether or not the copy succeeded, so the temporary file doesn't outlive the
            // call once the copy has been attempted.
            File.Delete(temporaryPath);
        }
    }
}
