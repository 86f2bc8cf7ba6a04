/*
 * Keeps the draft lists of MLLP listeners and SFTP folder mappings behind the configurator form,
 * moving values between the editor controls, the grids and the in-memory lists. Every edit path
 * builds a copy of the current list, applies the editor's listener to it, validates the whole copy
 * and only then assigns it back to the field. A failed validation therefore leaves the field
 * untouched. Grid rows carry the index of their source entry, which is how the current row is
 * mapped back to a list position. BuildListenersForSave and BuildSftpListenersForSave also fold
 * any unsaved editor content into the result before persisting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ElriTec.Shared;

namespace ElriTec.Gateway.Configurator;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns the list to persist, including whatever is still in the editor. If a row is
    /// selected, the editor replaces that entry. With no selection, the editor is appended only
    /// when it has text content and matches no existing name or endpoint. An empty, unselected
    /// editor adds nothing.
    /// </summary>
    private List<GatewayListenerOptions> BuildListenersForSave()
    {
        // The editor listener is built even when it ends up unused. Building it re-encrypts the
        // certificate password on every call.
        var listeners = _listeners.Count == 0
            ? []
            : _listeners.Select(CloneListener).ToList();
        var inputListener = ListenerFromInputs();
        var selectedIndex = SelectedListenerIndex();
        var inputs = HasListenerEditorContent();

        if (selectedIndex >= 0 && selectedIndex < listeners.Count)
        {
            listeners[selectedIndex] = inputListener;
        }
        else if (inputs && !listeners.Any(listener => SameListenerIdentity(listener, inputListener)))
        {
            listeners.Add(inputListener);
        }

        // This throws on any invalid or conflicting entry, and _listeners keeps its previous value
        // because the assignment comes after it.
        ValidateListenerCollection(listeners);
        _listeners = listeners;
        // Reselects the edited row. After an append, it selects the last row, for example row 2
        // when the list grows from two entries to three.
        RefreshListenerGrid(selectedIndex >= 0 ? selectedIndex : (inputs ? listeners.Count - 1 : -1));
        return listeners;
    }

    private void UpsertSelectedListener()
    {
        // Read before the try so the catch can rebind the grid with the same row still selected.
        var selectedIndex = SelectedListenerIndex();

        try
        {
            var listener = ListenerFromInputs();
            ValidateListener(listener);
            var listeners = _listeners.Select(CloneListener).ToList();

            if (selectedIndex >= 0 && selectedIndex < listeners.Count)
            {
                listeners[selectedIndex] = listener;
            }
            else
            {
                listeners.Add(listener);
                selectedIndex = listeners.Count - 1;
            }

            ValidateListenerCollection(listeners);
            _listeners = listeners;
            // Clearing the editor also drops the grid selection. The next save therefore appends
            // instead of overwriting this entry.
            ResetListenerEditor();
            SetStatus($"MLLP interface saved in draft list: {listener.Name} on {listener.BindIp}:{listener.Port}");
        }
        catch (Exception ex)
        {
            RefreshListenerGrid(selectedIndex);
            ShowError(ex.Message + Environment.NewLine + Environment.NewLine + "No MLLP interface changes were applied.");
        }
    }

    private void AddNewListener()
    {
        try
        {
            var listener = ListenerFromInputs();
            ValidateListener(listener);
            // A clash on name alone, or on bind IP plus port, is rejected here, before the
            // collection checks. This gives the user a specific message.
            if (_listeners.Any(candidate => SameListenerIdentity(candidate, listener)))
            {
                throw new InvalidOperationException($"MLLP interface '{listener.Name}' or endpoint '{listener.BindIp}:{listener.Port}' already exists. Change the name or port before adding a new interface.");
            }

            var listeners = _listeners.Select(CloneListener).ToList();
            listeners.Add(listener);
            ValidateListenerCollection(listeners);
            _listeners = listeners;
            ResetListenerEditor();
            SetStatus($"MLLP interface added: {listener.Name} on {listener.BindIp}:{listener.Port}");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message + Environment.NewLine + Environment.NewLine + "No MLLP interface changes were applied.");
        }
    }

    /// <summary>
    /// Removes the entry without validating the list, so the draft can become empty. Saving then
    /// fails until an interface is added.
    /// </summary>
    private void RemoveSelectedListener()
    {
        var index = SelectedListenerIndex();
        if (index < 0 || index >= _listeners.Count)
        {
            return;
        }

        _listeners.RemoveAt(index);
        // Selects the row that moved into the gap, or the new last row. With three entries and
        // index 2 removed, Math.Min(2, 1) gives 1. Removing the only entry gives -1, which selects
        // nothing.
        RefreshListenerGrid(Math.Min(index, _listeners.Count - 1));
        if (_listeners.Count > 0)
        {
            // When the list is now empty, the editor keeps the removed listener's values.
            PopulateListenerInputs(_listeners[Math.Min(index, _listeners.Count - 1)]);
        }

        SetStatus("MLLP interface removed from draft list. Click Save Draft or Save & Start to persist.");
    }

    /// <summary>
    /// Trims the text fields and turns the comma-separated boxes into lists. Blank MSH-3 and MSH-4
    /// values become null, which ValidateListener then rejects. The password is stored through
    /// SecretProtector.ProtectForLocalMachine rather than as typed.
    /// </summary>
    private GatewayListenerOptions ListenerFromInputs()
    {
        return new GatewayListenerOptions
        {
            Name = _listenerName.Text.Trim(),
            HospitalId = SelectedHospital(_listenerHospital),
            BindIp = _bindIp.Text.Trim(),
            Port = (int)_port.Value,
            MaxConcurrentConnections = (int)_maxConcurrentConnections.Value,
            IdleTimeoutSeconds = (int)_idleTimeoutSeconds.Value,
            MaxFrameBytes = (int)_maxFrameBytes.Value,
            AllowedSenderIpRanges = SplitCsv(_allowedSenderIpRanges.Text),
            AllowedMessageTypes = SplitCsv(_allowedMessageTypes.Text),
            ExpectedSendingApplication = EmptyToNull(_msh3.Text),
            ExpectedSendingFacility = EmptyToNull(_msh4.Text),
            RequireTls = _mllpRequireTls.Checked,
            RequireClientCertificate = _mllpRequireClientCertificate.Checked,
            ServerCertificateThumbprint = _mllpServerCertificateThumbprint.Text.Trim(),
            ServerCertificatePath = _mllpServerCertificatePath.Text.Trim(),
            ServerCertificatePassword = SecretProtector.ProtectForLocalMachine(_mllpServerCertificatePassword.Text),
            AllowedClientCertificateThumbprints = SplitCsv(_mllpAllowedClientCertificateThumbprints.Text)
        };
    }

    /// <summary>
    /// Copies the list properties into new lists, so editing the draft copy cannot change the
    /// entries in _listeners. The password is copied in its stored form.
    /// </summary>
    private static GatewayListenerOptions CloneListener(GatewayListenerOptions listener)
    {
        return new GatewayListenerOptions
        {
            Name = listener.Name,
            HospitalId = listener.HospitalId,
            BindIp = listener.BindIp,
            Port = listener.Port,
            MaxConcurrentConnections = listener.MaxConcurrentConnections,
            IdleTimeoutSeconds = listener.IdleTimeoutSeconds,
            MaxFrameBytes = listener.MaxFrameBytes,
            AllowedSenderIpRanges = listener.AllowedSenderIpRanges.ToList(),
            AllowedMessageTypes = listener.AllowedMessageTypes.ToList(),
            ExpectedSendingApplication = listener.ExpectedSendingApplication,
            ExpectedSendingFacility = listener.ExpectedSendingFacility,
            RequireTls = listener.RequireTls,
            RequireClientCertificate = listener.RequireClientCertificate,
            ServerCertificateThumbprint = listener.ServerCertificateThumbprint,
            ServerCertificatePath = listener.ServerCertificatePath,
            ServerCertificatePassword = listener.ServerCertificatePassword,
            AllowedClientCertificateThumbprints = listener.AllowedClientCertificateThumbprints.ToList()
        };
    }

    /// <summary>
    /// The numeric values are clamped before they are shown. A stored port of 70000 appears as
    /// 65535 and is saved that way if the entry is later upserted. The password is turned back into
    /// plain text for the editor.
    /// </summary>
    private void PopulateListenerInputs(GatewayListenerOptions listener)
    {
        _listenerName.Text = listener.Name;
        SelectHospital(_listenerHospital, listener.HospitalId);
        _bindIp.Text = listener.BindIp;
        _port.Value = Math.Clamp(listener.Port, 1, 65535);
        _maxConcurrentConnections.Value = Math.Clamp(listener.MaxConcurrentConnections, 1, 500);
        _idleTimeoutSeconds.Value = Math.Clamp(listener.IdleTimeoutSeconds, 5, 3600);
        _maxFrameBytes.Value = Math.Clamp(listener.MaxFrameBytes, 1024, 10485760);
        _allowedSenderIpRanges.Text = string.Join(",", listener.AllowedSenderIpRanges);
        _allowedMessageTypes.Text = string.Join(",", listener.AllowedMessageTypes);
        _msh3.Text = listener.ExpectedSendingApplication ?? string.Empty;
        _msh4.Text = listener.ExpectedSendingFacility ?? string.Empty;
        _mllpRequireTls.Checked = listener.RequireTls;
        _mllpRequireClientCertificate.Checked = listener.RequireClientCertificate;
        _mllpServerCertificateThumbprint.Text = listener.ServerCertificateThumbprint;
        _mllpServerCertificatePath.Text = listener.ServerCertificatePath;
        _mllpServerCertificatePassword.Text = SecretProtector.UnprotectIfNeeded(listener.ServerCertificatePassword);
        _mllpAllowedClientCertificateThumbprints.Text = string.Join(",", listener.AllowedClientCertificateThumbprints);
    }

    /// <summary>
    /// Only these six text boxes count as content. An editor where only the port, hospital, TLS
    /// boxes or certificate fields were changed counts as empty in the Build methods.
    /// </summary>
    private bool HasListenerEditorContent()
    {
        return !string.IsNullOrWhiteSpace(_listenerName.Text) ||
               !string.IsNullOrWhiteSpace(_bindIp.Text) ||
               !string.IsNullOrWhiteSpace(_allowedSenderIpRanges.Text) ||
               !string.IsNullOrWhiteSpace(_allowedMessageTypes.Text) ||
               !string.IsNullOrWhiteSpace(_msh3.Text) ||
               !string.IsNullOrWhiteSpace(_msh4.Text);
    }

    /// <summary>
    /// Defaults to TLS and client certificates both required, port 10141, 50 connections, a 120
    /// second idle timeout and a 262144 byte frame limit. The hospital is reset to the value in
    /// _hospitalId.
    /// </summary>
    private void ResetListenerEditor()
    {
        _listenerName.Clear();
        SelectHospital(_listenerHospital, _hospitalId.Text);
        _bindIp.Clear();
        _port.Value = 10141;
        _maxConcurrentConnections.Value = 50;
        _idleTimeoutSeconds.Value = 120;
        _maxFrameBytes.Value = 262144;
        _allowedSenderIpRanges.Clear();
        _allowedMessageTypes.Clear();
        _msh3.Clear();
        _msh4.Clear();
        _mllpRequireTls.Checked = true;
        _mllpRequireClientCertificate.Checked = true;
        _mllpServerCertificateThumbprint.Clear();
        _mllpServerCertificatePath.Clear();
        _mllpServerCertificatePassword.Clear();
        _mllpAllowedClientCertificateThumbprints.Clear();
        RefreshListenerGrid();
    }

    /// <summary>
    /// The flag is raised only while rebinding and is cleared in finally even if binding throws.
    /// The selection events that the rebind fires can therefore be told apart from user clicks.
    /// </summary>
    private void RefreshListenerGrid(int selectedIndex = -1)
    {
        _isRefreshingListenerGrid = true;
        try
        {
            // Setting null first makes the grid rebind a fresh row list instead of keeping the old
            // binding.
            _listenerGrid.DataSource = null;
            _listenerGrid.DataSource = _listeners.Select((listener, sourceIndex) => new ListenerGridRow(
                sourceIndex,
                listener.Name,
                listener.HospitalId,
                string.Join(", ", listener.AllowedSenderIpRanges),
                listener.Port,
                string.Join(",", listener.AllowedMessageTypes),
                listener.ExpectedSendingApplication ?? string.Empty,
                listener.ExpectedSendingFacility ?? string.Empty)).ToList();
            // Clearing the selection stops the grid from selecting a row on its own after the
            // bind, so a row is selected only when selectedIndex asks for one.
            _listenerGrid.ClearSelection();
            _listenerGrid.CurrentCell = null;
            if (_listenerGrid.Rows.Count > 0 && selectedIndex >= 0)
            {
                // Finds the row by its stored SourceIndex rather than by its position in the grid,
                // so the mapping still holds if the row order differs from the list order.
                var row = _listenerGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => (row.DataBoundItem as ListenerGridRow)?.SourceIndex == selectedIndex);
                if (row is not null)
                {
                    row.Selected = true;
                    _listenerGrid.CurrentCell = row.Cells[0];
                }
            }
        }
        finally
        {
            _isRefreshingListenerGrid = false;
        }

        UpdateActionState();
    }

    private int SelectedListenerIndex()
    {
        // Returns -1 when there is no current row, which every caller treats as nothing selected.
        return _listenerGrid.CurrentRow?.DataBoundItem is ListenerGridRow row ? row.SourceIndex : -1;
    }

    /// <summary>
    /// Two listeners count as the same if their names match ignoring case, or if both bind IP and
    /// port match. For example, "Adt" and "ADT" match on any endpoint.
    /// </summary>
    private static bool SameListenerIdentity(GatewayListenerOptions left, GatewayListenerOptions right)
    {
        return string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase) ||
               (string.Equals(left.BindIp, right.BindIp, StringComparison.OrdinalIgnoreCase) && left.Port == right.Port);
    }

    /// <summary>
    /// Checks run in order and throw on the first failure, so the user sees one problem at a time.
    /// Port and the numeric limits are not checked here.
    /// </summary>
    private static void ValidateListener(GatewayListenerOptions listener)
    {
        if (string.IsNullOrWhiteSpace(listener.Name))
        {
            throw new InvalidOperationException("Listener name is required.");
        }
        if (string.IsNullOrWhiteSpace(listener.BindIp))
        {
            throw new InvalidOperationException("Listener bind IP is required.");
        }
        if (string.IsNullOrWhiteSpace(listener.ExpectedSendingApplication))
        {
            throw new InvalidOperationException($"Expected Sending App (MSH-3) is required for listener '{listener.Name}'.");
        }
        if (string.IsNullOrWhiteSpace(listener.ExpectedSendingFacility))
        {
            throw new InvalidOperationException($"Expected Facility (MSH-4) is required for listener '{listener.Name}'.");
        }
        // One MSH-9 type per listener. A second type needs a second listener on a different port.
        if (listener.AllowedMessageTypes.Count != 1)
        {
            throw new InvalidOperationException($"MLLP listener '{listener.Name}' must have exactly one MSH-9 message type. Add another listener with a different port for each additional type.");
        }
        if (!IpAllowlistPolicy.TryValidateRanges(listener.AllowedSenderIpRanges, out var ipError))
        {
            throw new InvalidOperationException($"Allowed EHR Sender IPs for listener '{listener.Name}' is invalid: {ipError}");
        }

        if (!listener.RequireTls && listener.RequireClientCertificate)
        {
            throw new InvalidOperationException($"MLLP listener '{listener.Name}' cannot require a client certificate unless TLS is enabled.");
        }

        // TLS needs exactly one certificate source. Two blank fields compare equal and throw, and
        // so do two filled fields. Only one filled field passes.
        if (listener.RequireTls &&
            string.IsNullOrWhiteSpace(listener.ServerCertificateThumbprint) == string.IsNullOrWhiteSpace(listener.ServerCertificatePath))
        {
            throw new InvalidOperationException($"TLS MLLP listener '{listener.Name}' requires exactly one server certificate thumbprint or PFX path.");
        }

        // Client certificates need at least one allowed thumbprint.
        if (listener.RequireClientCertificate && listener.AllowedClientCertificateThumbprints.Count == 0)
        {
            throw new InvalidOperationException($"mTLS MLLP listener '{listener.Name}' requires at least one allowed client certificate thumbprint.");
        }
    }

    /// <summary>
    /// Runs the cross-listener checks before the per-listener ones, in this order: non-empty,
    /// endpoint, name, each listener, then the hospital policy. Any failure throws an
    /// InvalidOperationException carrying the message.
    /// </summary>
    private void ValidateListenerCollection(IReadOnlyCollection<GatewayListenerOptions> listeners)
    {
        if (listeners.Count == 0)
        {
            throw new InvalidOperationException("At least one MLLP interface is required.");
        }

        var conflict = FindEndpointConflict(listeners);
        if (conflict is not null)
        {
            throw new InvalidOperationException($"MLLP listener endpoint conflict '{conflict}'. Each interface must use a unique bind IP and port. A listener on 0.0.0.0 already reserves that port for all local IPs.");
        }

        // Names are trimmed and compared ignoring case, so "ADT" and " adt " count as duplicates.
        var duplicateName = listeners.GroupBy(listener => listener.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicateName is not null)
        {
            throw new InvalidOperationException($"Duplicate MLLP interface name '{duplicateName.Key}'. Each interface must have a unique name.");
        }

        foreach (var listener in listeners)
        {
            ValidateListener(listener);
        }

        // The policy returns an error message or null. It sees only name, hospital, port and
        // message types, plus the form's hospital ID and the authorized hospital IDs.
        var hospitalConflict = DedicatedMllpListenerPolicy.Validate(
            listeners.Select(listener => new DedicatedMllpListener(
                listener.Name,
                listener.HospitalId,
                listener.Port,
                listener.AllowedMessageTypes)),
            _hospitalId.Text,
            AuthorizedHospitalIds());
        if (hospitalConflict is not null)
        {
            throw new InvalidOperationException(hospitalConflict);
        }
    }

    /// <summary>
    /// Checks every pair once and reports only the first conflicting pair in list order. With n
    /// listeners that is n(n-1)/2 comparisons.
    /// </summary>
    private static string? FindEndpointConflict(IReadOnlyCollection<GatewayListenerOptions> listeners)
    {
        var list = listeners.ToList();
        for (var leftIndex = 0; leftIndex < list.Count; leftIndex++)
        {
            for (var rightIndex = leftIndex + 1; rightIndex < list.Count; rightIndex++)
            {
                if (ListenerEndpointsConflict(list[leftIndex], list[rightIndex]))
                {
                    return $"{list[leftIndex].Name} ({list[leftIndex].BindIp.Trim()}:{list[leftIndex].Port}) conflicts with {list[rightIndex].Name} ({list[rightIndex].BindIp.Trim()}:{list[rightIndex].Port})";
                }
            }
        }

        return null;
    }

    private static bool ListenerEndpointsConflict(GatewayListenerOptions left, GatewayListenerOptions right)
    {
        if (left.Port != right.Port)
        {
            return false;
        }

        return IsAnyAddress(left.BindIp) ||
               IsAnyAddress(right.BindIp) ||
               string.Equals(left.BindIp.Trim(), right.BindIp.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAnyAddress(string bindIp)
    {
        return string.Equals(bindIp.Trim(), "0.0.0.0", StringComparison.Ordinal) ||
               string.Equals(bindIp.Trim(), "::", StringComparison.Ordinal);
    }

    /// <summary>
    /// The returned list holds the SFTP drafts followed by copies of _ediListeners. _sftpListeners
    /// itself keeps only the SFTP entries.
    /// </summary>
    private List<SftpBulkFileListenerOptions> BuildSftpListenersForSave()
    {
        // With SFTP disabled, the SFTP drafts are discarded and only the EDI entries are validated
        // and returned.
        if (!_sftpEnabled.Checked)
        {
            _sftpListeners = [];
            RefreshSftpGrid(-1);
            ValidateSftpListenerCollection(_ediListeners);
            return _ediListeners.Select(CloneSftpListener).ToList();
        }

        var listeners = _sftpListeners.Count == 0
            ? []
            : _sftpListeners.Select(CloneSftpListener).ToList();
        var inputListener = SftpListenerFromInputs();
        var selectedIndex = SelectedSftpListenerIndex();
        var inputs = HasSftpEditorContent();

        if (selectedIndex >= 0 && selectedIndex < listeners.Count)
        {
            listeners[selectedIndex] = inputListener;
        }
        else if (inputs && !listeners.Any(listener => SameSftpListenerIdentity(listener, inputListener)))
        {
            listeners.Add(inputListener);
        }

        // Validates SFTP and EDI entries together, so conflicts between the two kinds are caught
        // at save time.
        ValidateSftpListenerCollection(listeners.Concat(_ediListeners).ToArray());
        _sftpListeners = listeners;
        RefreshSftpGrid(selectedIndex >= 0 ? selectedIndex : (inputs ? listeners.Count - 1 : -1));
        // The EDI entries are cloned so the caller cannot change _ediListeners through the
        // returned list.
        return listeners.Concat(_ediListeners.Select(CloneSftpListener)).ToList();
    }

    private void UpsertSelectedSftpListener()
    {
        try
        {
            var listener = SftpListenerFromInputs();
            ValidateSftpListener(listener);

            var selectedIndex = SelectedSftpListenerIndex();
            // All work happens on a copy. If ValidateSftpListenerCollection throws,
            // _sftpListeners is never reassigned.
            var listeners = _sftpListeners.Select(CloneSftpListener).ToList();
            if (selectedIndex >= 0 && selectedIndex < listeners.Count)
            {
                listeners[selectedIndex] = listener;
            }
            else
            {
                listeners.Add(listener);
                selectedIndex = listeners.Count - 1;
            }

            // Only the SFTP draft list is validated here. EDI entries are combined with it only in
            // BuildSftpListenersForSave.
            ValidateSftpListenerCollection(listeners);
            _sftpListeners = listeners;
            ResetSftpEditor();
            SetStatus($"SFTP folder mapping saved in draft list: {listener.Name} -> {listener.InboundPath}");
        }
        catch (Exception ex)
        {
            // Unlike the MLLP upsert, the grid is not rebound on failure. The editor keeps the
            // user's input.
            ShowError(ex.Message);
        }
    }

    private void AddNewSftpListener()
    {
        try
        {
            var listener = SftpListenerFromInputs();
            ValidateSftpListener(listener);
            // The identity rule lives in SameSftpListenerIdentity. Only the SFTP drafts are
            // searched, not the EDI entries.
            if (_sftpListeners.Any(candidate => SameSftpListenerIdentity(candidate, listener)))
            {
                throw new InvalidOperationException($"SFTP folder mapping '{listener.Name}' or inbound path '{listener.InboundPath}' already exists for this SFTP host. Change the name or folder before adding a new mapping.");
            }

            var listeners = _sftpListeners.Select(CloneSftpListener).ToList();
            listeners.Add(listener);
            ValidateSftpListenerCollection(listeners);
            _sftpListeners = listeners;
            ResetSftpEditor();
            SetStatus($"SFTP folder mapping added: {listener.Name} -> {listener.InboundPath}");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void RemoveSelectedSftpListener()
    {
        var index = SelectedSftpListenerIndex();
        if (index < 0 || index >= _sftpListeners.Count)
        {
            return;
        }

        _sftpListeners.RemoveAt(index);
        RefreshSftpGrid(Math.Min(index, _sftpListeners.Count - 1));
        if (_sftpListeners.Count > 0)
        {
            PopulateSftpInputs(_sftpListeners[Math.Min(index, _sftpListeners.Count - 1)]);
        }

        SetStatus("SFTP folder mapping removed from draft list. Click Save Draft or Save & Start to persist.");
    }

    /// <summary>
    /// The Service Bus connection string is parsed only when a custom destination is chosen and the
    /// string is not blank.
    /// </summary>
    private SftpBulkFileListenerOptions SftpListenerFromInputs()
    {
        var serviceBusSummary = _sftpUseDefaultServiceBusDestination.Checked || string.IsNullOrWhiteSpace(_sftpServiceBusConnectionString.Text)
            ? null
            : ServiceBusCredentialIntrospection.FromConnectionString(_sftpServiceBusConnectionString.Text);

        return new SftpBulkFileListenerOptions
        {
            Name = _sftpName.Text.Trim(),
            Enabled = _sftpEnabled.Checked,
            HospitalId = SelectedHospital(_sftpHospital),
            Host = _sftpHost.Text.Trim(),
            Port = (int)_sftpPort.Value,
            Username = _sftpUsername.Text.Trim(),
            Password = _sftpPassword.Text,
            PrivateKeyPath = _sftpPrivateKeyPath.Text.Trim(),
            PrivateKeyPassphrase = _sftpPrivateKeyPassphrase.Text,
            HostKeySha256 = _sftpHostKeySha256.Text.Trim(),
            InboundPath = NormalizeSftpPath(_sftpInboundPath.Text),
            ProcessingPath = NormalizeSftpPath(_sftpProcessingPath.Text),
            ArchivePath = NormalizeSftpPath(_sftpArchivePath.Text),
            ErrorPath = NormalizeSftpPath(_sftpErrorPath.Text),
            FilePatterns = SplitCsv(_sftpFilePatterns.Text),
            PayloadType = SelectedSftpPayloadType,
            CustomEventType = EmptyToNull(_sftpCustomEventType.Text) ?? "CustomData",
            UseDefaultServiceBusDestination = _sftpUseDefaultServiceBusDestination.Checked,
            ServiceBusConnectionString = _sftpUseDefaultServiceBusDestination.Checked ? string.Empty : _sftpServiceBusConnectionString.Text.Trim(),
            ServiceBusNamespaceHost = _sftpUseDefaultServiceBusDestination.Checked ? string.Empty : serviceBusSummary?.NamespaceHost ?? string.Empty,
            ServiceBusSharedAccessKeyName = _sftpUseDefaultServiceBusDestination.Checked ? string.Empty : serviceBusSummary?.SharedAccessKeyName ?? string.Empty,
            ServiceBusCredentialFingerprint = _sftpUseDefaultServiceBusDestination.Checked ? string.Empty : serviceBusSummary?.Fingerprint ?? string.Empty,
            ServiceBusCredentialUpdatedAt = _sftpUseDefaultServiceBusDestination.Checked || serviceBusSummary is null ? null : DateTimeOffset.UtcNow,
            ServiceBusQueueOrTopicName = _sftpUseDefaultServiceBusDestination.Checked ? string.Empty : _sftpServiceBusQueueOrTopic.Text.Trim(),
            ServiceBusRoutingMode = _sftpUseDefaultServiceBusDestination.Checked ? "SingleEntity" : SelectedSftpServiceBusRoutingMode,
            ServiceBusHospitalQueueNameFormat = _sftpUseDefaultServiceBusDestination.Checked ? string.Empty : _sftpServiceBusHospitalQueueNameFormat.Text.Trim(),
            PollIntervalSeconds = (int)_sftpPollIntervalSeconds.Value,
            StableFileSeconds = (int)_sftpStableFileSeconds.Value,
            MaxFileBytes = (long)_sftpMaxFileBytes.Value,
            MaxMessagesPerFile = (int)_sftpMaxMessagesPerFile.Value,
            AllowedMessageTypes = SplitCsv(_sftpAllowedMessageTypes.Text),
            ExpectedSendingApplication = EmptyToNull(_sftpMsh3.Text),
            ExpectedSendingFacility = EmptyToNull(_sftpMsh4.Text)
        };
    }
}
