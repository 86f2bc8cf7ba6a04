/*
 * Builds the WinForms pieces of the configurator's main window. It has factories for styled
 * buttons and text boxes, and it builds the branded header, a command bar and a side action pane
 * that both hold the same button fields, a status band, tabbed section pages with a custom tab
 * painter, and labelled input rows. The Create* methods read instance fields such as
 * _enableEditButton, _serviceState and _status, so those fields must be assigned before these
 * methods run. A WinForms control can have only one parent, so adding a button in both
 * CreateCommandBar and CreateActionPane moves it, and the layout built last keeps it. Colours come
 * from shared static fields such as Accent and AppBackground.
 */
using System.Reflection;

namespace ElriTec.Gateway.Configurator;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Creates a flat button whose colours depend on the style and whose width comes from
    /// ButtonWidth. Any style other than Primary or Secondary falls through to the Ghost look in
    /// the final else branch.
    /// </summary>
    private static Button Button(string text, Action action, ButtonStyle style)
    {
        var button = new Button
        {
            Text = text,
            Width = ButtonWidth(text, style),
            Height = 36,
            Margin = new Padding(4, 3, 4, 3),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold, GraphicsUnit.Point),
            Cursor = Cursors.Hand
        };
        // Only Ghost drops its border. The else branch below also sets the border colour to the
        // background colour, so any non-Primary, non-Secondary style shows no visible edge.
        button.FlatAppearance.BorderSize = style == ButtonStyle.Ghost ? 0 : 1;

        if (style == ButtonStyle.Primary)
        {
            button.BackColor = Accent;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = AccentDark;
        }
        else if (style == ButtonStyle.Secondary)
        {
            button.BackColor = Color.White;
            button.ForeColor = TextPrimary;
            button.FlatAppearance.BorderColor = BorderColor;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 247, 250);
        }
        else
        {
            button.BackColor = AppBackground;
            button.ForeColor = Accent;
            button.FlatAppearance.BorderColor = AppBackground;
        }

        // The handler ignores the sender and event args and runs the action once per click.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Primary buttons are at least 140 wide, or 22 plus 8 per character if that is wider. For
    /// example, "Save and Start" has 14 characters, giving 22 + 112 = 134, so the result is 140.
    /// </summary>
    private static int ButtonWidth(string text, ButtonStyle style)
    {
        if (style == ButtonStyle.Primary)
        {
            return Math.Max(140, 22 + text.Length * 8);
        }

        // Widths are looked up by exact, case-sensitive text, and unlisted text gets 100. The
        // table value is only a floor, because the return below can widen it.
        var measuredWidth = text switch
        {
            "Enable Edit" => 104,
            "Start Service" => 98,
            "Stop Service" => 98,
            "Restart Service" => 118,
            "Import Profile" => 112,
            "Refresh Status" => 122,
            "Set Access" => 98,
            "Set SFTP Bus" => 112,
            "Set Blob Access" => 122,
            "Add MLLP Interface" => 154,
            "Add SFTP Folder" => 136,
            "Update Selected" => 132,
            "Remove Selected" => 132,
            "Save Draft" => 98,
            "Test Connection" => 118,
            "Save and Start" => 140,
            "Lock" => 70,
            _ => 100
        };

        // The character-count floor is applied after the lookup. "Add MLLP Interface" has 18
        // characters: 22 + 126 = 148, which is below 154, so 154 wins. "Lock" gives max(70, 50) =
        // 70, and an unlisted "Cancel" gives max(100, 64) = 100.
        return Math.Max(measuredWidth, 22 + text.Length * 7);
    }

    /// <summary>
    /// When secret is true, UseSystemPasswordChar masks the typed characters on screen, but Text
    /// still holds the plain value.
    /// </summary>
    private static TextBox TextBox(string text = "", bool secret = false) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        AutoSize = false,
        Height = 28,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
        ForeColor = TextPrimary,
        BackColor = Color.White,
        Margin = new Padding(0),
        UseSystemPasswordChar = secret
    };

    /// <summary>
    /// Locks text boxes through ReadOnly rather than Enabled, so their text can still be selected
    /// and copied. The background turns light grey while they are locked. Passing no boxes does
    /// nothing.
    /// </summary>
    private static void SetTextEditing(bool enabled, params TextBox[] textBoxes)
    {
        foreach (var textBox in textBoxes)
        {
            textBox.ReadOnly = !enabled;
            textBox.BackColor = enabled ? Color.White : Color.FromArgb(248, 250, 252);
        }
    }

    /// <summary>
    /// The header is a three-column row: a fixed 64 px logo column, a stretching title column and a
    /// fixed 280 px column for the badge and version, all inside a padded dark panel.
    /// </summary>
    private Control CreateHeader()
    {
        var container = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = HeaderBackground,
            Padding = new Padding(30, 16, 30, 14)
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = HeaderBackground,
            ColumnCount = 3,
            RowCount = 1
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280F));

        // The right margin of 16 px keeps the logo clear of the title text in the next column.
        var mark = CreateBrandMark();
        mark.Margin = new Padding(0, 4, 16, 4);
        table.Controls.Add(mark, 0, 0);

        var titleGroup = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = HeaderBackground,
            ColumnCount = 1,
            RowCount = 2
        };
        // The 58/42 row split works with the title being bottom-aligned and the subtitle
        // top-aligned, so the two lines meet at the split line.
        titleGroup.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
        titleGroup.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
        var title = new Label
        {
            Text = "Elritec Gateway Agent",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft,
            Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = Color.White
        };
        var subtitle = new Label
        {
            Text = "Secure healthcare connectivity  |  MLLP  |  SFTP  |  X12  |  Vendor APIs",
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.TopLeft,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = HeaderSecondary
        };
        titleGroup.Controls.Add(title, 0, 0);
        titleGroup.Controls.Add(subtitle, 0, 1);
        table.Controls.Add(titleGroup, 1, 0);

        var securityGroup = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = HeaderBackground,
            ColumnCount = 1,
            RowCount = 2
        };
        securityGroup.RowStyles.Add(new RowStyle(SizeType.Percent, 54F));
        securityGroup.RowStyles.Add(new RowStyle(SizeType.Percent, 46F));
        securityGroup.Controls.Add(new Label
        {
            Text = "SECURE EDGE CONNECTOR",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomRight,
            Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = Color.FromArgb(66, 211, 187)
        }, 0, 0);
        // The version text comes from DisplayVersion, with any '+' suffix already removed.
        securityGroup.Controls.Add(new Label
        {
            Text = $"Gateway Agent  |  v{DisplayVersion()}",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopRight,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = HeaderSecondary
        }, 0, 1);
        table.Controls.Add(securityGroup, 2, 0);
        container.Controls.Add(table);
        return container;
    }

    private Control CreateBrandMark() => new PictureBox
    {
        Dock = DockStyle.Fill,
        BackColor = HeaderBackground,
        MinimumSize = new Size(46, 46),
        Image = LoadBrandImage(),
        SizeMode = PictureBoxSizeMode.Zoom,
        Padding = new Padding(1)
    };

    /// <summary>
    /// Returns a copy of the embedded logo, or null if no manifest resource name ends with the file
    /// name (case-insensitive) or the stream cannot be opened. The suffix match is used because
    /// manifest resource names carry a namespace and folder prefix.
    /// </summary>
    private static Image? LoadBrandImage()
    {
        var assembly = typeof(MainForm).Assembly;
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith("elritec-gateway-logo-v2.png", StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
        {
            return null;
        }

        using var stream = assembly.GetManifestResourceStream(resourceName);
        using var source = stream is null ? null : Image.FromStream(stream);
        // Image.FromStream needs its stream to stay open for as long as the image is used. Copying
        // into a new Bitmap lets the stream and the source image be disposed when the method
        // returns, while the copy remains usable.
        return source is null ? null : new Bitmap(source);
    }

    /// <summary>
    /// The command bar has four columns, fixed at 310, 250, the remaining space, and 154. Each
    /// column holds a captioned CommandGroup, and each button keeps the size set here because the
    /// strips do not wrap.
    /// </summary>
    private Control CreateCommandBar()
    {
        var container = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = AppBackground,
            Padding = new Padding(24, 12, 24, 6)
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = CardBackground,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(14, 5, 14, 5),
            ColumnCount = 4,
            RowCount = 1
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154F));
        table.Controls.Add(CommandGroup("CONFIGURATION", _enableEditButton, _importButton, _disableEditButton), 0, 0);
        table.Controls.Add(CommandGroup("VALIDATE & SAVE", _testButton, _saveButton), 1, 0);
        table.Controls.Add(CommandGroup("SERVICE CONTROL", _saveAndConnectButton, _restartServiceButton, _startServiceButton, _stopServiceButton), 2, 0);
        table.Controls.Add(CommandGroup("STATUS", _checkStatusButton), 3, 0);
        container.Controls.Add(table);
        return container;
    }

    /// <summary>
    /// Stacks a 17 px caption over a single non-wrapping row of buttons. If the buttons are wider
    /// than the column, the extra ones are clipped instead of moved to a new line.
    /// </summary>
    private static Control CommandGroup(string label, params Button[] buttons)
    {
        var group = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = CardBackground,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0, 0, 10, 0)
        };
        group.RowStyles.Add(new RowStyle(SizeType.Absolute, 17F));
        group.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        // UseMnemonic is false so the '&' in "VALIDATE & SAVE" is drawn as a literal character
        // instead of underlining the following letter.
        group.Controls.Add(new Label
        {
            Text = label,
            UseMnemonic = false,
            Dock = DockStyle.Fill,
            ForeColor = TextSecondary,
            Font = new Font("Segoe UI Semibold", 7.5F, FontStyle.Bold, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        var strip = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = CardBackground,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0)
        };
        foreach (var button in buttons)
        {
            // Dock is reset to None because a FlowLayoutPanel only positions undocked children by
            // their size. This also undoes the Fill that ActionPaneButton sets if it ran first.
            // The height of 34 replaces the 36 set in Button.
            button.Dock = DockStyle.None;
            button.Margin = new Padding(0, 1, 6, 1);
            button.Height = 34;
            strip.Controls.Add(button);
        }
        group.Controls.Add(strip, 0, 1);
        return group;
    }

    /// <summary>
    /// Uses the entry assembly, or this form's assembly when there is none. It prefers the
    /// informational version and falls back to the assembly version, and returns "0.0.0" if both
    /// are blank.
    /// </summary>
    private static string DisplayVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(MainForm).Assembly;
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var version = string.IsNullOrWhiteSpace(informationalVersion) ? assembly.GetName().Version?.ToString() : informationalVersion;
        if (string.IsNullOrWhiteSpace(version))
        {
            return "0.0.0";
        }
        // Removes build metadata after '+': "1.4.2+build5" becomes "1.4.2". The check is > 0
        // rather than >= 0, so a '+' at index 0 leaves the string unchanged instead of producing
        // an empty result.
        var separatorIndex = version.IndexOf('+', StringComparison.Ordinal);
        return separatorIndex > 0 ? version[..separatorIndex] : version;
    }

    /// <summary>
    /// The action pane is a vertical list of 15 fixed rows: 24 px section headers, 42 px button
    /// rows, and empty 10 px spacers at rows 4 and 8. The rows total 512 px plus 28 px of padding,
    /// so AutoScroll adds a scroll bar when the pane is shorter. The status button sits in row 14
    /// under the Service header, with no header of its own.
    /// </summary>
    private Control CreateActionPane()
    {
        var pane = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(236, 242, 249),
            AutoScroll = true,
            ColumnCount = 1,
            RowCount = 15,
            Padding = new Padding(14, 14, 14, 14)
        };
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 10F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 10F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        pane.Controls.Add(ActionPaneHeader("Setup"), 0, 0);
        pane.Controls.Add(ActionPaneButton(_enableEditButton), 0, 1);
        pane.Controls.Add(ActionPaneButton(_importButton), 0, 2);
        pane.Controls.Add(ActionPaneButton(_disableEditButton), 0, 3);
        pane.Controls.Add(ActionPaneHeader("Validate"), 0, 5);
        pane.Controls.Add(ActionPaneButton(_testButton), 0, 6);
        pane.Controls.Add(ActionPaneButton(_saveButton), 0, 7);
        pane.Controls.Add(ActionPaneHeader("Service"), 0, 9);
        pane.Controls.Add(ActionPaneButton(_saveAndConnectButton), 0, 10);
        pane.Controls.Add(ActionPaneButton(_restartServiceButton), 0, 11);
        pane.Controls.Add(ActionPaneButton(_startServiceButton), 0, 12);
        pane.Controls.Add(ActionPaneButton(_stopServiceButton), 0, 13);
        pane.Controls.Add(ActionPaneButton(_checkStatusButton), 0, 14);
        return pane;
    }

    /// <summary>
    /// Header text is upper-cased here, so callers pass mixed-case names such as "Setup".
    /// </summary>
    private static Control ActionPaneHeader(string text) => new Label
    {
        Text = text.ToUpperInvariant(),
        Dock = DockStyle.Fill,
        ForeColor = TextSecondary,
        Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold, GraphicsUnit.Point),
        TextAlign = ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// Sets the button to fill its pane cell. In a 42 px row, the 4 px top and bottom margins leave
    /// a 34 px button. Width and Height are assigned, but Fill sizing overrides them while the
    /// button is docked.
    /// </summary>
    private static Control ActionPaneButton(Button button)
    {
        button.Dock = DockStyle.Fill;
        button.Width = 190;
        button.Height = 38;
        button.Margin = new Padding(0, 4, 0, 4);
        return button;
    }

    /// <summary>
    /// Places _serviceState in a fixed 310 px column and _status in the remaining width, each under
    /// an 18 px caption row, inside a bordered white card.
    /// </summary>
    private Control CreateStatusBand()
    {
        var container = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = AppBackground,
            Padding = new Padding(24, 6, 24, 10)
        };

        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(18, 8, 18, 8)
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            ColumnCount = 2,
            RowCount = 2
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        table.Controls.Add(Label("RUNTIME STATUS", TextSecondary, 7.5F, true), 0, 0);
        table.Controls.Add(Label("OPERATOR ACTIVITY", TextSecondary, 7.5F, true), 1, 0);
        table.Controls.Add(_serviceState, 0, 1);
        table.Controls.Add(_status, 1, 1);

        card.Controls.Add(table);
        container.Controls.Add(card);
        return container;
    }

    /// <summary>
    /// Builds a scrolling card page: a title, a description, then each row in the order given, with
    /// every row auto-sized. An empty 36 px panel at the end adds bottom space. With one column and
    /// no explicit cell, each Controls.Add fills the next row.
    /// </summary>
    private static Control Section(string title, string description, params Control[] rows)
    {
        // The outer panel shows AppBackground around the bordered card.
        var stage = new Panel { Dock = DockStyle.Fill, BackColor = AppBackground, Padding = new Padding(0), Margin = new Padding(0) };
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = CardBackground,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(30, 24, 30, 22),
            ColumnCount = 1
        };
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.Controls.Add(new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = TextPrimary,
            Height = 34
        });
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.Controls.Add(new Label
        {
            Text = description,
            Dock = DockStyle.Top,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = TextSecondary,
            Height = 38
        });
        foreach (var row in rows)
        {
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.Controls.Add(row);
        }
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        page.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = CardBackground, Margin = new Padding(0) });
        stage.Controls.Add(page);
        return stage;
    }

    /// <summary>
    /// Forces the content to fill the tab, and the 8 px top padding leaves a gap under the tab
    /// strip.
    /// </summary>
    private static TabPage TabPage(string title, Control content)
    {
        var tab = new TabPage(title);
        tab.BackColor = AppBackground;
        tab.Padding = new Padding(0, 8, 0, 0);
        content.Dock = DockStyle.Fill;
        tab.Controls.Add(content);
        return tab;
    }

    /// <summary>
    /// Paints one tab in a DrawItem handler and returns if the sender is not a TabControl. The
    /// bounds shrink by 1 px on each side, the tab is filled, and a bottom border line is drawn.
    /// The text is then centred and ellipsised.
    /// </summary>
    private static void DrawMainTab(object? sender, DrawItemEventArgs e)
    {
        if (sender is not TabControl tabControl)
        {
            return;
        }

        var isSelected = e.Index == tabControl.SelectedIndex;
        var bounds = e.Bounds;
        bounds.Inflate(-1, -1);
        using var background = new SolidBrush(isSelected ? CardBackground : NavigationBackground);
        using var border = new Pen(BorderColor);
        e.Graphics.FillRectangle(background, bounds);
        e.Graphics.DrawLine(border, bounds.Left, bounds.Bottom, bounds.Right, bounds.Bottom);
        if (isSelected)
        {
            using var indicator = new SolidBrush(Accent);
            // The selected tab gets a 3 px accent bar at the bottom, inset 12 px on each side. For
            // example, a tab 120 px wide gets a bar 96 px wide.
            e.Graphics.FillRectangle(indicator, bounds.Left + 12, bounds.Bottom - 3, bounds.Width - 24, 3);
        }

        TextRenderer.DrawText(
            e.Graphics,
            tabControl.TabPages[e.Index].Text,
            tabControl.Font,
            bounds,
            isSelected ? AccentDark : TextSecondary,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Uses the standard row height of 58 px.
    /// </summary>
    private static Control Row(string label, Control input) => Row(label, input, 58);

    /// <summary>
    /// Builds a 21 px bold label above the input, and the input fills the rest of the height. With
    /// the 58 px default this leaves 37 px, less the 2 px top margin. The group docks to the top so
    /// rows stack vertically, and it overwrites the input's Dock and Margin.
    /// </summary>
    private static Control Row(string label, Control input, int height)
    {
        var group = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, Height = height, Margin = new Padding(0, 2, 0, 6) };
        group.RowStyles.Add(new RowStyle(SizeType.Absolute, 21F));
        group.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        group.Controls.Add(Label(label, TextPrimary, 9F, true), 0, 0);
        input.Dock = DockStyle.Fill;
        input.Margin = new Padding(0, 2, 0, 0);
        group.Controls.Add(input, 0, 1);
        return group;
    }
}
