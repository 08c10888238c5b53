namespace StoreMonitor.Core.ProductOps;

/// <summary>
/// A licence failure whose message can be shown as is. IsLicenseRejected is true when the licence
/// server itself refused the licence, false for local or connection problems.
/// </summary>
public sealed class ProductOpsLicenseException(string message, bool isLicenseRejected) : Exception(message)
{
    public bool IsLicenseRejected { get; } = isLicenseRejected;
}
