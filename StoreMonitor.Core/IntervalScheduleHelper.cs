/*
 * Computes the next run of a fixed-minute repeating scan, stepping forward from an optional anchor
 * or from now.
 */
using System;

namespace StoreMonitor.Core;

public static class IntervalScheduleHelper
{
    public static DateTime GetNextOccurrence(int intervalMinutes, DateTime now, DateTime? anchor = null)
    {
        if (intervalMinutes <= 0)
        {
            throw new InvalidOperationException("스캔 주기는 1분 이상이어야 합니다.");
        }

        var nextRun = anchor ?? now;
        if (nextRun <= now)
        {
            nextRun = nextRun.AddMinutes(intervalMinutes);
        }

        // Steps past a stale anchor: anchor 08:00, interval 30, now 09:10 yields 09:30.
        while (nextRun <= now)
        {
            nextRun = nextRun.AddMinutes(intervalMinutes);
        }

        return nextRun;
    }
}
