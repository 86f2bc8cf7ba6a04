/*
 * Sets up the form's data grids, hospital drop-downs and small layout panels. The listener, SFTP
 * and facility grids are made read-only with single full-row selection and fixed columns bound by
 * property name, and all three get one shared visual style. Their SelectionChanged handlers copy
 * the picked record into the edit inputs unless a refresh flag is set, so rebinding does not
 * overwrite what is being edited. Hospital selectors are rebuilt from EffectiveFacilities while
 * keeping each selector's current hospital. Layout helpers pair each grid with its button strip,
 * and each credential status label with its set button.
 */
using ElriTec.Shared;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElriTec.Gateway.Configurator;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// AutoGenerateColumns is off, so only the seven columns declared below appear, and each
    /// DataPropertyName must match a property name on the bound row objects or that column stays
    /// blank.
    /// </summary>
    private void ConfigureListenerGrid()
    {
        _listenerGrid.Dock = DockStyle.Fill;
        _listenerGrid.AllowUserToAddRows = false;
        _listenerGrid.AllowUserToDeleteRows = false;
        _listenerGrid.AllowUserToResizeRows = false;
        _listenerGrid.AutoGenerateColumns = false;
        _listenerGrid.BackgroundColor = Color.White;
        _listenerGrid.BorderStyle = BorderStyle.FixedSingle;
        _listenerGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _listenerGrid.MultiSelect = false;
        _listenerGrid.ReadOnly = true;
        _listenerGrid.RowHeadersVisible = false;
        _listenerGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _listenerGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        ApplyEnterpriseGridStyle(_listenerGrid);
        _listenerGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", DataPropertyName = "Name", FillWeight = 120F });
        _listenerGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Hospital", DataPropertyName = "Hospital", FillWeight = 90F });
        _listenerGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Allowed EHR Sender IPs", DataPropertyName = "AllowedSenderIps", FillWeight = 190F });
        _listenerGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Port", DataPropertyName = "Port", FillWeight = 60F });
        _listenerGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "MSH-9", DataPropertyName = "MessageTypes", FillWeight = 120F });
        _listenerGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "MSH-3", DataPropertyName = "Msh3", FillWeight = 100F });
        _listenerGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "MSH-4", DataPropertyName = "Msh4", FillWeight = 100F });
        // The handler returns early while _isRefreshingListenerGrid is set, so rebinding the grid
        // does not push a transient selection into the inputs. The range check skips the copy when
        // there is no selection or the index falls outside _listeners.
        _listenerGrid.SelectionChanged += (_, _) =>
        {
            if (_isRefreshingListenerGrid)
            {
                return;
            }
            var index = SelectedListenerIndex();
            if (index >= 0 && index < _listeners.Count)
            {
                PopulateListenerInputs(_listeners[index]);
            }
        };
    }

    /// <summary>
    /// DropDownList blocks free typing, so only listed hospitals can be picked. nameof ties the
    /// display and value members to HospitalChoice's properties, so renaming them keeps the binding
    /// in step.
    /// </summary>
    private static void ConfigureHospitalSelector(ComboBox selector)
    {
        selector.DropDownStyle = ComboBoxStyle.DropDownList;
        selector.DisplayMember = nameof(HospitalChoice.DisplayName);
        selector.ValueMember = nameof(HospitalChoice.HospitalId);
    }

    /// <summary>
    /// Each facility becomes a choice labelled with its ID alone when the name is blank or
    /// SameHospital treats it as the ID; otherwise the label is "ID - Name". For example, ID H01
    /// with name North Campus shows "H01 - North Campus", while name H01 shows just "H01".
    /// </summary>
    private void RefreshHospitalSelectors()
    {
        var choices = EffectiveFacilities()
            .Select(facility => new HospitalChoice(
                facility.HospitalId,
                string.IsNullOrWhiteSpace(facility.Name) || SameHospital(facility.HospitalId, facility.Name)
                    ? facility.HospitalId
                    : $"{facility.HospitalId} - {facility.Name}"))
            .ToArray();
        // Each selector's current hospital is read before its DataSource is reset, because the
        // reset clears the selection that should be restored.
        RefreshHospitalSelector(_listenerHospital, choices, SelectedHospital(_listenerHospital));
        RefreshHospitalSelector(_sftpHospital, choices, SelectedHospital(_sftpHospital));
        RefreshHospitalSelector(_apiHospitalId, choices, SelectedHospital(_apiHospitalId));
    }

    /// <summary>
    /// Setting DataSource to null first forces the combo to drop its old binding. Each selector
    /// gets its own copy of the array, which keeps the selectors from sharing one currency position
    /// through the form's BindingContext, where picking in one would move the others.
    /// </summary>
    private static void RefreshHospitalSelector(ComboBox selector, HospitalChoice[] choices, string selectedHospitalId)
    {
        selector.DataSource = null;
        selector.DataSource = choices.ToArray();
        // With no prior selection the first choice is used, or an empty ID when there are no
        // choices at all.
        SelectHospital(selector, string.IsNullOrWhiteSpace(selectedHospitalId)
            ? choices.FirstOrDefault()?.HospitalId ?? string.Empty
            : selectedHospitalId);
    }

    /// <summary>
    /// Prefers the bound HospitalChoice item and falls back to SelectedValue as text. It returns an
    /// empty string when nothing is selected.
    /// </summary>
    private static string SelectedHospital(ComboBox selector)
    {
        return selector.SelectedItem is HospitalChoice choice
            ? choice.HospitalId
            : selector.SelectedValue?.ToString() ?? string.Empty;
    }

    private static void SelectHospital(ComboBox selector, string hospitalId)
    {
        // A blank ID selects the first item, or clears the selection with -1 when the list is
        // empty.
        if (string.IsNullOrWhiteSpace(hospitalId))
        {
            selector.SelectedIndex = selector.Items.Count > 0 ? 0 : -1;
            return;
        }
        // FirstOrDefault over value tuples returns a default tuple whose Index is 0 when nothing
        // matches. An unknown ID therefore lands on the first item. For example, items H01 and H02
        // with ID H09 select index 0, which is H01.
        var index = selector.Items.Cast<object>()
            .Select((item, index) => (Item: item, Index: index))
            .FirstOrDefault(candidate => candidate.Item is HospitalChoice choice && SameHospital(choice.HospitalId, hospitalId))
            .Index;
        // The bounds check covers the empty list: the default Index 0 is not below Count 0, so
        // SelectedIndex becomes -1.
        selector.SelectedIndex = index >= 0 && index < selector.Items.Count ? index : selector.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Like the other grids, this one is read-only with single full-row selection. Editing goes
    /// through the ID and name boxes and the add, update and remove buttons.
    /// </summary>
    private void ConfigureFacilityGrid()
    {
        _facilityGrid.Dock = DockStyle.Fill;
        _facilityGrid.AllowUserToAddRows = false;
        _facilityGrid.AllowUserToDeleteRows = false;
        _facilityGrid.AllowUserToResizeRows = false;
        _facilityGrid.AutoGenerateColumns = false;
        _facilityGrid.BackgroundColor = Color.White;
        _facilityGrid.BorderStyle = BorderStyle.FixedSingle;
        _facilityGrid.MultiSelect = false;
        _facilityGrid.ReadOnly = true;
        _facilityGrid.RowHeadersVisible = false;
        _facilityGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _facilityGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        ApplyEnterpriseGridStyle(_facilityGrid);
        _facilityGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Hospital / Facility ID", DataPropertyName = "HospitalId", FillWeight = 100F });
        _facilityGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Facility Name", DataPropertyName = "Name", FillWeight = 180F });
        _facilityGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", DataPropertyName = "Status", FillWeight = 70F });
        _facilityGrid.SelectionChanged += (_, _) =>
        {
            if (_isRefreshingFacilityGrid) return;
            // Rows are FacilityGridRow wrappers, and SourceIndex, not the row position, locates
            // the facility in _facilities. Selections of any other bound type are ignored.
            if (_facilityGrid.CurrentRow?.DataBoundItem is not FacilityGridRow row) return;
            var facility = _facilities[row.SourceIndex];
            _facilityId.Text = facility.HospitalId;
            _facilityName.Text = facility.Name;
            // Update and remove are enabled only when editing is enabled and the configuration is
            // multi-facility.
            _updateFacilityButton.Enabled = _editEnabled && IsMultiFacility;
            _removeFacilityButton.Enabled = _editEnabled && IsMultiFacility;
        };
    }

    /// <summary>
    /// The grid takes all remaining height, and the button strip gets a fixed 44-pixel row.
    /// WrapContents is off, so the three buttons stay on one line.
    /// </summary>
    private Control FacilityGridControl()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        buttons.Controls.AddRange([_addFacilityButton, _updateFacilityButton, _removeFacilityButton]);
        layout.Controls.Add(_facilityGrid, 0, 0);
        layout.Controls.Add(buttons, 0, 1);
        return layout;
    }

    /// <summary>
    /// Same pattern as the listener grid, with seven SFTP columns bound by property name.
    /// </summary>
    private void ConfigureSftpGrid()
    {
        _sftpGrid.Dock = DockStyle.Fill;
        _sftpGrid.AllowUserToAddRows = false;
        _sftpGrid.AllowUserToDeleteRows = false;
        _sftpGrid.AllowUserToResizeRows = false;
        _sftpGrid.AutoGenerateColumns = false;
        _sftpGrid.BackgroundColor = Color.White;
        _sftpGrid.BorderStyle = BorderStyle.FixedSingle;
        _sftpGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _sftpGrid.MultiSelect = false;
        _sftpGrid.ReadOnly = true;
        _sftpGrid.RowHeadersVisible = false;
        _sftpGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _sftpGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        ApplyEnterpriseGridStyle(_sftpGrid);
        _sftpGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", DataPropertyName = "Name", FillWeight = 110F });
        _sftpGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Hospital", DataPropertyName = "Hospital", FillWeight = 80F });
        _sftpGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Server", DataPropertyName = "Server", FillWeight = 120F });
        _sftpGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Inbound Folder", DataPropertyName = "InboundFolder", FillWeight = 140F });
        _sftpGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Payload", DataPropertyName = "Payload", FillWeight = 90F });
        _sftpGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Rule/Event", DataPropertyName = "MessageTypes", FillWeight = 90F });
        _sftpGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Destination", DataPropertyName = "Destination", FillWeight = 100F });
        // Skipped while _isRefreshingSftpGrid is set. The range check keeps the copy within
        // _sftpListeners.
        _sftpGrid.SelectionChanged += (_, _) =>
        {
            if (_isRefreshingSftpGrid)
            {
                return;
            }
            var index = SelectedSftpListenerIndex();
            if (index >= 0 && index < _sftpListeners.Count)
            {
                PopulateSftpInputs(_sftpListeners[index]);
            }
        };
    }

    /// <summary>
    /// EnableHeadersVisualStyles must be false, or the system theme overrides the custom header
    /// colours. The header selection colours equal its back colour, so headers never look
    /// highlighted.
    /// </summary>
    private static void ApplyEnterpriseGridStyle(DataGridView grid)
    {
        grid.EnableHeadersVisualStyles = false;
        grid.GridColor = Color.FromArgb(226, 232, 240);
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersHeight = 38;
        // RowTemplate height only affects rows created afterwards, so this style must be applied
        // before data is bound.
        grid.RowTemplate.Height = 34;
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(238, 244, 248),
            ForeColor = TextPrimary,
            Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold, GraphicsUnit.Point),
            SelectionBackColor = Color.FromArgb(238, 244, 248),
            SelectionForeColor = TextPrimary,
            Padding = new Padding(8, 0, 8, 0)
        };
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White,
            ForeColor = TextPrimary,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
            SelectionBackColor = Color.FromArgb(221, 242, 241),
            SelectionForeColor = AccentDark,
            Padding = new Padding(8, 0, 8, 0)
        };
        // Font and Padding are not set here, so alternating rows inherit them from
        // DefaultCellStyle and differ only in background.
        grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(249, 251, 253),
            ForeColor = TextPrimary,
            SelectionBackColor = Color.FromArgb(221, 242, 241),
            SelectionForeColor = AccentDark
        };
    }

    /// <summary>
    /// The grid fills the remaining height above a fixed 42-pixel strip. The 4-pixel top padding
    /// separates the buttons from the grid.
    /// </summary>
    private Control ListenerGridControl()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0), Padding = new Padding(0, 4, 0, 0) };
        buttons.Controls.Add(_addListenerButton);
        buttons.Controls.Add(_upsertListenerButton);
        buttons.Controls.Add(_removeListenerButton);
        layout.Controls.Add(_listenerGrid, 0, 0);
        layout.Controls.Add(buttons, 0, 1);
        return layout;
    }

    /// <summary>
    /// Mirrors ListenerGridControl for the SFTP grid and its three buttons.
    /// </summary>
    private Control SftpGridControl()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0), Padding = new Padding(0, 4, 0, 0) };
        buttons.Controls.Add(_addSftpListenerButton);
        buttons.Controls.Add(_upsertSftpListenerButton);
        buttons.Controls.Add(_removeSftpListenerButton);
        layout.Controls.Add(_sftpGrid, 0, 0);
        layout.Controls.Add(buttons, 0, 1);
        return layout;
    }

    /// <summary>
    /// The status label takes all width left over after a fixed 132-pixel button column. The
    /// button's 8-pixel left margin keeps it off the text.
    /// </summary>
    private Control GatewayRegistrationCredentialControl()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
        _gatewayRegistrationCredentialStatus.Dock = DockStyle.Fill;
        _gatewayRegistrationCredentialStatus.TextAlign = ContentAlignment.MiddleLeft;
        _setGatewayRegistrationCredentialButton.Dock = DockStyle.Fill;
        _setGatewayRegistrationCredentialButton.Margin = new Padding(8, 0, 0, 0);
        layout.Controls.Add(_gatewayRegistrationCredentialStatus, 0, 0);
        layout.Controls.Add(_setGatewayRegistrationCredentialButton, 1, 0);
        return layout;
    }

    /// <summary>
    /// Same label-and-button layout, used for the Service Bus credential.
    /// </summary>
    private Control ServiceBusCredentialControl()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
        _serviceBusCredentialStatus.Dock = DockStyle.Fill;
        _serviceBusCredentialStatus.TextAlign = ContentAlignment.MiddleLeft;
        _setServiceBusCredentialButton.Dock = DockStyle.Fill;
        _setServiceBusCredentialButton.Margin = new Padding(8, 0, 0, 0);
        layout.Controls.Add(_serviceBusCredentialStatus, 0, 0);
        layout.Controls.Add(_setServiceBusCredentialButton, 1, 0);
        return layout;
    }

    /// <summary>
    /// Same label-and-button layout, used for the blob archive credential.
    /// </summary>
    private Control BlobArchiveCredentialControl()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
        _blobArchiveCredentialStatus.Dock = DockStyle.Fill;
        _blobArchiveCredentialStatus.TextAlign = ContentAlignment.MiddleLeft;
        _setBlobArchiveCredentialButton.Dock = DockStyle.Fill;
        _setBlobArchiveCredentialButton.Margin = new Padding(8, 0, 0, 0);
        layout.Controls.Add(_blobArchiveCredentialStatus, 0, 0);
        layout.Controls.Add(_setBlobArchiveCredentialButton, 1, 0);
        return layout;
    }

    /// <summary>
    /// Same label-and-button layout, used for the SFTP Service Bus credential.
    /// </summary>
    private Control SftpServiceBusCredentialControl()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
        _sftpServiceBusCredentialStatus.Dock = DockStyle.Fill;
        _sftpServiceBusCredentialStatus.TextAlign = ContentAlignment.MiddleLeft;
        _setSftpServiceBusCredentialButton.Dock = DockStyle.Fill;
        _setSftpServiceBusCredentialButton.Margin = new Padding(8, 0, 0, 0);
        layout.Controls.Add(_sftpServiceBusCredentialStatus, 0, 0);
        layout.Controls.Add(_setSftpServiceBusCredentialButton, 1, 0);
        return layout;
    }

    /// <summary>
    /// Same label-and-button layout, used for the client certificate.
    /// </summary>
    private Control ClientCertificateControl()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
        _clientCertificateStatus.Dock = DockStyle.Fill;
        _clientCertificateStatus.TextAlign = ContentAlignment.MiddleLeft;
        _setClientCertificateButton.Dock = DockStyle.Fill;
        _setClientCertificateButton.Margin = new Padding(8, 0, 0, 0);
        layout.Controls.Add(_clientCertificateStatus, 0, 0);
        layout.Controls.Add(_setClientCertificateButton, 1, 0);
        return layout;
    }

    /// <summary>
    /// The semibold flag switches both the font face and the style to bold. AutoEllipsis trims text
    /// that does not fit the docked area instead of letting it overflow.
    /// </summary>
    private static Label Label(string text, Color color, float size, bool semibold = false)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            ForeColor = color,
            Font = new Font(semibold ? "Segoe UI Semibold" : "Segoe UI", size, semibold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point)
        };
    }

}
