/*
 * Declares private immutable records nested in the admin console dialog, shaped as request and
 * response bodies for API keys, scan settings and probe-port policy; they hold data only and get
 * value equality from the record type.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

internal sealed partial class AdminConsoleDialog : Form
{
    /// <summary>
    /// Carries no key identifier, so which key is updated is not part of this payload.
    /// </summary>
    private sealed record AdminUpdateApiKeyRequestDto(
        string KeyName,
        DateOnly ValidFromDate,
        DateOnly ValidToDate,
        int MaxStoreCount,
        int AllowedConcurrentKeys,
        int SessionTimeoutSeconds,
        string RoleName);

    private sealed record AdminIssuedApiKeyDto(
        string Status,
        long ApiKeyId,
        long LicenseId,
        string KeyName,
        string KeyPrefix,
        string PlainTextKey,
        string RoleName,
        DateOnly ValidFromDate,
        DateOnly ValidToDate,
        int MaxStoreCount,
        int AllowedConcurrentKeys,
        int IssuedKeyCount,
        int SessionTimeoutSeconds);

    /// <summary>
    /// A single flag, so the same shape serves both activating and deactivating a key.
    /// </summary>
    private sealed record AdminSetApiKeyStateRequestDto(bool IsActive);

    /// <summary>
    /// Settings arrive here as a typed ScanSettings object, unlike the save request, which carries
    /// them as a JSON string.
    /// </summary>
    private sealed record AdminScanSettingsDto(
        string Status,
        long ApiKeyId,
        string SettingsName,
        string Notes,
        int SchemaVersion,
        DateTimeOffset UpdatedAt,
        ScanSettings Settings);

    private sealed record AdminSaveScanSettingsRequestDto(
        string SettingsName,
        string SettingsJson,
        string Notes);

    /// <summary>
    /// Ports is typed as a read-only list, so a caller can pass an array or a List&lt;int&gt;
    /// without copying.
    /// </summary>
    private sealed record AdminSaveProbePortPolicyRequestDto(
        IReadOnlyList<int> Ports,
        int RefreshIntervalSeconds,
        string Notes);
}
