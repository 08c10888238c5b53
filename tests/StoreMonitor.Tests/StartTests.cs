using System.Net;
using System.Net.Sockets;
using System.Text;
using StoreMonitor.Core.ProductOps;
using StoreMonitor.Ui;

namespace StoreMonitor.Tests;

public class StartTests
{
    [Fact]
    public async Task LicRegistrationRefusalReachesUserAndStoresNothing()
    {
        // Every request gets 401 with this message, which must come back as the exception text.
        using var server = RefusingServer.Start(HttpStatusCode.Unauthorized, "등록되지 않은 라이선스 키입니다.");
        var folder = NewFolder();
        var current = new ProductOpsLicenseSettings();
        var candidate = new ProductOpsLicenseSettings { Enabled = true, BaseUrl = server.Url, ActivationKey = "lic_TEST" };

        var refusal = await Assert.ThrowsAsync<ProductOpsLicenseException>(
            () => ProductOpsLicenseSession.RegisterAsync(folder, candidate, "1.0.0", current));

        Assert.Equal("등록되지 않은 라이선스 키입니다.", refusal.Message);
        Assert.True(refusal.IsLicenseRejected);
        // Exactly one request reached the server.
        Assert.Contains("/api/", server.Paths.Single());
        // A refused registration writes no licence file and leaves the current settings switched
        // off.
        Assert.False(File.Exists(Path.Combine(folder, ProductOpsLicenseSettings.FileName)));
        Assert.False(current.Enabled);
    }

    [Fact]
    public async Task StoredLicIsRefusedAtStartAndMissingLicStartsNothing()
    {
        using var server = RefusingServer.Start(HttpStatusCode.Forbidden, "만료된 라이선스입니다.");
        var folder = NewFolder();
        // With no licence file, nothing starts and no exception is raised.
        Assert.Null(await ProductOpsLicenseSession.StartIfEnabledAsync(folder, "1.0.0"));

        // A stored licence in the file's JSON form, which the server refuses at start.
        File.WriteAllText(
            Path.Combine(folder, ProductOpsLicenseSettings.FileName),
            "{\"enabled\":true,\"baseUrl\":\"" + server.Url + "\",\"activationKey\":\"lic_OLD\",\"installationKey\":\"abc\"}");
        var refusal = await Assert.ThrowsAsync<ProductOpsLicenseException>(
            () => ProductOpsLicenseSession.StartIfEnabledAsync(folder, "1.0.0"));

        Assert.Equal("만료된 라이선스입니다.", refusal.Message);
    }

    [Fact]
    public async Task AdminLoginRefusalReachesUser()
    {
        using var server = RefusingServer.Start(HttpStatusCode.Forbidden, "관리자 로그인이 거부되었습니다.");

        var refusal = await Assert.ThrowsAnyAsync<Exception>(() => Program.SignInAdminAsync(server.Url, "admin", "secret"));

        Assert.Equal("관리자 로그인이 거부되었습니다.", refusal.Message);
        Assert.Contains("login", server.Paths.Single());
    }

    [Fact]
    public void ProfileArgumentPicksProfileFolderAndAdminMode()
    {
        // The profile name is trimmed and '/' becomes '_'. The admin switch and the default name
        // match in any case.
        Assert.Equal(("Shop_1", true), Program.ParseArguments(["--profile", " Shop/1 ", "-admin"]));
        Assert.Equal((Program.DefaultProfileName, false), Program.ParseArguments(["--profile", "DEFAULT"]));
        Assert.Equal((Program.DefaultProfileName, true), Program.ParseArguments(["--ADMIN"]));

        // The default profile uses the app folder itself; other profiles go under profiles/<name>.
        Assert.Equal(AppContext.BaseDirectory, Program.GetStorageDirectory(Program.DefaultProfileName));
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "profiles", "Shop 1"), Program.GetStorageDirectory("Shop 1"));
        // A blank name gives no argument. Otherwise the result is a leading space and a quoted
        // name, ready to append to a command line.
        Assert.Equal(string.Empty, Program.BuildProfileArgument(" "));
        Assert.Equal(" --profile \"Shop 1\"", Program.BuildProfileArgument("Shop 1"));
    }

    private static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "sm-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The test's own loopback licence server: answers every request with the given refusal.
    /// </summary>
    private sealed class RefusingServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public string Url { get; private set; } = string.Empty;

        public List<string> Paths { get; } = [];

        public static RefusingServer Start(HttpStatusCode status, string message)
        {
            // Binding port 0 yields a free port, which is released at once for HttpListener, since
            // it needs a concrete port in its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var server = new RefusingServer { Url = $"http://127.0.0.1:{port}" };
            server._listener.Prefixes.Add(server.Url + "/");
            server._listener.Start();
            var body = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { status = "refused", message }));
            _ = Task.Run(async () =>
            {
                while (server._listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // Close makes this throw, which ends the loop and the task.
                        context = await server._listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    // Locked because the test reads Paths from another thread.
                    lock (server.Paths)
                    {
                        server.Paths.Add(context.Request.Url!.AbsolutePath);
                    }

                    context.Response.StatusCode = (int)status;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return server;
        }

        public void Dispose() => _listener.Close();
    }
}
