/*
 * Declares immutable record types for API key connect and status replies, the current key's
 * settings, a client session and a connect conflict. They nest inside the partial Program class as
 * private records, so only Program's own code can use them. The connect, status and conflict
 * records each embed an ApiKeySessionDto, and the connect and status records also embed a
 * CurrentApiKeyDto.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using MySqlConnector;
using Microsoft.Data.Sqlite;

namespace StoreMonitor.Ui;

internal static partial class Program
{
    private sealed record ApiKeyConnectResponseDto(
        string Status,
        bool ReusedExistingSession,
        string SessionHeaderName,
        string SessionToken,
        CurrentApiKeyDto ApiKey,
        ApiKeySessionDto Session);

    /// <summary>
    /// ServerDateKst is nullable while ServerTimeUtc is not, so a status value can carry a server
    /// time without a date.
    /// </summary>
    private sealed record ApiKeyStatusResponseDto(
        string Status,
        string SessionHeaderName,
        CurrentApiKeyDto ApiKey,
        ApiKeySessionDto Session,
        DateOnly? ServerDateKst,
        DateTimeOffset ServerTimeUtc);

    /// <summary>
    /// ValidFromDate and ValidToDate are nullable, so either bound of the key's date range can be
    /// absent.
    /// </summary>
    private sealed record CurrentApiKeyDto(
        string ApiKeyId,
        string KeyName,
        string KeyPrefix,
        string RoleName,
        DateOnly? ValidFromDate,
        DateOnly? ValidToDate,
        int MaxStoreCount,
        int AllowedConcurrentKeys,
        int SessionTimeoutSeconds);

    /// <summary>
    /// Only the two IP addresses and UserAgent are nullable; the identifiers, names, version and
    /// both timestamps are non-nullable.
    /// </summary>
    private sealed record ApiKeySessionDto(
        string SessionId,
        string ClientInstanceId,
        string ClientName,
        string MachineName,
        string AppVersion,
        string? LocalIpAddress,
        string? RemoteIpAddress,
        string? UserAgent,
        DateTimeOffset ConnectedAt,
        DateTimeOffset LastSeenAt);

    private sealed record ConnectConflictResponseDto(
        string Status,
        string Message,
        ApiKeySessionDto ActiveSession);
}
