/*
 * Modal WinForms editor that builds an SftpBulkFileListenerOptions for an X12 EDI feed read over
 * SFTP. The constructor fills each control from the given mapping, or from fixed defaults when it
 * is null. It lays the controls out as label and control rows in a scrolling table and wires the
 * destination checkbox to SetDestinationState. Save checks the inputs and parses any separate
 * Service Bus connection string into a credential summary. Only after that does it assign Mapping
 * and close with DialogResult.OK. Callers should read Mapping only after that result.
 */
using ElriTec.Shared;

namespace ElriTec.Gateway.Configurator;

internal sealed class EdiSftpDialog : Form
{
    /// <summary>
    /// When false, the dialog forces the gateway primary destination and keeps the separate
    /// connection and entity inputs disabled.
    /// </summary>
    private readonly bool _allowSeparateServiceBusDestination;
    /// <summary>
    /// Stays null until Save succeeds; the null-forgiving initializer only silences the nullable
    /// warning.
    /// </summary>
    public SftpBulkFileListenerOptions Mapping { get; private set; } = null!;
    private readonly TextBox _name = Input();
    private readonly ComboBox _hospital = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _host = Input(); private readonly NumericUpDown _port = Number(1, 65535, 22);
    private readonly TextBox _username = Input(); private readonly TextBox _password = Input(secret: true);
    private readonly TextBox _keyPath = Input(); private readonly TextBox _keyPassphrase = Input(secret: true);
    private readonly TextBox _hostKeySha256 = Input();
    private readonly TextBox _inbound = Input(), _processing = Input(), _archive = Input(), _error = Input(), _patterns = Input();
    private readonly TextBox _transactions = Input(), _sender = Input(), _receiver = Input();
    private readonly CheckBox _useDefault = new() { Text = "Use gateway primary destination", AutoSize = true };
    private readonly TextBox _connection = Input(secret: true), _entity = Input();
    /// <summary>
    /// Spinner bounds limit the input: poll 5 to 3600 s, stable wait 1 to 300 s, and file size 1
    /// KiB to 1 GiB, with a default of 52428800 = 50 × 1024 × 1024 bytes.
    /// </summary>
    private readonly NumericUpDown _poll = Number(5, 3600, 30), _stable = Number(1, 300, 5), _maxBytes = Number(1024, 1073741824, 52428800);
    /// <summary>
    /// Edited as "interchanges" but saved as MaxMessagesPerFile, in the range 1 to 1000000.
    /// </summary>
    private readonly NumericUpDown _maxInterchanges = Number(1, 1000000, 50000);

    public EdiSftpDialog(SftpBulkFileListenerOptions? mapping, string defaultHospital, bool allowSeparateServiceBusDestination, IReadOnlySet<string> authorizedHospitalIds)
    {
        _allowSeparateServiceBusDestination = allowSeparateServiceBusDestination;
        Text = mapping is null ? "Add EDI X12 Folder" : "Edit EDI X12 Folder";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new(700, 620);
        Size = new(760, 780);
        Font = new("Segoe UI", 9F);
        BackColor = Color.White;
        _name.Text = mapping?.Name ?? "edi-feed";
        // Only the authorized hospital IDs are offered, sorted case-insensitively. The
        // drop-down-list style means no other value can be typed.
        _hospital.Items.AddRange(authorizedHospitalIds.OrderBy(static value => value, StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
        var selectedHospital = mapping?.HospitalId ?? defaultHospital;
        // Matching ignores case, so a stored "abc" selects a listed "ABC". With no match,
        // SelectedItem is set to null and SelectedIndex is -1.
        _hospital.SelectedItem = _hospital.Items.Cast<string>().FirstOrDefault(value => string.Equals(value, selectedHospital, StringComparison.OrdinalIgnoreCase));
        // A stored ID that is not in the authorized set is replaced by the first listed one. With
        // no authorized IDs, nothing is selected and Save refuses.
        if (_hospital.SelectedIndex < 0 && _hospital.Items.Count > 0)
        {
            _hospital.SelectedIndex = 0;
        }

        _host.Text = mapping?.Host ?? string.Empty;
        _port.Value = mapping?.Port ?? 22;
        _username.Text = mapping?.Username ?? string.Empty;
        _password.Text = mapping?.Password ?? string.Empty;
        _keyPath.Text = mapping?.PrivateKeyPath ?? string.Empty;
        _keyPassphrase.Text = mapping?.PrivateKeyPassphrase ?? string.Empty;
        _hostKeySha256.Text = mapping?.HostKeySha256 ?? string.Empty;
        _inbound.Text = mapping?.InboundPath ?? "/inbound/edi";
        _processing.Text = mapping?.ProcessingPath ?? "/processing/edi";
        _archive.Text = mapping?.ArchivePath ?? "/archive/edi";
        _error.Text = mapping?.ErrorPath ?? "/error/edi";
        // Lists are edited as comma-joined text and split back by Csv when saving.
        _patterns.Text = mapping is null ? "*.edi,*.x12,*.txt" : string.Join(",", mapping.FilePatterns);
        _transactions.Text = mapping is null ? "837,835,270,271" : string.Join(",", mapping.AllowedMessageTypes);
        _sender.Text = mapping?.ExpectedSendingApplication ?? string.Empty;
        _receiver.Text = mapping?.ExpectedSendingFacility ?? string.Empty;
        _useDefault.Checked = mapping?.UseDefaultServiceBusDestination ?? true;
        // Overrides the stored flag, so under this restriction Save always writes a mapping that
        // uses the default destination.
        if (!allowSeparateServiceBusDestination)
        {
            _useDefault.Checked = true;
            _useDefault.Enabled = false;
        }
        _connection.Text = mapping?.ServiceBusConnectionString ?? string.Empty;
        _entity.Text = mapping?.ServiceBusQueueOrTopicName ?? string.Empty;
        // Setting NumericUpDown.Value outside the control's Minimum and Maximum throws
        // ArgumentOutOfRangeException, so stored numbers must lie within the ranges given on the
        // fields.
        _poll.Value = mapping?.PollIntervalSeconds ?? 30;
        _stable.Value = mapping?.StableFileSeconds ?? 5;
        _maxBytes.Value = mapping?.MaxFileBytes ?? 52428800;
        _maxInterchanges.Value = mapping?.MaxMessagesPerFile ?? 50000;
        // Subscribed after the initial Checked assignments, so the handler does not run while
        // loading. The explicit SetDestinationState call at the end sets the starting enabled
        // state.
        _useDefault.CheckedChanged += (_, _) => SetDestinationState();
        var rows = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new(20, 16, 20, 16) };
        // Captions get a fixed 230-pixel column, and the controls take the remaining width.
        rows.ColumnStyles.Add(new(SizeType.Absolute, 230)); rows.ColumnStyles.Add(new(SizeType.Percent, 100));
        AddRow(rows, "Mapping name", _name); AddRow(rows, "Hospital / facility ID", _hospital);
        AddRow(rows, "SFTP host", _host); AddRow(rows, "SFTP port", _port); AddRow(rows, "Username", _username);
        AddRow(rows, "Password", _password); AddRow(rows, "Private key path", _keyPath); AddRow(rows, "Private key passphrase", _keyPassphrase);
        AddRow(rows, "Pinned server host key (SHA256)", _hostKeySha256);
        AddRow(rows, "Inbound folder", _inbound); AddRow(rows, "Processing folder", _processing);
        AddRow(rows, "Archive folder", _archive); AddRow(rows, "Error folder", _error); AddRow(rows, "File patterns", _patterns);
        AddRow(rows, "Allowed ST-01 types", _transactions); AddRow(rows, "Expected ISA-06 sender", _sender); AddRow(rows, "Expected ISA-08 receiver", _receiver);
        AddRow(rows, "Service Bus destination", _useDefault); AddRow(rows, "Service Bus access", _connection); AddRow(rows, "Queue or topic name", _entity);
        AddRow(rows, "Poll interval (seconds)", _poll); AddRow(rows, "Stable file wait (seconds)", _stable); AddRow(rows, "Maximum file size (bytes)", _maxBytes);
        AddRow(rows, "Maximum interchanges per file", _maxInterchanges);
        // The table docks to the top of an auto-scrolling panel, so rows taller than the window
        // can be scrolled into view.
        var scrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; scrollHost.Controls.Add(rows);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new(12, 8, 20, 8) };
        var save = new Button { Text = "Save Mapping", Width = 120, Height = 34 }; save.Click += (_, _) => Save();
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
        // The fill panel is added before the bottom panel, so WinForms docks the button bar first
        // and the scroll area fills only the space above it.
        actions.Controls.Add(save); actions.Controls.Add(cancel); Controls.Add(scrollHost); Controls.Add(actions);
        // Enter runs Save. Escape presses the cancel button, which closes with DialogResult.Cancel
        // and leaves Mapping unset.
        AcceptButton = save; CancelButton = cancel; SetDestinationState();
    }

    private void Save()
    {
        // Requires a name, a selected hospital, a host, a username, the host-key pin, a
        // transaction list and either a password or a private key path. A separate destination
        // also needs both the connection string and the entity name.
        if (string.IsNullOrWhiteSpace(_name.Text) || _hospital.SelectedItem is not string || string.IsNullOrWhiteSpace(_host.Text) || string.IsNullOrWhiteSpace(_username.Text)
            || (string.IsNullOrWhiteSpace(_password.Text) && string.IsNullOrWhiteSpace(_keyPath.Text))
            || string.IsNullOrWhiteSpace(_hostKeySha256.Text)
            || string.IsNullOrWhiteSpace(_transactions.Text)
            || (!_useDefault.Checked && (string.IsNullOrWhiteSpace(_connection.Text) || string.IsNullOrWhiteSpace(_entity.Text))))
        {
            MessageBox.Show(this, "Complete the facility, SFTP access, allowed transaction sets, and destination settings.", "EDI Mapping", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        ServiceBusCredentialSummary? serviceBusCredential;
        try
        {
            // The connection string is parsed only for a separate destination. A parse exception's
            // message is shown and the dialog stays open.
            serviceBusCredential = _useDefault.Checked
                ? null
                : ServiceBusCredentialIntrospection.FromConnectionString(_connection.Text.Trim());
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Service Bus Access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Names and paths are trimmed, but the password and passphrase are kept exactly as typed.
        // With the default destination, the connection and entity fields are saved blank even if
        // text remains. The credential fields are then empty, and the update time is null.
        Mapping = new()
        {
            Name = _name.Text.Trim(), Enabled = true, HospitalId = _hospital.SelectedItem?.ToString() ?? string.Empty, Host = _host.Text.Trim(), Port = (int)_port.Value,
            Username = _username.Text.Trim(), Password = _password.Text, PrivateKeyPath = _keyPath.Text.Trim(), PrivateKeyPassphrase = _keyPassphrase.Text,
            HostKeySha256 = _hostKeySha256.Text.Trim(),
            InboundPath = RemotePath(_inbound.Text), ProcessingPath = RemotePath(_processing.Text), ArchivePath = RemotePath(_archive.Text), ErrorPath = RemotePath(_error.Text),
            FilePatterns = Csv(_patterns.Text), PayloadType = "X12", AllowedMessageTypes = Csv(_transactions.Text), ExpectedSendingApplication = _sender.Text.Trim(), ExpectedSendingFacility = _receiver.Text.Trim(),
            UseDefaultServiceBusDestination = _useDefault.Checked, ServiceBusConnectionString = _useDefault.Checked ? string.Empty : _connection.Text.Trim(),
            ServiceBusNamespaceHost = serviceBusCredential?.NamespaceHost ?? string.Empty,
            ServiceBusSharedAccessKeyName = serviceBusCredential?.SharedAccessKeyName ?? string.Empty,
            ServiceBusCredentialFingerprint = serviceBusCredential?.Fingerprint ?? string.Empty,
            ServiceBusCredentialUpdatedAt = serviceBusCredential is null ? null : DateTimeOffset.UtcNow,
            ServiceBusQueueOrTopicName = _useDefault.Checked ? string.Empty : _entity.Text.Trim(),
            ServiceBusRoutingMode = "SingleEntity",
            PollIntervalSeconds = (int)_poll.Value, StableFileSeconds = (int)_stable.Value, MaxFileBytes = (long)_maxBytes.Value,
            MaxMessagesPerFile = (int)_maxInterchanges.Value
        };
        DialogResult = DialogResult.OK; Close();
    }

    private void SetDestinationState()
    {
        // Both inputs are editable only when separate destinations are allowed and the checkbox is
        // cleared.
        _connection.Enabled = _allowSeparateServiceBusDestination && !_useDefault.Checked;
        _entity.Enabled = _allowSeparateServiceBusDestination && !_useDefault.Checked;
    }

    private static void AddRow(TableLayoutPanel rows, string caption, Control control)
    {
        // The post-increment yields the old count, so successive calls fill rows 0, 1, 2 and so
        // on.
        var row = rows.RowCount++;
        rows.RowStyles.Add(new(SizeType.Absolute, 40));
        rows.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        control.Dock = DockStyle.Fill; control.Margin = new(0, 3, 0, 5); rows.Controls.Add(control, 1, row);
    }
    private static TextBox Input(bool secret = false) => new() { UseSystemPasswordChar = secret };
    private static NumericUpDown Number(decimal min, decimal max, decimal value) => new() { Minimum = min, Maximum = max, Value = value };
    /// <summary>
    /// Trims whitespace, then slashes at both ends, and prefixes one slash. For example, "
    /// inbound/edi/ " becomes "/inbound/edi", and a blank entry becomes "/".
    /// </summary>
    private static string RemotePath(string path) => "/" + path.Trim().Trim('/');
    /// <summary>
    /// Splits on commas, trims each item and drops empties, so "837, ,835," yields ["837", "835"].
    /// </summary>
    private static List<string> Csv(string value) => [.. value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)];
}
