/*
 * Supports the UI's prompt dialogs. It builds an OK/Cancel button row whose OK click runs an async
 * validator and closes the form only when that validator succeeds. It also paints and styles the
 * dark prompt panels and buttons. The workspace file-name lists, JSON options and colour palette
 * kept here are shared members, and small helpers derive a client name and a local IPv4 address.
 * Records carry the API session context and the values returned by license and profile prompts. In
 * the button row, one captured busy flag links the click handler and the FormClosing handler, so
 * the dialog stays open while validation is pending.
 */
using System.Net;
using MySqlConnector;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

internal static partial class Program
{
    /// <summary>
    /// Places a one-row button strip in the given row of the caller's layout and spans it over two
    /// columns; the validator decides whether OK closes the dialog.
    /// </summary>
    private static void AddPromptButtonsCompactAsync(Form form, TableLayoutPanel layout, int rowIndex, string okText, Func<Task<bool>> validateAsync)
    {
        var buttonPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            Margin = new Padding(0, 4, 0, 0)
        };
        // The 100% filler column pushes the buttons to the right: cancel sits in the 92px column
        // 1, an 8px gap follows, and OK sits in the 92px column 3.
        buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
        buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F));
        buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));

        layout.Controls.Add(buttonPanel, 0, rowIndex);
        layout.SetColumnSpan(buttonPanel, 2);

        // DialogResult.Cancel lets a Cancel click close a modal dialog without a handler, while OK
        // below uses None so a click never closes the form before validation finishes.
        var cancelButton = new Button
        {
            Text = "취소",
            Size = new Size(92, 32),
            Margin = Padding.Empty,
            DialogResult = DialogResult.Cancel
        };
        StylePromptButton(cancelButton, isPrimary: false);
        buttonPanel.Controls.Add(cancelButton, 1, 0);

        var okButton = new Button
        {
            Text = okText,
            Size = new Size(92, 32),
            Margin = Padding.Empty,
            DialogResult = DialogResult.None
        };
        StylePromptButton(okButton, isPrimary: true);

        // Both lambdas capture this flag: Click sets it to block re-entry, and FormClosing reads
        // it to refuse closing while a validation is awaited.
        var isBusy = false;
        form.FormClosing += (_, eventArgs) =>
        {
            // A close attempted during validation, such as from the title bar, is cancelled; the
            // success path sets DialogResult.OK before calling Close, so only that close gets
            // through.
            if (isBusy && form.DialogResult != DialogResult.OK)
            {
                eventArgs.Cancel = true;
            }
        };
        okButton.Click += async (_, _) =>
        {
            if (isBusy)
            {
                return;
            }

            // Locks the dialog for the await: both buttons are disabled, the OK text gets a
            // progress suffix, the control box is hidden and the wait cursor is shown.
            isBusy = true;
            okButton.Enabled = false;
            cancelButton.Enabled = false;
            okButton.Text = okText + " 중...";
            form.ControlBox = false;
            form.UseWaitCursor = true;

            try
            {
                // A false result leaves the form open with its fields intact so the user can
                // correct them and press OK again.
                if (await validateAsync())
                {
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the validator is shown as an error message and the dialog
                // stays open; the check avoids showing a box over a disposed form.
                if (!form.IsDisposed)
                {
                    MessageBox.Show(form, ex.Message, "통합 라이선스 등록", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Runs after success, failure and exceptions alike, restoring the controls only
                // when the form still exists.
                isBusy = false;
                if (!form.IsDisposed)
                {
                    okButton.Enabled = true;
                    cancelButton.Enabled = true;
                    okButton.Text = okText;
                    form.ControlBox = true;
                    form.UseWaitCursor = false;
                }
            }
        };
        buttonPanel.Controls.Add(okButton, 3, 0);

        // Enter activates OK (running validation) and Escape activates Cancel.
        form.AcceptButton = okButton;
        form.CancelButton = cancelButton;
    }

    /// <summary>
    /// The -shm and -wal entries are listed next to scan-history.db so these companion files are
    /// handled together with the database file.
    /// </summary>
    internal static readonly string[] WorkspaceArtifactFileNames =
    [
        "scanner-settings.json",
        "scan-history.db",
        "scan-history.db-shm",
        "scan-history.db-wal",
        "scan-history.json",
        "client-license.json",
        "admin-session.json",
        "admin-db-settings.json",
        "productops-license.json",
        "productops-license-offline.dat",
        "telegram-hourly-graph-state.json"
    ];

    private static readonly string[] WorkspaceArtifactDirectoryNames =
    [
        "scan-history"
    ];

    private static readonly string[] StoreMonitorProcessNames =
    [
        "StoreMonitor",
        "StoreMonitor.Ui"
    ];

    /// <summary>
    /// Reads match property names regardless of case, writes are indented, and the DateOnly
    /// converter handles DateOnly values such as the license validity dates.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new DateOnlyJsonConverter() }
    };

    /// <summary>
    /// Dark palette shared by the prompt dialogs; the accent colour drives the top strip, the
    /// borders and the primary button.
    /// </summary>
    private static readonly Color PromptWindowColor = Color.FromArgb(6, 14, 28);
    private static readonly Color PromptSurfaceColor = Color.FromArgb(12, 25, 43);
    private static readonly Color PromptHeaderColor = Color.FromArgb(24, 62, 96);
    private static readonly Color PromptAccentColor = Color.FromArgb(64, 244, 255);
    private static readonly Color PromptBorderColor = Color.FromArgb(36, 115, 156);
    private static readonly Color PromptTextColor = Color.FromArgb(230, 246, 255);
    private static readonly Color PromptMutedTextColor = Color.FromArgb(153, 188, 214);
    private static readonly Color PromptFieldColor = Color.FromArgb(16, 34, 56);
    private static readonly Color PromptButtonBackColor = Color.FromArgb(20, 39, 64);
    private static readonly Color PromptDangerColor = Color.FromArgb(122, 32, 48);

    /// <summary>
    /// Starts at the default profile name until a profile is selected elsewhere in the class.
    /// </summary>
    private static string _currentProfileName = DefaultProfileName;

    private static Panel CreatePromptSurfacePanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = PromptSurfaceColor
        };
        // Skips drawing when the panel has no area, then draws a 4px accent bar across the top and
        // a 1px border; the -1 keeps the right and bottom edges inside the client area.
        panel.Paint += (_, e) =>
        {
            var bounds = panel.ClientRectangle;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            using var accentBrush = new SolidBrush(PromptAccentColor);
            using var borderPen = new Pen(PromptBorderColor);
            e.Graphics.FillRectangle(accentBrush, 0, 0, bounds.Width, 4);
            e.Graphics.DrawRectangle(borderPen, 0, 0, bounds.Width - 1, bounds.Height - 1);
        };

        return panel;
    }

    private static void StylePromptButton(Button button, bool isPrimary)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        // A new Font object is created for every styled button.
        button.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold, GraphicsUnit.Point);
        // The primary button is filled with the accent and uses dark text, and the secondary one
        // uses the dark button colour; hover and press shades are lightened or darkened from each
        // button's own back colour.
        if (isPrimary)
        {
            button.BackColor = PromptAccentColor;
            button.ForeColor = Color.FromArgb(6, 16, 30);
            button.FlatAppearance.BorderColor = PromptAccentColor;
            button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(PromptAccentColor);
            button.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(PromptAccentColor);
        }
        else
        {
            button.BackColor = PromptButtonBackColor;
            button.ForeColor = PromptTextColor;
            button.FlatAppearance.BorderColor = PromptAccentColor;
            button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(PromptButtonBackColor);
            button.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(PromptButtonBackColor);
        }
    }

    private static string BuildClientName()
    {
        // Falls back to a fixed name when the product name is blank and appends "@user" only when
        // a user name exists, e.g. "StoreMonitor.Ui@operator".
        var appName = string.IsNullOrWhiteSpace(Application.ProductName) ? "StoreMonitor" : Application.ProductName;
        return string.IsNullOrWhiteSpace(Environment.UserName)
            ? appName
            : $"{appName}@{Environment.UserName}";
    }

    private static string GetLocalIpv4Address()
    {
        try
        {
            // Takes the first non-loopback IPv4 address in the order DNS returns them; no match,
            // or any resolution error, gives an empty string.
            var address = Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(candidate =>
                    candidate.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(candidate));
            return address?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Holds the API address, credentials, identity and license limits for the current run;
    /// CreateHttpClient passes its credential fields and an optional timeout to
    /// Program.CreateApiClient.
    /// </summary>
    internal sealed class RuntimeApiContext
    {
        public required string ApiBaseUrl { get; set; }
        public required bool IsAdminMode { get; set; }
        public string? ApiKey { get; set; }
        public string? SessionHeaderName { get; set; }
        public string? SessionToken { get; set; }
        public string? AccessToken { get; set; }
        public string? LoginId { get; set; }
        public string? DisplayName { get; set; }
        public string? KeyName { get; set; }
        public string? KeyPrefix { get; set; }
        public string? RoleName { get; set; }
        public DateOnly? ValidFromDate { get; set; }
        public DateOnly? ValidToDate { get; set; }
        public int? MaxStoreCount { get; set; }
        public int? AllowedConcurrentKeys { get; set; }
        public int? SessionTimeoutSeconds { get; set; }
        public bool UsesProductOpsLicense { get; set; }

        public HttpClient CreateHttpClient(TimeSpan? timeout = null)
        {
            return Program.CreateApiClient(ApiBaseUrl, ApiKey, SessionHeaderName, SessionToken, AccessToken, timeout);
        }
    }

    /// <summary>
    /// The property initializers supply the defaults when a stored JSON file leaves out a property.
    /// </summary>
    private sealed record StoredLicenseSettings
    {
        public string ApiBaseUrl { get; init; } = DefaultApiBaseUrl;
        public string ApiKey { get; init; } = string.Empty;
        public bool RememberApiKey { get; init; } = true;
    }

    private sealed record StoredAdminSettings
    {
        public string ApiBaseUrl { get; init; } = DefaultApiBaseUrl;
        public string LoginId { get; init; } = "admin";
    }

    /// <summary>
    /// Values returned by the license prompt; the profile variant adds the shortcut choice, the
    /// shortcut name and the profile name.
    /// </summary>
    private sealed record LicensePromptResult(string ApiBaseUrl, string ApiKey, bool RememberApiKey);

    private sealed record ProfileLicensePromptResult(
        string ApiBaseUrl,
        string ApiKey,
        bool RememberApiKey,
        bool CreateDesktopShortcut,
        string ShortcutName,
        string ProfileName);

    private sealed record ProfileSelectionPromptResult(string ProfileName, bool CreateNewProfile);
}
