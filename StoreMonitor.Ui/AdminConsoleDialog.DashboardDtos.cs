/*
 * Nested private records carry the admin dashboard data: one dashboard record holds a status
 * string plus a list of API key entries and a list of access log entries.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MySqlConnector;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

internal sealed partial class AdminConsoleDialog : Form
{
    /// <summary>
    /// The positional properties are init-only, but the two lists are mutable List instances, so
    /// their contents can still change after construction.
    /// </summary>
    private sealed record AdminDashboardDto(
        string Status,
        List<AdminApiKeyDto> ApiKeys,
        List<AdminAccessLogDto> AccessLogs);

    /// <summary>
    /// Validity bounds and LastUsedAt are nullable and may be absent, while CreatedAt and UpdatedAt
    /// always carry a value.
    /// </summary>
    private sealed record AdminApiKeyDto(
        long ApiKeyId,
        long LicenseId,
        string KeyName,
        string KeyPrefix,
        string RoleName,
        bool IsActive,
        DateOnly? ValidFromDate,
        DateOnly? ValidToDate,
        int MaxStoreCount,
        int AllowedConcurrentKeys,
        int IssuedKeyCount,
        int ActiveSessionCount,
        int SessionTimeoutSeconds,
        DateTimeOffset? LastUsedAt,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt);

    private sealed partial record AdminAccessLogDto(
        DateTimeOffset CreatedAt,
        string KeyName,
        string KeyPrefix,
        string EventType,
        bool Success,
        string? ClientName,
        string? MachineName,
        string? LocalIpAddress,
        string? RemoteIpAddress,
        string? RequestPath,
        int? RequestedStoreCount,
        string? Message);

    private sealed partial record AdminTelegramRecipientRow;
}
