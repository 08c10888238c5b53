namespace StoreMonitor.Ui;

internal static partial class Program
{
    /// <summary>
    /// A two-column grid (labels, fields) centred on the prompt's surface panel; the last row holds
    /// the buttons. The form grows to the grid when it is shown.
    /// </summary>
    private static TableLayoutPanel CreatePromptLayout(Form form, int rowCount)
    {
        form.BackColor = PromptWindowColor;
        form.ForeColor = PromptTextColor;
        form.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        var shellPanel = CreatePromptSurfacePanel();
        shellPanel.Padding = new Padding(20, 16, 20, 12);
        var centerHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = PromptSurfaceColor };
        var rootLayout = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = rowCount,
            BackColor = PromptSurfaceColor,
            ForeColor = PromptTextColor
        };
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
        // The value column takes the client width less the shell padding (40) and 144 more, but
        // never less than 240. For a 560-wide form that is 560 - 40 - 144 = 376.
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Math.Max(240, form.ClientSize.Width - shellPanel.Padding.Horizontal - 144)));
        for (var row = 0; row < rowCount; row++)
        {
            // Only the last row has a fixed 44-pixel height, for the buttons. Callers must reserve
            // that row, because any field placed there is squeezed to 44 pixels.
            rootLayout.RowStyles.Add(row == rowCount - 1 ? new RowStyle(SizeType.Absolute, 44F) : new RowStyle(SizeType.AutoSize));
        }

        centerHost.Controls.Add(rootLayout);
        shellPanel.Controls.Add(centerHost);
        form.Controls.Add(shellPanel);
        var centered = new CenteredContentLayout { form = form, rootLayout = rootLayout, shellPanel = shellPanel, centerHost = centerHost };
        form.Shown += centered.OnFormShown;
        centerHost.SizeChanged += centered.OnCenterHostSizeChanged;
        rootLayout.SizeChanged += centered.OnRootLayoutSizeChanged;
        return rootLayout;
    }

    private static void AddPromptDescription(TableLayoutPanel layout, int rowIndex, string text)
    {
        var label = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(GetPromptLayoutWidth(layout), 0),
            Text = text,
            ForeColor = PromptMutedTextColor,
            Margin = new Padding(0, 0, 0, 8)
        };
        layout.Controls.Add(label, 0, rowIndex);
        // The description spans both columns, so it starts under the label column rather than
        // beside it.
        layout.SetColumnSpan(label, 2);
    }

    /// <summary>
    /// Hidden while there is no message; callers set Text and Visible later.
    /// </summary>
    private static Label AddPromptError(TableLayoutPanel layout, int rowIndex, string? errorMessage)
    {
        var label = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(GetPromptLayoutWidth(layout), 0),
            Text = errorMessage ?? string.Empty,
            Visible = !string.IsNullOrWhiteSpace(errorMessage),
            BackColor = PromptDangerColor,
            ForeColor = PromptTextColor,
            Padding = new Padding(6, 4, 6, 4),
            Margin = new Padding(0, 0, 0, 8)
        };
        layout.Controls.Add(label, 0, rowIndex);
        layout.SetColumnSpan(label, 2);
        return label;
    }

    private static TextBox AddPromptTextBox(TableLayoutPanel layout, int rowIndex, string labelText, string value, bool password = false)
    {
        var caption = new Label
        {
            AutoSize = true,
            Text = labelText,
            ForeColor = PromptTextColor,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, 8, 0)
        };
        // The panel supplies the field background and the 32-pixel height. The borderless TextBox
        // is positioned inside it by CenteredTextBoxLayout.
        var inputHost = new Panel { Dock = DockStyle.Fill, Height = 32, BackColor = PromptFieldColor, Margin = new Padding(0, 3, 0, 3) };
        var textBox = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = PromptFieldColor,
            ForeColor = PromptTextColor,
            Text = value,
            UseSystemPasswordChar = password
        };
        inputHost.Controls.Add(textBox);
        var centered = new CenteredTextBoxLayout { textBox = textBox, inputHost = inputHost };
        inputHost.SizeChanged += centered.OnInputHostSizeChanged;
        // The bounds are set once now as well, because the host may not raise SizeChanged before
        // it is first laid out.
        centered.UpdateTextBoxBounds();
        layout.Controls.Add(caption, 0, rowIndex);
        layout.Controls.Add(inputHost, 1, rowIndex);
        return textBox;
    }

    private static void AddPromptButtonsCompact(Form form, TableLayoutPanel layout, int rowIndex, string okText, Func<bool> validate)
    {
        // The synchronous check is wrapped in a completed task, so both button variants share one
        // implementation.
        AddPromptButtonsCompactAsync(form, layout, rowIndex, okText, () => Task.FromResult(validate()));
    }

    /// <summary>
    /// Register (the lic_ dialog; OK once its session runs), the licence web page, and exit.
    /// </summary>
    private static void AddProductOpsLicensePromptButtons(Form form, TableLayoutPanel layout, int rowIndex)
    {
        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 4, 0, 0),
            BackColor = PromptSurfaceColor
        };
        layout.Controls.Add(buttonPanel, 0, rowIndex);
        layout.SetColumnSpan(buttonPanel, 2);

        // DialogResult.Cancel makes the button close the modal form without a click handler.
        var exitButton = new Button { Text = "종료", Size = new Size(92, 32), DialogResult = DialogResult.Cancel };
        var registerButton = new Button { Text = "라이선스 키 등록", Size = new Size(150, 32) };
        var websiteButton = new Button { Text = "라이선스 안내", Size = new Size(120, 32) };
        StylePromptButton(exitButton, isPrimary: false);
        StylePromptButton(registerButton, isPrimary: true);
        StylePromptButton(websiteButton, isPrimary: false);
        websiteButton.Click += (_, _) => OpenStoreMonitorLicenseWebsite(form);
        registerButton.Click += async (_, _) =>
        {
            registerButton.Enabled = false;
            try
            {
                if (await ConfigureProductOpsLicenseAsync(form))
                {
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                }
            }
            finally
            {
                // The awaited call can outlast the form. The button is re-enabled only while the
                // form still exists.
                if (!form.IsDisposed)
                {
                    registerButton.Enabled = true;
                }
            }
        };
        buttonPanel.Controls.AddRange([exitButton, registerButton, websiteButton]);
        // Enter starts registration and Esc exits.
        form.AcceptButton = registerButton;
        form.CancelButton = exitButton;
    }

    private static int GetPromptLayoutWidth(TableLayoutPanel layout)
    {
        // This reads both columns as absolute widths, as CreatePromptLayout sets them. For the
        // 560-wide prompt it gives 120 + 376 = 496.
        return (int)(layout.ColumnStyles[0].Width + layout.ColumnStyles[1].Width);
    }
}
