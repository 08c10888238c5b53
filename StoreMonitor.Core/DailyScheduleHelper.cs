/*
 * Finds the soonest future moment matching any of several daily times of day.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StoreMonitor.Core;

public static class DailyScheduleHelper
{
    public static DateTime GetNextOccurrence(IReadOnlyList<TimeOnly> times, DateTime now)
    {
        if (times.Count == 0)
        {
            throw new InvalidOperationException("예약 시간이 없습니다.");
        }

        return times
            .Distinct()
            .OrderBy(time => time)
            .Select(time => now.Date + time.ToTimeSpan())
            .Select(candidate => candidate <= now ? candidate.AddDays(1) : candidate)
            .Min();
    }
}
