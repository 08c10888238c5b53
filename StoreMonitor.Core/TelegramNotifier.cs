/*
 * Sends scan results to a Telegram bot over the Bot API using HTTP form posts. Both send methods
 * return without sending when the settings are not configured. Each builds its endpoint from the
 * base address and the trimmed token, and posts through one shared client. A failure surfaces as
 * an InvalidOperationException whose message carries a shortened response body. The static message
 * builder turns a scan report into per-store text for the summary send.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace StoreMonitor.Core;

public sealed class TelegramNotifier
{
    /// <summary>
    /// One client shared by every instance and call. A request running past 15 seconds is cancelled
    /// and throws instead of hanging a scan cycle.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Bot API base address. The real one is the default; STOREMONITOR_TELEGRAM_API_BASE_URL points
    /// the sends at another one (e.g. the loopback stand-in in stubs/).
    /// </summary>
    public static string ApiBaseUrl { get; set; } =
        Environment.GetEnvironmentVariable("STOREMONITOR_TELEGRAM_API_BASE_URL") is { Length: > 0 } configured
            ? configured.Trim().TrimEnd('/')
            : "https://api.telegram.org";

    public async Task SendScanSummaryAsync(ScanSettings settings, ScanReport report, CancellationToken cancellationToken = default)
    {
        if (!settings.IsTelegramConfigured)
        {
            return;
        }

        // The token sits in the URL path, so it is trimmed; stray whitespace from the settings
        // would otherwise produce a wrong path.
        var endpoint = $"{ApiBaseUrl}/bot{settings.TelegramBotToken.Trim()}/sendMessage";
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["chat_id"] = settings.TelegramChatId.Trim(),
            ["text"] = BuildScanSummaryMessage(report)
        });

        using var response = await HttpClient.PostAsync(endpoint, content, cancellationToken);
        var responseText = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"텔레그램 전송 실패 ({(int)response.StatusCode}): {TrimResponse(responseText)}");
        }

        // Parsing happens only after a success status. A body that is not JSON makes Parse throw
        // rather than pass silently.
        using var doc = JsonDocument.Parse(responseText);
        // Only an explicit "ok": false fails the send. A body with no "ok" property is accepted.
        if (doc.RootElement.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.False)
        {
            var description = doc.RootElement.TryGetProperty("description", out var descElement)
                ? descElement.GetString()
                : "알 수 없는 오류";

            throw new InvalidOperationException($"텔레그램 전송 실패: {description}");
        }
    }

    /// <summary>
    /// Unlike the text summary, this checks only the HTTP status and never inspects the JSON "ok"
    /// field.
    /// </summary>
    public async Task SendPhotoAsync(ScanSettings settings, byte[] image, string caption, CancellationToken cancellationToken = default)
    {
        if (!settings.IsTelegramConfigured)
        {
            return;
        }

        var endpoint = $"{ApiBaseUrl}/bot{settings.TelegramBotToken.Trim()}/sendPhoto";
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(settings.TelegramChatId.Trim()), "chat_id");
        // A null caption is sent as an empty field rather than omitted.
        content.Add(new StringContent(caption ?? string.Empty, Encoding.UTF8), "caption");

        // The part is always labelled PNG with a fixed file name, whatever the bytes actually
        // contain.
        var imageContent = new ByteArrayContent(image);
        imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        content.Add(imageContent, "photo", "storemonitor-daily-scan.png");

        using var response = await HttpClient.PostAsync(endpoint, content, cancellationToken);
        var responseText = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"텔레그램 그래프 전송 실패 ({(int)response.StatusCode}): {TrimResponse(responseText)}");
        }
    }

    public static string BuildScanSummaryMessage(ScanReport report)
    {
        // Case-insensitive and sorted, so "Store A" and "store a" merge into one line and stores
        // print alphabetically.
        var storeTotals = new SortedDictionary<string, (int LiveHostCount, int ScannedHostCount)>(StringComparer.OrdinalIgnoreCase);
        var skipped = new List<string>();

        foreach (var subnet in report.Subnets)
        {
            // Targets without a store name are keyed by their range text instead.
            var storeKey = string.IsNullOrWhiteSpace(subnet.Target.StoreName)
                ? subnet.Target.RangeText
                : subnet.Target.StoreName;

            // For a new key, TryGetValue leaves current as (0, 0), so the first subnet adds onto
            // zero. Two subnets of one store at 3/254 and 5/254 sum to 8/508.
            storeTotals.TryGetValue(storeKey, out var current);
            storeTotals[storeKey] = (
                current.LiveHostCount + subnet.LiveHosts.Count,
                current.ScannedHostCount + subnet.ScannedHostCount);

            if (!string.IsNullOrWhiteSpace(subnet.SkippedReason))
            {
                skipped.Add($"{storeKey}: {subnet.SkippedReason}");
            }
        }

        var totalLive = storeTotals.Values.Sum(value => value.LiveHostCount);
        var totalScanned = storeTotals.Values.Sum(value => value.ScannedHostCount);
        var builder = new StringBuilder();
        builder.AppendLine("StoreMonitor 자동 스캔 결과");
        builder.AppendLine($"시간: {report.ExecutedAt.LocalDateTime:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine($"전체: {totalLive} / {totalScanned}");
        builder.AppendLine();
        builder.AppendLine("매장별 결과");

        foreach (var (storeName, totals) in storeTotals)
        {
            builder.AppendLine($"- {storeName}: {totals.LiveHostCount} / {totals.ScannedHostCount}");
        }

        if (skipped.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("건너뜀");
            foreach (var item in skipped)
            {
                builder.AppendLine($"- {item}");
            }
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Keeps error messages short. A 300-character body becomes its first 180 characters plus
    /// "...", 183 in all.
    /// </summary>
    private static string TrimResponse(string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return "응답 본문 없음";
        }

        var trimmed = responseText.Trim();
        return trimmed.Length <= 180 ? trimmed : trimmed[..180] + "...";
    }
}
