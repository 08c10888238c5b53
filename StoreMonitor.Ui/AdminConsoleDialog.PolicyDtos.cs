/*
 * Private records for the admin console: a probe-port policy, an admin variant that adds notes and
 * author, and a Telegram dashboard summary.
 */
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StoreMonitor.Ui;

internal sealed partial class AdminConsoleDialog : Form
{
    private sealed partial record AdminAccessLogDto;

    /// <summary>
    /// Left unsealed so the admin variant can derive from it.
    /// </summary>
    private record ProbePortPolicyDto(
        string Status,
        string VersionToken,
        int RefreshIntervalSeconds,
        DateTimeOffset UpdatedAt,
        List<int> Ports);

    /// <summary>
    /// Forwards the shared fields to the base record, so code taking the base type can use it.
    /// </summary>
    private sealed record AdminProbePortPolicyDto(
        string Status,
        string VersionToken,
        int RefreshIntervalSeconds,
        string Notes,
        string UpdatedBy,
        DateTimeOffset UpdatedAt,
        List<int> Ports)
        : ProbePortPolicyDto(Status, VersionToken, RefreshIntervalSeconds, UpdatedAt, Ports);

    /// <summary>
    /// LastSyncAt and LastUpdateId can be null.
    /// </summary>
    private sealed record AdminTelegramDashboardDto(
        string Status,
        bool BotConfigured,
        string BotUsername,
        DateTimeOffset? LastSyncAt,
        long? LastUpdateId,
        string LastError,
        List<AdminTelegramRecipientDto> Recipients);
}
