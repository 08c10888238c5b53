using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using StoreMonitor.Core;
using StoreMonitor.Ui;

using static StoreMonitor.Tests.TestForms;

namespace StoreMonitor.Tests;

/// <summary>
/// Drives AdminConsoleDialog through its private fields and methods against a local HTTP stub.
/// Renaming those members still compiles but fails these tests at run time.
/// </summary>
public class AdminConsoleTests
{
    private const string Ok = """{"status":"ok"}""";
    /// <summary>
    /// The dialog must show this message verbatim in every status label.
    /// </summary>
    private const string Refusal = "관리자 인증이 거부되었습니다.";

    private const string DashboardJson = """
        {"status":"ok","apiKeys":[{"apiKeyId":7,"licenseId":3,"keyName":"010-1234-5678","keyPrefix":"sm_ab12","roleName":"ApiClient","isActive":true,
          "validFromDate":"2026-01-01","validToDate":"2026-12-31","maxStoreCount":10,"allowedConcurrentKeys":2,"issuedKeyCount":1,"activeSessionCount":1,
          "sessionTimeoutSeconds":300,"lastUsedAt":null,"createdAt":"2026-01-01T00:00:00+00:00","updatedAt":"2026-01-02T00:00:00+00:00"}],
         "accessLogs":[{"createdAt":"2026-01-02T03:04:05+00:00","keyName":"010-1234-5678","keyPrefix":"sm_ab12","eventType":"connect","success":true,
          "clientName":"pc","machineName":"PC1","localIpAddress":"127.0.0.2","remoteIpAddress":"127.0.0.1","requestPath":"/api/connect","requestedStoreCount":3,"message":"ok"}]}
        """;

    private const string TelegramJson = """
        {"status":"ok","botConfigured":false,"botUsername":"","lastSyncAt":null,"lastUpdateId":null,"lastError":"",
         "recipients":[{"recipientId":1,"apiKeyId":7,"keyName":"010-1234-5678","keyPrefix":"sm_ab12","chatId":"555","telegramUserId":"9","telegramUsername":"storeowner",
          "displayName":"점주","isActive":true,"boundAt":"2026-01-02T00:00:00+00:00","lastMessageAt":null,"lastMessageStatus":"","lastMessageError":""}]}
        """;

    private const string ProbePolicyJson = """
        {"status":"ok","versionToken":"v1","refreshIntervalSeconds":600,"notes":"기본","updatedBy":"admin","updatedAt":"2026-01-02T00:00:00+00:00","ports":[22,80]}
        """;

    private const string IssuedJson = """
        {"status":"ok","apiKeyId":8,"licenseId":3,"keyName":"010-1234-5678","keyPrefix":"sm_cd34","plainTextKey":"sm_live_cd34_PLAINTEXT","roleName":"ApiClient",
         "validFromDate":"2026-01-01","validToDate":"2026-01-31","maxStoreCount":10,"allowedConcurrentKeys":2,"issuedKeyCount":2,"sessionTimeoutSeconds":300}
        """;

    private const string UpdatedKeyJson = """
        {"apiKeyId":7,"licenseId":3,"keyName":"010-1234-5678","keyPrefix":"sm_ab12","roleName":"ApiClient","isActive":true,"validFromDate":"2026-01-01",
         "validToDate":"2026-12-31","maxStoreCount":20,"allowedConcurrentKeys":2,"issuedKeyCount":1,"activeSessionCount":1,"sessionTimeoutSeconds":300,
         "lastUsedAt":null,"createdAt":"2026-01-01T00:00:00+00:00","updatedAt":"2026-01-03T00:00:00+00:00"}
        """;

    /// <summary>
    /// Paths carry no leading slash, because ServeAsync trims it. Any route not listed answers 404.
    /// </summary>
    private static (int Status, string Body) AdminApi(string method, string path) => (method, path) switch
    {
        ("GET", "api/admin/dashboard") => (200, DashboardJson),
        ("GET", "api/admin/telegram/dashboard") => (200, TelegramJson),
        ("GET", "api/admin/probe-port-policy") => (200, ProbePolicyJson),
        ("PUT", "api/admin/probe-port-policy") => (200, Ok),
        ("POST", "api/admin/api-keys") => (200, IssuedJson),
        ("PUT", "api/admin/api-keys/7") => (200, UpdatedKeyJson),
        ("PUT", "api/admin/api-keys/7/state") => (200, Ok),
        ("DELETE", "api/admin/api-keys/7") => (200, Ok),
        ("GET", "api/admin/api-keys/7/scan-settings") => (404, """{"message":"저장된 설정이 없습니다."}"""),
        ("PUT", "api/admin/api-keys/7/scan-settings") => (200, Ok),
        ("POST", "api/admin/change-password") => (200, Ok),
        _ => (404, """{"message":"없는 경로"}""")
    };

    [Fact]
    public void DashboardFillsLicenceKeyLogRecipientGridsAndPortPolicy()
    {
        using var server = new AdminApiStub(AdminApi);
        RunDialog(server, async dialog =>
        {
            var license = Assert.Single(Field<DataGridView>(dialog, "_licensesGrid").Rows.Cast<DataGridViewRow>());
            // seatUsage comes from activeSessionCount/allowedConcurrentKeys, here 1/2.
            // issuedKeyCount is 1.
            Assert.Equal(("010-1234-5678", "1/2", "1"), (license.Cells["keyName"].Value, license.Cells["seatUsage"].Value, license.Cells["issuedKeyCount"].Value));
            var key = Assert.Single(Field<DataGridView>(dialog, "_apiKeysGrid").Rows.Cast<DataGridViewRow>());
            // The grid shows only month and day, with the full date in the tooltip.
            Assert.Equal(("활성", "12-31", "2026-12-31"), (key.Cells["state"].Value, key.Cells["validToDate"].Value, key.Cells["validToDate"].ToolTipText));
            var log = Assert.Single(Field<DataGridView>(dialog, "_accessLogsGrid").Rows.Cast<DataGridViewRow>());
            Assert.Equal(("connect", "성공", "3"), (log.Cells["eventType"].Value, log.Cells["success"].Value, log.Cells["requestedStoreCount"].Value));
            // The summary is built from DisplayName and LoginId of the context given in RunDialog.
            Assert.Contains("관리자 (admin)", Field<Label>(dialog, "_sessionSummaryLabel").Text);

            await OpenTab(dialog, server, "텔레그램", "api/admin/telegram/dashboard");
            var recipient = Assert.Single(Field<DataGridView>(dialog, "_telegramRecipientsGrid").Rows.Cast<DataGridViewRow>());
            Assert.Equal("@storeowner", recipient.Cells["telegramUsername"].Value);
            await OpenTab(dialog, server, "포트 정책", "api/admin/probe-port-policy");
            // Ports [22,80] are joined as "22, 80", and refreshIntervalSeconds 600 becomes 600m.
            Assert.Equal(("22, 80", 600m), (Field<TextBox>(dialog, "_probePortsTextBox").Text, Field<NumericUpDown>(dialog, "_probePortRefreshNumeric").Value));
        });
    }

    [Fact]
    public void IssuingKeySendsNormalizedNumberAndShowsPlainTextKey()
    {
        using var server = new AdminApiStub(AdminApi);
        RunDialog(server, async dialog =>
        {
            // A number typed without its leading part must be sent with the 010 prefix.
            Field<TextBox>(dialog, "_keyNameTextBox").Text = "1234-5678";
            Click(ButtonIn(dialog, "API Key / 라이선스", "새 키 발급"));
            // _isBusy alone may read false before the request starts. The telegram dashboard GET
            // is first made by the reload after issuing, so it marks the end.
            await WaitFor(() => server.Count("GET", "api/admin/telegram/dashboard") == 1 && !Field<bool>(dialog, "_isBusy"));

            var body = server.LastBody("POST", "api/admin/api-keys");
            Assert.Contains("\"KeyName\":\"010-1234-5678\"", body);
            Assert.Contains($"\"ValidFromDate\":\"{DateTime.Today:yyyy-MM-dd}\"", body);
            Assert.Equal("sm_live_cd34_PLAINTEXT", Field<TextBox>(dialog, "_issuedKeyTextBox").Text);
            Assert.True(Field<Button>(dialog, "_copyIssuedKeyButton").Enabled);
            // "2개 키" comes from issuedKeyCount 2 in IssuedJson.
            Assert.StartsWith("새 실행 키 발급 완료: 010-1234-5678 / 같은 고객 라이선스 아래 2개 키", Field<Label>(dialog, "_keyEditorStatusLabel").Text);
        });
    }

    [Fact]
    public void UpdatingSelectedKeySendsEditorValuesAndReturnsToIssueMode()
    {
        using var server = new AdminApiStub(AdminApi);
        RunDialog(server, async dialog =>
        {
            SelectFirstKey(dialog);
            Assert.Equal("010-1234-5678", Field<TextBox>(dialog, "_keyNameTextBox").Text);
            Field<NumericUpDown>(dialog, "_maxStoreCountNumeric").Value = 20;
            Click(Field<Button>(dialog, "_updateKeyButton"));
            await WaitFor(() => server.Count("GET", "api/admin/telegram/dashboard") == 1 && !Field<bool>(dialog, "_isBusy"));

            var body = server.LastBody("PUT", "api/admin/api-keys/7");
            Assert.Contains("\"MaxStoreCount\":20", body);
            // Fields not edited are sent as loaded from the selected key.
            Assert.Contains("\"ValidToDate\":\"2026-12-31\"", body);
            Assert.StartsWith("선택 키 수정 완료: 010-1234-5678", Field<Label>(dialog, "_keyEditorStatusLabel").Text);
            // A cleared _editingApiKeyId means the editor is back in issue mode.
            Assert.Null(Field<long?>(dialog, "_editingApiKeyId"));
        });
    }

    [Fact]
    public void DisablingSelectedKeySendsStateAndReloads()
    {
        using var server = new AdminApiStub(AdminApi);
        RunDialog(server, async dialog =>
        {
            SelectFirstKey(dialog);
            Click(Field<Button>(dialog, "_disableKeyButton"));
            // The count is 2: one load when the dialog opens and one reload after the state
            // change.
            await WaitFor(() => server.Count("GET", "api/admin/dashboard") == 2 && !Field<bool>(dialog, "_isBusy"));
            // Exact equality, so any extra property in the body fails.
            Assert.Equal("""{"IsActive":false}""", server.LastBody("PUT", "api/admin/api-keys/7/state"));
        });
    }

    [Fact]
    public void MissingScanSettingsLoadDefaultsThatSaveForTheKey()
    {
        using var server = new AdminApiStub(AdminApi);
        RunDialog(server, async dialog =>
        {
            SelectFirstKey(dialog);
            Click(ButtonIn(dialog, "스캔 설정", "불러오기"));
            await WaitFor(() => server.Count("GET", "api/admin/api-keys/7/scan-settings") == 1 && !Field<bool>(dialog, "_isBusy"));
            Assert.Equal("Default", Field<TextBox>(dialog, "_settingsNameTextBox").Text);
            Assert.Equal(new ScanSettings().ToJson(), Field<TextBox>(dialog, "_scanSettingsJsonTextBox").Text);

            Click(ButtonIn(dialog, "스캔 설정", "저장"));
            await WaitFor(() => server.Count("PUT", "api/admin/api-keys/7/scan-settings") == 1 && !Field<bool>(dialog, "_isBusy"));
            Assert.Contains("\"SettingsName\":\"Default\"", server.LastBody("PUT", "api/admin/api-keys/7/scan-settings"));
            Assert.StartsWith("선택 API Key: 010-1234-5678 / 저장 완료", Field<Label>(dialog, "_scanSettingsStatusLabel").Text);
        });
    }

    [Fact]
    public void StoredScanSettingsWithDailyTimesLoadAsTextAndSaveBackUnchanged()
    {
        const string stored = """
            {"status":"ok","apiKeyId":7,"settingsName":"점포","notes":"","schemaVersion":1,"updatedAt":"2026-01-02T00:00:00+00:00",
             "settings":{"dailyScanTimes":["09:00","18:30:00"]}}
            """;
        // Only this GET is overridden; every other request falls back to AdminApi.
        using var server = new AdminApiStub((method, path) => (method, path) == ("GET", "api/admin/api-keys/7/scan-settings") ? (200, stored) : AdminApi(method, path));
        RunDialog(server, async dialog =>
        {
            SelectFirstKey(dialog);
            // The button's load ends on a modal notice; the load itself runs without it.
            await Invoke(dialog, "LoadSelectedScanSettingsAsync", false);
            var text = Field<TextBox>(dialog, "_scanSettingsJsonTextBox").Text;
            // "09:00" as stored comes back with seconds.
            Assert.Contains("\"09:00:00\"", text);
            Assert.Contains("\"18:30:00\"", text);

            Click(ButtonIn(dialog, "스캔 설정", "저장"));
            await WaitFor(() => server.Count("PUT", "api/admin/api-keys/7/scan-settings") == 1 && !Field<bool>(dialog, "_isBusy"));
            using var body = System.Text.Json.JsonDocument.Parse(server.LastBody("PUT", "api/admin/api-keys/7/scan-settings"));
            var saved = ScanSettings.FromJson(body.RootElement.GetProperty("SettingsJson").GetString()!, "test");
            Assert.Equal([new TimeOnly(9, 0), new TimeOnly(18, 30)], saved.DailyScanTimes);
        });
    }

    [Fact]
    public void TelegramSyncReloadsRecipientsAfterItsRequest()
    {
        var bound = TelegramJson.Replace("\"botConfigured\":false,\"botUsername\":\"\"", "\"botConfigured\":true,\"botUsername\":\"storebot\"");
        var afterSync = bound.Replace("\"recipients\":[{", "\"recipients\":[{\"recipientId\":2,\"apiKeyId\":7,\"chatId\":\"777\",\"displayName\":\"새 점주\",\"isActive\":true},{");
        var synced = false;
        using var server = new AdminApiStub((method, path) => (method, path) switch
        {
            ("POST", "api/admin/telegram/sync-updates") => (200, (synced = true) ? """{"status":"ok","processedCount":1,"boundCount":1,"ignoredCount":0}""" : Ok),
            ("GET", "api/admin/telegram/dashboard") => (200, synced ? afterSync : bound),
            _ => AdminApi(method, path)
        });
        RunDialog(server, async dialog =>
        {
            await OpenTab(dialog, server, "텔레그램", "api/admin/telegram/dashboard");
            Assert.Equal(1, Field<DataGridView>(dialog, "_telegramRecipientsGrid").Rows.Count);

            // Awaited directly, so the reload the sync starts has finished when this returns.
            await Invoke(dialog, "SyncTelegramUpdatesAsync", false);

            Assert.Equal(2, server.Count("GET", "api/admin/telegram/dashboard"));
            Assert.Equal(2, Field<DataGridView>(dialog, "_telegramRecipientsGrid").Rows.Count);
            Assert.StartsWith("봇 @storebot", Field<Label>(dialog, "_telegramStatusLabel").Text);
        });
    }

    [Fact]
    public void ProbePortPolicySaveSendsParsedPortsAndReloads()
    {
        using var server = new AdminApiStub(AdminApi);
        RunDialog(server, async dialog =>
        {
            await OpenTab(dialog, server, "포트 정책", "api/admin/probe-port-policy");
            Field<TextBox>(dialog, "_probePortsTextBox").Text = "443, 22";
            Click(ButtonIn(dialog, "포트 정책", "저장"));
            // The count is 2: one load on opening the tab and one reload after saving.
            await WaitFor(() => server.Count("GET", "api/admin/probe-port-policy") == 2 && !Field<bool>(dialog, "_isBusy"));
            var body = server.LastBody("PUT", "api/admin/probe-port-policy");
            // The typed ports "443, 22" must arrive parsed and sorted.
            Assert.Contains("\"Ports\":[22,443]", body);
            // The refresh interval is sent unchanged from the loaded policy.
            Assert.Contains("\"RefreshIntervalSeconds\":600", body);
        });
    }

    [Fact]
    public void RefusalMessageReachesEachTabsStatusLabel()
    {
        // Every endpoint refuses with the same message.
        using var server = new AdminApiStub((_, _) => (403, $$"""{"message":"{{Refusal}}"}"""));
        RunDialog(server, async dialog =>
        {
            await WaitFor(() => Field<Label>(dialog, "_sessionSummaryLabel").Text == Refusal);
            Assert.Equal(0, Field<DataGridView>(dialog, "_apiKeysGrid").Rows.Count);
            await OpenTab(dialog, server, "텔레그램", "api/admin/telegram/dashboard");
            await WaitFor(() => Field<Label>(dialog, "_telegramStatusLabel").Text == Refusal);
            await OpenTab(dialog, server, "포트 정책", "api/admin/probe-port-policy");
            await WaitFor(() => Field<Label>(dialog, "_probePortStatusLabel").Text == Refusal);

            Field<TextBox>(dialog, "_currentPasswordTextBox").Text = "old-pass";
            Field<TextBox>(dialog, "_newPasswordTextBox").Text = "new-pass";
            Field<TextBox>(dialog, "_confirmPasswordTextBox").Text = "new-pass";
            Click(ButtonIn(dialog, "비밀번호", "비밀번호 변경"));
            await WaitFor(() => Field<Label>(dialog, "_passwordStatusLabel").Text == Refusal);
            // The current password stays filled after a refusal.
            Assert.Equal("old-pass", Field<TextBox>(dialog, "_currentPasswordTextBox").Text);
        });
    }

    /// <summary>
    /// Shows the dialog on the UI thread, waits for the dashboard load started when it is shown,
    /// then runs the script and closes it.
    /// </summary>
    private static void RunDialog(AdminApiStub server, Func<AdminConsoleDialog, Task> script)
    {
        var done = new TaskCompletionSource<bool>();
        // WinForms controls must be created and used on their UI thread. Every await in the script
        // resumes there too.
        TestUiThread.Context.Value.Post(async _ =>
        {
            AdminConsoleDialog? dialog = null;
            try
            {
                dialog = new AdminConsoleDialog(new Program.RuntimeApiContext
                {
                    ApiBaseUrl = server.BaseUrl,
                    IsAdminMode = true,
                    AccessToken = "test-admin-token",
                    LoginId = "admin",
                    DisplayName = "관리자"
                });
                dialog.Show();
                // The dashboard load starts when the dialog is shown. Scripts begin only after it
                // has filled the grids.
                await WaitFor(() => server.Count("GET", "api/admin/dashboard") == 1 && !Field<bool>(dialog, "_isBusy"));
                await script(dialog);
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
            finally
            {
                // The dialog is closed and disposed even when the script throws.
                dialog?.Close();
                dialog?.Dispose();
            }
        }, null);
        // This is an overall limit; each WaitFor inside gives up after about 10 s.
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)), "The admin console did not finish.");
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        // The check runs up to 500 × 20 ms ≈ 10 s. Awaiting Task.Delay on the UI context keeps
        // messages pumping, so the dialog's own async work can progress.
        for (var i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(20);
        }

        // The condition is checked once more, so it can still pass if it turns true on the last
        // delay.
        Assert.True(condition(), "Timed out waiting for the admin console.");
    }

    private static async Task OpenTab(AdminConsoleDialog dialog, AdminApiStub server, string tabText, string loadedPath)
    {
        var tabs = Descendants(dialog).OfType<TabControl>().Single();
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(page => page.Text == tabText);
        // A tab's data is requested on first selection, and exactly one GET is expected.
        await WaitFor(() => server.Count("GET", loadedPath) == 1 && !Field<bool>(dialog, "_isBusy"));
    }

    private static void SelectFirstKey(AdminConsoleDialog dialog)
    {
        var grid = Field<DataGridView>(dialog, "_apiKeysGrid");
        // Setting both the current cell and the selection lets the dialog fill the key editor from
        // that row.
        grid.CurrentCell = grid.Rows[0].Cells[0];
        grid.Rows[0].Selected = true;
    }

    private static Task Invoke(AdminConsoleDialog dialog, string name, params object[] args)
        => (Task)typeof(AdminConsoleDialog).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dialog, args)!;

    /// <summary>
    /// T must match the field's declared type, such as bool or long?, for the cast to succeed.
    /// </summary>
    private static T Field<T>(AdminConsoleDialog dialog, string name)
        => (T)typeof(AdminConsoleDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog)!;

    private static Button ButtonIn(AdminConsoleDialog dialog, string tabText, string buttonText)
        => Descendants(Descendants(dialog).OfType<TabPage>().Single(page => page.Text == tabText))
            .OfType<Button>()
            .Single(button => button.Text.Contains(buttonText));

    private static void Click(Button button)
    {
        // OnClick invoked by reflection fires even on a disabled button. This check keeps tests
        // from clicking what a user could not.
        Assert.True(button.Enabled, button.Text + " is disabled.");
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(button, [EventArgs.Empty]);
    }

    /// <summary>
    /// The test's own loopback listener answering the admin endpoints, recording each request.
    /// </summary>
    private sealed class AdminApiStub : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Func<string, string, (int Status, string Body)> _answer;
        private readonly ConcurrentQueue<(string Method, string Path, string Body)> _requests = new();

        public AdminApiStub(Func<string, string, (int Status, string Body)> answer)
        {
            _answer = answer;
            // Port 0 lets the OS pick a free loopback port. HttpListener needs an explicit port in
            // its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        public int Count(string method, string path) => _requests.Count(request => request.Method == method && request.Path == path);

        public string LastBody(string method, string path) => _requests.Last(request => request.Method == method && request.Path == path).Body;

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Closing the listener in Dispose makes this throw, which ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch
                {
                    return;
                }

                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync();
                // AbsolutePath excludes the query, so routes match on the path alone.
                var path = context.Request.Url!.AbsolutePath.TrimStart('/');
                var (status, json) = _answer(context.Request.HttpMethod, path);
                var bytes = Encoding.UTF8.GetBytes(json);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
                // A request is recorded only after its reply is sent. Count therefore counts
                // answered requests, and the tests also wait on _isBusy for the dialog to handle
                // them.
                _requests.Enqueue((context.Request.HttpMethod, path, body));
            }
        }

        public void Dispose() => _listener.Close();
    }
}
