using ElriTec.Shared;

namespace ElriTec.Gateway.Configurator;

/// <summary>
/// A modal editor for one credential, laid out like EdiSftpDialog. The values are read only after
/// DialogResult.OK, which Save gives once Validate passes; secret inputs are masked.
/// </summary>
internal abstract class CredentialDialog : Form
{
    /// <summary>
    /// Two columns: a 200-px caption column, with the input filling the rest.
    /// </summary>
    private readonly TableLayoutPanel _rows = new() { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new(20, 16, 20, 16) };

    protected CredentialDialog(string title, string description)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new(620, 240);
        Size = new(680, 280);
        Font = new("Segoe UI", 9F);
        BackColor = Color.White;
        _rows.ColumnStyles.Add(new(SizeType.Absolute, 200));
        _rows.ColumnStyles.Add(new(SizeType.Percent, 100));
        var intro = new Label { Text = description, Dock = DockStyle.Top, Height = 44, Padding = new(20, 12, 20, 0) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new(12, 8, 20, 8) };
        var save = new Button { Text = "Save", Width = 120, Height = 34 };
        save.Click += (_, _) => Save();
        // Cancel closes the modal with DialogResult.Cancel and never runs Validate.
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
        actions.Controls.Add(save);
        actions.Controls.Add(cancel);
        // Docking takes controls in reverse order of adding. The action bar claims the bottom
        // edge, the intro the top, and _rows sits under the intro.
        Controls.Add(_rows);
        Controls.Add(intro);
        Controls.Add(actions);
        // Enter goes through Save and its validation. Escape cancels.
        AcceptButton = save;
        CancelButton = cancel;
    }

    /// <summary>Returns the problem to show, or null when the entered values can be used.</summary>
    protected abstract string? Validate();

    protected void AddRow(string caption, Control control)
    {
        // RowCount++ yields the old count, so each call fills a new 40-px row at the next index.
        var row = _rows.RowCount++;
        _rows.RowStyles.Add(new(SizeType.Absolute, 40));
        _rows.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        control.Dock = DockStyle.Fill;
        control.Margin = new(0, 3, 0, 5);
        _rows.Controls.Add(control, 1, row);
    }

    protected static TextBox Input(bool secret = false) => new() { UseSystemPasswordChar = secret };

    private void Save()
    {
        var problem = Validate();
        // On a problem the dialog stays open with the entered values kept.
        if (problem is not null)
        {
            MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }
}

internal sealed class ServiceBusCredentialDialog : CredentialDialog
{
    private readonly TextBox _connectionString = Input(secret: true);

    public ServiceBusCredentialDialog()
        : base("Set Service Bus Access", "Paste the customer's send-only Service Bus connection string. It is stored protected and never shown again.")
    {
        AddRow("Connection string", _connectionString);
    }

    public string ConnectionString => _connectionString.Text.Trim();

    protected override string? Validate()
    {
        // This quick check needs only SharedAccessKey=. Endpoint is checked by the parse below.
        if (!ConnectionString.Contains("SharedAccessKey=", StringComparison.OrdinalIgnoreCase))
        {
            return "The connection string must hold Endpoint, SharedAccessKeyName and SharedAccessKey.";
        }

        try
        {
            return string.IsNullOrEmpty(ServiceBusCredentialIntrospection.FromConnectionString(ConnectionString).NamespaceHost)
                ? "The connection string must hold an Endpoint such as sb://namespace.servicebus.windows.net/."
                : null;
        }
        catch (ArgumentException exception)
        {
            // A parse failure becomes a message to show instead of an exception.
            return "The connection string could not be read: " + exception.Message;
        }
    }
}

internal sealed class GatewayRegistrationCredentialDialog : CredentialDialog
{
    private readonly TextBox _registrationKey = Input(secret: true);

    public GatewayRegistrationCredentialDialog()
        : base("Set Gateway Registration", "Paste the gateway registration key issued for this gateway in the Elritec Cloud.")
    {
        AddRow("Registration key", _registrationKey);
    }

    public string RegistrationKey => _registrationKey.Text.Trim();

    protected override string? Validate() => string.IsNullOrWhiteSpace(RegistrationKey) ? "Enter the gateway registration key." : null;
}

internal sealed class BlobArchiveCredentialDialog : CredentialDialog
{
    private readonly TextBox _containerUrl = Input(secret: true);

    public BlobArchiveCredentialDialog()
        : base("Set Blob Storage Access", "Paste the HTTPS container SAS URL, with create and write permission, that the gateway archives events to.")
    {
        AddRow("Container SAS URL", _containerUrl);
    }

    public string ContainerUrl => _containerUrl.Text.Trim();

    protected override string? Validate() =>
        Uri.TryCreate(ContainerUrl, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(url.Query)
            ? null
            : "Enter an HTTPS container URL that carries its SAS token, such as https://account.blob.core.windows.net/archive?sv=...";
}

internal sealed class ClientCertificateDialog : CredentialDialog
{
    private readonly TextBox _thumbprint = Input();
    private readonly TextBox _certificatePath = Input();
    private readonly TextBox _certificatePassword = Input(secret: true);

    public ClientCertificateDialog(string thumbprint, string certificatePath)
        : base("Set Gateway mTLS Certificate", "Name the gateway client certificate either by its thumbprint in LocalMachine\\My or by a PFX file.")
    {
        _thumbprint.Text = thumbprint;
        _certificatePath.Text = certificatePath;
        AddRow("Thumbprint", _thumbprint);
        AddRow("PFX path", _certificatePath);
        AddRow("PFX password", _certificatePassword);
    }

    public string Thumbprint => _thumbprint.Text.Trim();

    public string CertificatePath => _certificatePath.Text.Trim();

    /// <summary>
    /// The password is not trimmed, so leading or trailing spaces stay part of it.
    /// </summary>
    public string CertificatePassword => _certificatePassword.Text;

    protected override string? Validate()
    {
        // Exactly one of the two must be filled. Both empty and both filled are refused alike.
        if (string.IsNullOrEmpty(Thumbprint) == string.IsNullOrEmpty(CertificatePath))
        {
            return "Enter either a certificate thumbprint or a PFX path, not both.";
        }

        if (!string.IsNullOrEmpty(Thumbprint) && !string.IsNullOrEmpty(CertificatePassword))
        {
            return "A PFX password applies only to a PFX path.";
        }

        // The PFX path is checked on this machine at save time.
        return string.IsNullOrEmpty(CertificatePath) || File.Exists(CertificatePath) ? null : $"PFX file '{CertificatePath}' does not exist.";
    }
}
