/*
 * Connects the UI to its API and license servers and shows the related Windows Forms dialogs. It
 * normalizes API base URLs, turns failed HTTP responses into Korean user-facing messages, keeps
 * license and admin settings as JSON files in the current storage directory, creates a desktop
 * shortcut through the WScript.Shell COM object, and runs modal prompts for admin login, API key
 * entry and lic_ license registration. Settings read from disk pass through
 * NormalizeStoredApiBaseUrl, so a bad address falls back to DefaultApiBaseUrl. The registration
 * flow replaces the shared static _productOpsLicenseSession field, and the license prompts report
 * success by checking that field after their dialog closes.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Net.Http.Json;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using StoreMonitor.Core.ProductOps;

namespace StoreMonitor.Ui;

internal static partial class Program
{
    private static string NormalizeApiBaseUrl(string apiBaseUrl)
    {
        var normalized = apiBaseUrl.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new UserVisibleException("API 서버 주소를 입력해 주세요.");
        }

        if (!normalized.Contains("://", StringComparison.Ordinal))
        {
            normalized = "http://" + normalized;
        }

        normalized = normalized.TrimEnd('/');

        // Any scheme other than http or https, such as ftp, is rejected here even if Uri parses
        // it.
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new UserVisibleException("API 서버 주소 형식이 올바르지 않습니다. 예: http://scan-api.vendor.example");
        }

        if (uri.IsLoopback)
        {
            var builder = new UriBuilder(uri)
            {
                Host = "127.0.0.1"
            };

            if (builder.Port == LegacyLocalApiPort)
            {
                builder.Port = DefaultLocalApiPort;
            }

            return builder.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        }

        // A non-loopback address keeps its path but loses any query string and fragment.
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// Appends "/" only when it is absent, so "api" becomes "api/" and "api/" is returned
    /// unchanged.
    /// </summary>
    private static string EnsureTrailingSlash(string value)
    {
        return value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";
    }

    /// <summary>
    /// Serializes with the shared JsonOptions and labels the body as UTF-8 application/json.
    /// </summary>
    private static StringContent CreateJsonContent<T>(T value)
    {
        return new StringContent(JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Chooses the message by status. A 409 uses the conflict payload. A 401 or 400 uses the
    /// server's "message" field when present, otherwise fixed text. Any other status goes through
    /// BuildSessionFailureMessage with the numeric code in the fallback; a 503, for example, ends
    /// with "(503)".
    /// </summary>
    private static string BuildConnectFailureMessage(HttpStatusCode statusCode, string? responseBody)
    {
        if (statusCode == HttpStatusCode.Conflict)
        {
            // If the body is empty or doesn't deserialize, the payload is null and the key-in-use
            // text is chosen.
            return BuildConnectConflictMessage(DeserializeOrDefault<ConnectConflictResponseDto>(responseBody));
        }

        if (statusCode == HttpStatusCode.Unauthorized)
        {
            var message = ExtractJsonString(responseBody, "message");
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            return "API Key가 올바르지 않거나 세션이 만료되었습니다.";
        }

        if (statusCode == HttpStatusCode.BadRequest)
        {
            var message = ExtractJsonString(responseBody, "message");
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            return "API 요청 형식이 올바르지 않습니다.";
        }

        return BuildSessionFailureMessage(
            responseBody,
            $"API 서버 연결에 실패했습니다. ({(int)statusCode})");
    }

    private static string BuildConnectConflictMessage(ConnectConflictResponseDto? payload)
    {
        // Only a status of "license_seat_limit", in any case, gives the seat-limit text. A null
        // payload, a missing status or any other value gives the key-in-use text. Both strings are
        // the exact prefixes that IsLicenseConflictMessage and ShowLicenseConflictPopup test, so
        // they must change together.
        if (!string.Equals(payload?.Status ?? string.Empty, "license_seat_limit", StringComparison.OrdinalIgnoreCase))
        {
            return "이 API Key는 이미 사용 중입니다.";
        }

        return "허용된 실행 키를 모두 사용 중입니다.";
    }

    private static bool IsLicenseConflictMessage(string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(errorMessage))
        {
            return false;
        }

        // An ordinal prefix match, so a conflict message with extra text appended still counts.
        return errorMessage.StartsWith("이 API Key는 이미 사용 중입니다.", StringComparison.Ordinal) ||
               errorMessage.StartsWith("허용된 실행 키를 모두 사용 중입니다.", StringComparison.Ordinal);
    }

    private static void ShowLicenseConflictPopup(string errorMessage)
    {
        // The seat-limit prefix selects the seat-limit body. Any other text, including a message
        // that is not a conflict at all, gets the key-in-use body.
        var body = errorMessage.StartsWith("허용된 실행 키를 모두 사용 중입니다.", StringComparison.Ordinal)
            ? "현재 허용된 실행 키를 모두 사용 중입니다."
            : "이미 사용 중인 실행 키입니다. 다른 실행 키를 입력해 주세요.";

        MessageBox.Show(
            body,
            "API Key 인증",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// A non-blank server "message" wins for every status. Otherwise 401 and 403 have fixed texts,
    /// and other codes are reported by number.
    /// </summary>
    private static string BuildAdminLoginFailureMessage(HttpStatusCode statusCode, string? responseBody)
    {
        var message = ExtractJsonString(responseBody, "message");
        if (!string.IsNullOrWhiteSpace(message))
        {
            return message;
        }

        return statusCode switch
        {
            HttpStatusCode.Unauthorized => "관리자 ID 또는 비밀번호가 올바르지 않습니다.",
            HttpStatusCode.Forbidden => "관리자 계정만 로그인할 수 있습니다.",
            _ => $"관리자 로그인 요청이 실패했습니다. ({(int)statusCode})"
        };
    }

    /// <summary>
    /// Tries each source in order: the server "message"; then the fallback, a blank line and a
    /// labelled "status" value; then the fallback, a blank line and the raw body; then the fallback
    /// alone.
    /// </summary>
    private static string BuildSessionFailureMessage(string? responseBody, string fallbackMessage)
    {
        var message = ExtractJsonString(responseBody, "message");
        if (!string.IsNullOrWhiteSpace(message))
        {
            return message;
        }

        var status = ExtractJsonString(responseBody, "status");
        if (!string.IsNullOrWhiteSpace(status))
        {
            return $"{fallbackMessage}{Environment.NewLine}{Environment.NewLine}?곹깭: {status}";
        }

        if (!string.IsNullOrWhiteSpace(responseBody))
        {
            // The raw body is shown as received when it is not JSON or has neither field, such as
            // an HTML error page.
            return fallbackMessage + Environment.NewLine + Environment.NewLine + responseBody;
        }

        return fallbackMessage;
    }

    /// <summary>
    /// Returns an empty string for blank input, invalid JSON, a missing property or a value that
    /// isn't a JSON string. Parse errors are swallowed by the catch.
    /// </summary>
    private static string ExtractJsonString(string? json, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // A root that is not an object makes EnumerateObject throw, and the catch below turns
            // that into an empty string.
            if (!TryGetJsonProperty(document.RootElement, propertyName, out var property) ||
                property.ValueKind != JsonValueKind.String)
            {
                return string.Empty;
            }

            return property.GetString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Matches names case-insensitively and returns the first match, so "Message" and "message"
    /// both count. The element must be a JSON object, otherwise enumeration throws to the caller.
    /// </summary>
    private static bool TryGetJsonProperty(JsonElement element, string propertyName, out JsonElement property)
    {
        foreach (var candidate in element.EnumerateObject())
        {
            if (string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                property = candidate.Value;
                return true;
            }
        }

        property = default;
        return false;
    }

    /// <summary>
    /// Returns default, which is null for reference types, on blank text, malformed JSON or a shape
    /// mismatch instead of throwing.
    /// </summary>
    private static T? DeserializeOrDefault<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// A missing file, a read error, invalid JSON or a JSON null all give a fresh
    /// StoredLicenseSettings. Otherwise a copy is returned with its ApiBaseUrl renormalized.
    /// </summary>
    private static StoredLicenseSettings LoadLicenseSettings()
    {
        var settingsPath = BuildStoragePath(LicenseSettingsFileName);
        if (!File.Exists(settingsPath))
        {
            return new StoredLicenseSettings();
        }

        try
        {
            var json = File.ReadAllText(settingsPath, System.Text.Encoding.UTF8);
            var settings = JsonSerializer.Deserialize<StoredLicenseSettings>(json, JsonOptions)
                           ?? new StoredLicenseSettings();
            return settings with
            {
                ApiBaseUrl = NormalizeStoredApiBaseUrl(settings.ApiBaseUrl)
            };
        }
        catch
        {
            return new StoredLicenseSettings();
        }
    }

    private static void SaveLicenseSettings(StoredLicenseSettings settings)
    {
        SaveJson(BuildStoragePath(LicenseSettingsFileName), settings);
    }

    /// <summary>
    /// Same pattern as LoadLicenseSettings, applied to the admin settings file.
    /// </summary>
    private static StoredAdminSettings LoadAdminSettings()
    {
        var settingsPath = BuildStoragePath(AdminSettingsFileName);
        if (!File.Exists(settingsPath))
        {
            return new StoredAdminSettings();
        }

        try
        {
            var json = File.ReadAllText(settingsPath, System.Text.Encoding.UTF8);
            var settings = JsonSerializer.Deserialize<StoredAdminSettings>(json, JsonOptions)
                           ?? new StoredAdminSettings();
            return settings with
            {
                ApiBaseUrl = NormalizeStoredApiBaseUrl(settings.ApiBaseUrl)
            };
        }
        catch
        {
            return new StoredAdminSettings();
        }
    }

    /// <summary>
    /// A blank or invalid stored address makes NormalizeApiBaseUrl throw, which is caught and
    /// replaced by DefaultApiBaseUrl. A valid loopback address on either local port is also
    /// replaced by DefaultApiBaseUrl.
    /// </summary>
    private static string NormalizeStoredApiBaseUrl(string? apiBaseUrl)
    {
        try
        {
            var normalized = NormalizeApiBaseUrl(apiBaseUrl ?? string.Empty);
            return IsLegacyLocalApiUrl(normalized) ? DefaultApiBaseUrl : normalized;
        }
        catch
        {
            return DefaultApiBaseUrl;
        }
    }

    private static bool IsLegacyLocalApiUrl(string apiBaseUrl)
    {
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Only a loopback host on the default or legacy local port counts. A loopback address on
        // any other port is kept.
        return uri.IsLoopback && (uri.Port == DefaultLocalApiPort || uri.Port == LegacyLocalApiPort);
    }

    private static void SaveAdminSettings(StoredAdminSettings settings)
    {
        SaveJson(BuildStoragePath(AdminSettingsFileName), settings);
    }

    /// <summary>
    /// Creates the parent directory first so the first save into a new storage directory succeeds,
    /// then overwrites the whole file.
    /// </summary>
    private static void SaveJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions), System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Resolves GetCurrentStorageDirectory on every call, so loads and saves follow whichever
    /// storage directory is current at the time.
    /// </summary>
    private static string BuildStoragePath(string fileName)
    {
        return Path.Combine(GetCurrentStorageDirectory(), fileName);
    }

    private static void CreateDesktopShortcut(string shortcutName, string profileName)
    {
        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var safeShortcutName = NormalizeShortcutName(shortcutName);
        var shortcutPath = Path.Combine(desktopPath, safeShortcutName + ".lnk");

        // Returns null when the ProgID is not registered, which becomes a user-visible error
        // instead of a reflection failure.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            throw new UserVisibleException("바로가기 생성을 위한 Windows Script Host를 찾지 못했습니다.");
        }

        object? shell = null;
        object? shortcut = null;

        try
        {
            shell = Activator.CreateInstance(shellType);
            if (shell is null)
            {
                throw new UserVisibleException("바로가기 객체를 만들지 못했습니다.");
            }

            // Late-bound call on the COM object; the .lnk path is placed on the current user's
            // desktop folder.
            shortcut = shellType.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                null,
                shell,
                new object[] { shortcutPath });

            if (shortcut is null)
            {
                throw new UserVisibleException("바로가기 파일을 만들지 못했습니다.");
            }

            // The shortcut starts this executable with --profile and the profile name in quotes,
            // so names containing spaces arrive as one argument.
            SetComProperty(shortcut, "TargetPath", Application.ExecutablePath);
            SetComProperty(shortcut, "WorkingDirectory", AppContext.BaseDirectory);
            SetComProperty(shortcut, "Arguments", "--profile \"" + profileName + "\"");
            SetComProperty(shortcut, "IconLocation", Application.ExecutablePath);
            // Nothing is written to disk until Save runs, after all properties are set.
            shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }
        finally
        {
            // The finally block releases both COM objects even when a step above throws, the
            // shortcut before the shell.
            if (shortcut is not null && Marshal.IsComObject(shortcut))
            {
                Marshal.FinalReleaseComObject(shortcut);
            }

            if (shell is not null && Marshal.IsComObject(shell))
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    /// <summary>
    /// The default profile gets a "StoreMonitor" shortcut file name; any other profile uses its
    /// normalized name.
    /// </summary>
    private static string NormalizeShortcutName(string? shortcutName)
    {
        var normalized = NormalizeProfileName(shortcutName);
        return string.Equals(normalized, DefaultProfileName, StringComparison.OrdinalIgnoreCase)
            ? "StoreMonitor"
            : normalized;
    }

    /// <summary>
    /// Sets a property on a late-bound COM object by name through reflection.
    /// </summary>
    private static void SetComProperty(object target, string propertyName, object value)
    {
        target.GetType().InvokeMember(
            propertyName,
            BindingFlags.SetProperty,
            null,
            target,
            new object[] { value });
    }

    /// <summary>
    /// Returns null when cancelled. On OK it returns the trimmed URL and ID and the untrimmed
    /// password. The validation lambda warns and returns false when any field is blank.
    /// </summary>
    private static AdminLoginPromptResult? ShowAdminLoginPromptStyled(StoredAdminSettings settings, string? errorMessage)
    {
        using var form = new Form
        {
            Text = "관리자 로그인",
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(560, 286)
        };

        var layout = CreatePromptLayout(form, 6);

        AddPromptDescription(layout, 0, "관리자 계정으로 로그인합니다.");
        AddPromptError(layout, 1, errorMessage);
        // Blank stored values are prefilled with DefaultApiBaseUrl and "admin".
        var urlTextBox = AddPromptTextBox(layout, 2, "API 서버", string.IsNullOrWhiteSpace(settings.ApiBaseUrl) ? DefaultApiBaseUrl : settings.ApiBaseUrl);
        var loginIdTextBox = AddPromptTextBox(layout, 3, "관리자 ID", string.IsNullOrWhiteSpace(settings.LoginId) ? "admin" : settings.LoginId);
        var passwordTextBox = AddPromptTextBox(layout, 4, "비밀번호", string.Empty, password: true);
        AddPromptButtonsCompact(form, layout, 5, "로그인", () =>
        {
            if (string.IsNullOrWhiteSpace(urlTextBox.Text) ||
                string.IsNullOrWhiteSpace(loginIdTextBox.Text) ||
                string.IsNullOrWhiteSpace(passwordTextBox.Text))
            {
                MessageBox.Show(form, "API 서버, 관리자 ID, 비밀번호를 모두 입력해 주세요.", "관리자 로그인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        });

        form.ActiveControl = string.IsNullOrWhiteSpace(loginIdTextBox.Text) ? urlTextBox : passwordTextBox;
        return form.ShowDialog() != DialogResult.OK
            ? null
            : new AdminLoginPromptResult(
                urlTextBox.Text.Trim(),
                loginIdTextBox.Text.Trim(),
                passwordTextBox.Text);
    }

    /// <summary>
    /// Uses the stored ApiBaseUrl or DefaultApiBaseUrl. The address is not editable in this prompt.
    /// </summary>
    private static ProfileLicensePromptResult? ShowProfileLicensePromptAutoProfile(StoredLicenseSettings settings, string? errorMessage)
    {
        var autoApiBaseUrl = string.IsNullOrWhiteSpace(settings.ApiBaseUrl)
            ? DefaultApiBaseUrl
            : settings.ApiBaseUrl;

        return ShowProfileLicensePromptAutoProfileV2(settings, errorMessage, autoApiBaseUrl);
    }

    /// <summary>
    /// Returns true only when the dialog closes with OK and the shared session field is non-null,
    /// so an OK without a live session counts as failure.
    /// </summary>
    private static bool ShowProductOpsLicenseRequiredPrompt(string? errorMessage)
    {
        using var form = new Form
        {
            Text = "StoreMonitor 통합 라이선스",
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = true,
            ShowInTaskbar = true,
            AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = new Size(640, 205),
            MinimumSize = new Size(640, 205)
        };

        var layout = CreatePromptLayout(form, 3);
        AddPromptDescription(layout, 0,
            "StoreMonitor 고객용 프로그램은 홈페이지에서 발급된 lic_... 통합 라이선스만 지원합니다.\r\n"
            + "기존 ska_... API Key는 저장되어 있어도 사용하지 않습니다.");
        AddPromptError(layout, 1, errorMessage);
        AddProductOpsLicensePromptButtons(form, layout, 2);
        // The resize is deferred with BeginInvoke until the form is shown. The height becomes 190
        // plus the measured error text height plus 8, capped at the screen working area minus 48
        // but never below 190, and the form is then recentred. Example: error text 40 pixels tall
        // gives 190 + 48 = 238.
        form.Shown += (_, _) => form.BeginInvoke(() =>
        {
            var errorHeight = 0;
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                errorHeight = TextRenderer.MeasureText(
                    errorMessage,
                    new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                    new Size(560, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + 8;
            }

            var workingArea = Screen.FromControl(form).WorkingArea;
            var maximumHeight = Math.Max(190, workingArea.Height - 48);
            form.ClientSize = new Size(640, Math.Min(maximumHeight, 190 + errorHeight));
            form.Location = new Point(
                workingArea.Left + Math.Max(0, (workingArea.Width - form.Width) / 2),
                workingArea.Top + Math.Max(0, (workingArea.Height - form.Height) / 2));
        });
        return form.ShowDialog() == DialogResult.OK && _productOpsLicenseSession is not null;
    }

    /// <summary>
    /// Opens the license page in the default browser through shell execute. A failure is shown as a
    /// warning instead of being thrown.
    /// </summary>
    internal static void OpenStoreMonitorLicenseWebsite(IWin32Window owner)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.vendor.example/storemonitor/#license",
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                owner,
                "라이선스 페이지를 열지 못했습니다.\r\n\r\n" + exception.Message,
                "StoreMonitor 라이선스",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Returns null on cancel. An OK from "연결" returns the fixed API address, the trimmed key, the
    /// remember flag and fixed values for the remaining fields. A successful lic_ registration also
    /// closes with OK and builds the same result from the key box, so the return value alone
    /// doesn't show which button closed the dialog.
    /// </summary>
    private static ProfileLicensePromptResult? ShowProfileLicensePromptAutoProfileV2(
        StoredLicenseSettings settings,
        string? errorMessage,
        string apiBaseUrl)
    {
        using var form = new Form
        {
            Text = "StoreMonitor 라이선스 인증",
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = new Size(680, 320),
            MinimumSize = new Size(680, 320)
        };

        var layout = CreatePromptLayout(form, 6);

        AddPromptDescription(layout, 0,
            "기존 사용자: ska_... API Key를 입력하고 '연결'을 누르세요.\r\n"
            + "신규 사용자: 홈페이지에서 발급된 lic_... 키는 아래 버튼에서 등록하세요.");
        AddPromptError(layout, 1, errorMessage);
        var keyTextBox = AddPromptTextBox(layout, 2, "기존 API Key", settings.ApiKey ?? string.Empty, password: true);
        var rememberCheckBox = new CheckBox
        {
            AutoSize = true,
            Text = "이 PC에 인증키 저장",
            Checked = settings.RememberApiKey,
            BackColor = PromptSurfaceColor,
            ForeColor = PromptTextColor,
            Margin = new Padding(0)
        };
        layout.Controls.Add(rememberCheckBox, 1, 3);

        var productOpsButton = new Button
        {
            AutoSize = false,
            Size = new Size(260, 38),
            Text = "홈페이지 라이선스 키(lic_...) 등록",
            Margin = new Padding(0, 8, 0, 4),
            Anchor = AnchorStyles.Left
        };
        StylePromptButton(productOpsButton, isPrimary: true);
        // The button is disabled while registration runs to block a second click. It is re-enabled
        // only if the form still exists, because success closes and disposes it.
        productOpsButton.Click += async (_, _) =>
        {
            productOpsButton.Enabled = false;
            try
            {
                if (!await ConfigureProductOpsLicenseAsync(form))
                {
                    return;
                }

                form.DialogResult = DialogResult.OK;
                form.Close();
            }
            finally
            {
                if (!form.IsDisposed)
                {
                    productOpsButton.Enabled = true;
                }
            }
        };
        layout.Controls.Add(productOpsButton, 1, 4);

        AddPromptButtonsCompact(form, layout, 5, "연결", () =>
        {
            if (string.IsNullOrWhiteSpace(keyTextBox.Text))
            {
                MessageBox.Show(form, "API Key를 입력해 주세요.", "API Key 인증", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        });

        form.ActiveControl = keyTextBox;
        return form.ShowDialog() != DialogResult.OK
            ? null
            : new ProfileLicensePromptResult(
                apiBaseUrl.Trim(),
                keyTextBox.Text.Trim(),
                rememberCheckBox.Checked,
                false,
                string.Empty,
                null);
    }

    /// <summary>
    /// Loads the existing license settings, or fresh ones after a warning, then shows the
    /// registration dialog. Returns true only when that dialog closes with OK and the shared
    /// session field is non-null.
    /// </summary>
    private static async Task<bool> ConfigureProductOpsLicenseAsync(IWin32Window owner)
    {
        ProductOpsLicenseSettings settings;
        try
        {
            settings = await ProductOpsLicenseSession.LoadSettingsAsync(GetCurrentStorageDirectory());
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                owner,
                "기존 통합 라이선스 설정을 읽지 못했습니다. 새 키를 등록하면 설정을 복구합니다.\r\n\r\n" + exception.Message,
                "통합 라이선스 설정",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            settings = new ProductOpsLicenseSettings();
        }

        using var dialog = new Form
        {
            Text = "StoreMonitor 통합 라이선스 등록",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = new Size(700, 360),
            MinimumSize = new Size(700, 360)
        };

        var layout = CreatePromptLayout(dialog, 7);
        AddPromptDescription(layout, 0,
            "StoreMonitor는 홈페이지의 '내 주문·라이선스'에서 발급된 lic_... 키만 사용합니다.\r\n"
            + "등록하면 이 PC가 라이선스의 설치 장치로 연결됩니다.");
        var baseUrlTextBox = AddPromptTextBox(layout, 1, "라이선스 서버", settings.BaseUrl);
        // The server address comes from the loaded settings and is read-only, so users cannot
        // point registration elsewhere.
        baseUrlTextBox.ReadOnly = true;
        baseUrlTextBox.TabStop = false;
        var activationKeyTextBox = AddPromptTextBox(layout, 2, "라이선스 키", settings.ActivationKey, password: true);
        AddPromptDescription(layout, 3, "PC를 변경하거나 Windows를 재설치할 때는 기존 장치 해제 후 다시 등록해야 합니다.");
        var errorLabel = AddPromptError(layout, 5, null);
        var migrateButton = new Button
        {
            Text = "이전 버전의 설치 정보 가져오기",
            AutoSize = true,
            Height = 32,
            Margin = new Padding(0, 5, 0, 3),
            Anchor = AnchorStyles.Left
        };
        StylePromptButton(migrateButton, isPrimary: true);
        // Copies only the InstallationKey from a chosen folder into the in-memory settings, which
        // the register step then passes on. The activation key is filled only when the box is
        // empty and the old key starts with lic_. Nothing is saved until registration succeeds.
        migrateButton.Click += async (_, _) =>
        {
            using var browser = new FolderBrowserDialog
            {
                Description = "StoreMonitor가 사용하던 폴더를 선택하세요.",
                ShowNewFolderButton = false
            };
            if (browser.ShowDialog(dialog) != DialogResult.OK)
            {
                return;
            }

            try
            {
                var previous = await ProductOpsLicenseSession.LoadSettingsAsync(browser.SelectedPath);
                // Thrown so the shared catch below shows this message in the error label.
                if (string.IsNullOrWhiteSpace(previous.InstallationKey))
                {
                    throw new ProductOpsLicenseException(
                        "선택한 폴더에서 기존 설치 정보를 찾지 못했습니다. productops-license.json이 있는 폴더를 선택해 주세요.",
                        false);
                }

                settings.InstallationKey = previous.InstallationKey.Trim();
                if (string.IsNullOrWhiteSpace(activationKeyTextBox.Text) &&
                    previous.ActivationKey.StartsWith("lic_", StringComparison.Ordinal))
                {
                    activationKeyTextBox.Text = previous.ActivationKey.Trim();
                }

                errorLabel.Visible = false;
                MessageBox.Show(dialog, "기존 설치 정보를 가져왔습니다. 라이선스 키를 확인한 뒤 등록을 눌러 주세요.", "설치 정보 가져오기", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                errorLabel.Text = exception.Message;
                errorLabel.Visible = true;
            }
        };
        layout.Controls.Add(migrateButton, 1, 4);

        AddPromptButtonsCompactAsync(dialog, layout, 6, "등록", async () =>
        {
            errorLabel.Visible = false;
            var baseUrl = baseUrlTextBox.Text.Trim();
            var activationKey = activationKeyTextBox.Text.Trim();
            // The lic_ prefix check is ordinal and case-sensitive, so "LIC_..." is rejected before
            // any network call.
            if (string.IsNullOrWhiteSpace(baseUrl) ||
                string.IsNullOrWhiteSpace(activationKey) ||
                !activationKey.StartsWith("lic_", StringComparison.Ordinal))
            {
                errorLabel.Text = "lic_... 형식의 라이선스 키를 입력해 주세요.";
                errorLabel.Visible = true;
                return false;
            }

            var candidateSettings = new ProductOpsLicenseSettings
            {
                Enabled = true,
                BaseUrl = baseUrl,
                ActivationKey = activationKey,
                InstallationKey = settings.InstallationKey
            };

            // The current session is disposed before registering. If registration then fails, the
            // catch tries to restart a session from the stored settings and ignores any restart
            // error, so the registration error is the one shown.
            var previousSessionWasActive = _productOpsLicenseSession is not null;
            try
            {
                if (_productOpsLicenseSession is not null)
                {
                    await _productOpsLicenseSession.DisposeAsync();
                    _productOpsLicenseSession = null;
                }

                _productOpsLicenseSession = await ProductOpsLicenseSession.RegisterAsync(
                    GetCurrentStorageDirectory(),
                    candidateSettings,
                    Application.ProductVersion,
                    settings);
                return true;
            }
            catch (Exception exception)
            {
                // A restart is attempted only when a session existed before and none exists now.
                if (previousSessionWasActive && _productOpsLicenseSession is null)
                {
                    try
                    {
                        _productOpsLicenseSession = await ProductOpsLicenseSession.StartIfEnabledAsync(
                            GetCurrentStorageDirectory(),
                            Application.ProductVersion);
                    }
                    catch
                    {
                    }
                }

                errorLabel.Text = exception.Message;
                errorLabel.Visible = true;
                return false;
            }
        });

        // The success message appears on OK, but the return value still depends on the session
        // field being set.
        if (dialog.ShowDialog(owner) == DialogResult.OK)
        {
            MessageBox.Show(owner, "StoreMonitor 통합 라이선스가 이 PC에 등록되었습니다.", "통합 라이선스 등록", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return _productOpsLicenseSession is not null;
        }

        return false;
    }
}
