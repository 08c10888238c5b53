/*
 * Defines private, immutable positional records that the admin console uses to hold Telegram
 * recipient, binding-link and sync-result data, plus an API key issuance request; as records they
 * compare by value.
 */
using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.Net.Http.Json;

namespace StoreMonitor.Ui;

internal sealed partial class AdminConsoleDialog : Form
{
    /// <summary>
    /// LastMessageAt is nullable, so a recipient with no recorded message has no timestamp, while
    /// BoundAt is always set.
    /// </summary>
    private sealed record AdminTelegramRecipientDto(
        long RecipientId,
        long ApiKeyId,
        string KeyName,
        string KeyPrefix,
        string ChatId,
        string TelegramUserId,
        string TelegramUsername,
        string DisplayName,
        bool IsActive,
        DateTimeOffset BoundAt,
        DateTimeOffset? LastMessageAt,
        string LastMessageStatus,
        string LastMessageError);

    private sealed record AdminTelegramBindingLinkDto(
        string Status,
        long ApiKeyId,
        string KeyName,
        string KeyPrefix,
        string DeepLinkUrl,
        string DeepLinkPayload,
        DateTimeOffset ExpiresAt);

    /// <summary>
    /// LastSyncAt is nullable, so a result can carry no sync time.
    /// </summary>
    private sealed record TelegramSyncUpdatesDto(
        string Status,
        int ProcessedCount,
        int BoundCount,
        int IgnoredCount,
        DateTimeOffset? LastSyncAt,
        string LastError);

    /// <summary>
    /// The validity bounds are DateOnly, so they hold no time of day or offset.
    /// </summary>
    private sealed record AdminIssueApiKeyRequestDto(
        string KeyName,
        DateOnly ValidFromDate,
        DateOnly ValidToDate,
        int MaxStoreCount,
        int AllowedConcurrentKeys,
        int SessionTimeoutSeconds,
        string RoleName);
}
