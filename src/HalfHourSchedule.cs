
namespace NightlyDealerReports;

/// <summary>Pure 30-minute scheduling calculations.</summary>
public static class HalfHourSchedule
{
    /// <summary>
    /// Computes the reconciliation bucket for a half-hour wall from the business day and clock.
    /// Invalid inputs return -1.
    /// </summary>
    public static int ReconcileBucket(int businessDay, int hhmm)
    {
        var minute = ReportScheduler.BusinessMinuteOfDay(hhmm);
        if (businessDay < 0 || minute < 0) return -1;
        // There are 48 half-hour buckets per day, so day 2 at minute 75 gives 96 + 2 = 98. The
        // checked block throws on overflow instead of wrapping.
        return checked((businessDay * 48) + (minute / 30));
    }

    /// <summary>
    /// Moves a report time through half-hour steps to the next reachable clock time in the
    /// direction of the delta. A zero delta returns the time unchanged.
    /// </summary>
    public static int MoveToReachableHalfHour(int hour, int minute, int deltaMinutes)
    {
        // Returns minutes since midnight, not rounded.
        if (deltaMinutes == 0) return (hour * 60) + minute;

        // Normalize to the nearest half-hour start within the day.
        var normalized = ((((hour * 60) + minute + 15) / 30) * 30) % 1440;
        // Adding 1440 before the second modulo keeps backward steps in range, so 0 minus 30
        // becomes 1410.
        var candidate = ((normalized + deltaMinutes) % 1440 + 1440) % 1440;
        var step = deltaMinutes > 0 ? 30 : -30;
        for (var i = 0; i < 48; i++)
        {
            if (ReportScheduler.IsReachableClock(candidate / 60, candidate % 60)) return candidate;
            candidate = ((candidate + step) % 1440 + 1440) % 1440;
        }
        return normalized;
    }
}
