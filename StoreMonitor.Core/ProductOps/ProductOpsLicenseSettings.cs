namespace StoreMonitor.Core.ProductOps;

/// <summary>
/// The lic_ licence as stored in productops-license.json of the storage folder. The installation key
/// names this PC's installation to the licence server.
/// </summary>
public sealed class ProductOpsLicenseSettings
{
    public const string FileName = "productops-license.json";

    /// <summary>
    /// STOREMONITOR_API_BASE_URL, when set, points the licence server elsewhere (e.g. a local stand-in).
    /// </summary>
    public static string DefaultBaseUrl =>
        Environment.GetEnvironmentVariable("STOREMONITOR_API_BASE_URL") is { } url && !string.IsNullOrWhiteSpace(url)
            ? url.Trim().TrimEnd('/')
            : "https://www.vendor.example";

    public bool Enabled { get; set; }
    public string BaseUrl { get; set; } = DefaultBaseUrl;
    public string ActivationKey { get; set; } = string.Empty;
    public string InstallationKey { get; set; } = string.Empty;
}
