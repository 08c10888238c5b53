using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace StoreMonitor.Ui;

/// <summary>
/// Words scan failures for the user and tells connection trouble (worth retrying) apart from
/// refusals and input errors.
/// </summary>
internal static class ApiConnectivityError
{
    public static string BuildScanTimeoutMessage()
    {
        return "스캔 응답 시간이 초과되었습니다." + Environment.NewLine + "네트워크와 서버 상태를 확인한 뒤 다시 시도해 주세요.";
    }

    public static string BuildScanFailureMessage(Exception ex)
    {
        if (!IsTransient(ex))
        {
            return ex.Message;
        }

        // The innermost message names the actual socket or HTTP fault.
        var inner = ex;
        while (inner.InnerException is not null)
        {
            inner = inner.InnerException;
        }

        return "스캔 서버에 연결하지 못했습니다." + Environment.NewLine + inner.Message + Environment.NewLine + "잠시 후 다시 시도해 주세요.";
    }

    public static bool IsTransient(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException or SocketException or WebException or TimeoutException)
            {
                return true;
            }
        }

        return false;
    }

    public static string ToSingleLine(string message)
    {
        return string.Join(" ", message
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0));
    }
}
