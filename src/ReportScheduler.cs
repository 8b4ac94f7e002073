namespace NightlyDealerReports;

/// <summary>
/// The sales-day clock. The game's day runs from 07:00 to 04:00, so 04:01 to 06:59 is never seen.
/// A business minute counts from 07:00, and a reading before 07:00 belongs to the day before it.
/// </summary>
public static class ReportScheduler
{
    private static readonly int[] Cadences = { 1, 6, 12, 24 };

    /// <summary>Minutes since midnight of an hhmm clock, or -1 when it is not a clock.</summary>
    public static int ClockMinutes(int hhmm) =>
        hhmm is >= 0 and <= 2359 && hhmm % 100 < 60 ? hhmm / 100 * 60 + hhmm % 100 : -1;

    /// <summary>Minutes since 07:00: 07:00 is 0 and 06:59 is 1439. An invalid clock gives -1.</summary>
    public static int BusinessMinuteOfDay(int hhmm)
    {
        int minutes = ClockMinutes(hhmm);
        return minutes < 0 ? -1 : (minutes + 1020) % 1440;
    }

    public static long BusinessAbsoluteMinutes(int businessDay, int hhmm)
    {
        int minute = BusinessMinuteOfDay(hhmm);
        return businessDay < 0 || minute < 0 ? -1 : businessDay * 1440L + minute;
    }

    public static bool IsReachableClock(int hour, int minute)
    {
        if (hour is < 0 or > 23 || minute is < 0 or > 59) return false;
        int clock = hour * 60 + minute;
        return clock <= 240 || clock >= 420;
    }

    public static bool IsAllowedCadence(int hours) => Cadences.Contains(hours);

    /// <summary>The allowed cadence nearest to an old interval; a tie goes to the longer one.</summary>
    public static int ClosestPreset(int hours) => hours < 1 ? 24
        : Cadences.OrderBy(c => Math.Abs(c - hours)).ThenByDescending(c => c).First();

    /// <summary>The report time plus whole multiples of the cadence, reachable ones only, as business minutes.</summary>
    private static IEnumerable<int> Slots(int cadenceHours, int reportHour, int reportMinute)
    {
        if (!IsAllowedCadence(cadenceHours)) yield break;
        for (int k = 0; k < 24 / cadenceHours; k++)
        {
            int clock = (reportHour * 60 + reportMinute + k * cadenceHours * 60) % 1440;
            if (IsReachableClock(clock / 60, clock % 60)) yield return BusinessMinuteOfDay(clock / 60 * 100 + clock % 60);
        }
    }

    /// <summary>The latest slot not after the clock, or -1 when none has come yet today.</summary>
    public static int LatestDueSlot(int hhmm, int cadenceHours, int reportHour, int reportMinute)
    {
        int now = BusinessMinuteOfDay(hhmm);
        return now < 0 ? -1 : Slots(cadenceHours, reportHour, reportMinute).Where(s => s <= now).DefaultIfEmpty(-1).Max();
    }

    /// <summary>Whether a slot of the day lies after the last clock that was seen.</summary>
    public static bool HasMissedSlotAfter(int lastHhmm, int cadenceHours, int reportHour, int reportMinute)
    {
        int last = BusinessMinuteOfDay(lastHhmm);
        return last >= 0 && Slots(cadenceHours, reportHour, reportMinute).Any(s => s > last);
    }

    public static string ClockLabelForSlot(int slot) => ClockDisplay.FormatSlot(slot);

    /// <summary>The game's day of a reading: ElapsedDays grows at midnight, and before 07:00 it is still yesterday.</summary>
    private static int GameBusinessDay(int rawDay, int hhmm) =>
        rawDay < 0 || ClockMinutes(hhmm) < 0 ? -1 : rawDay - (hhmm < 700 ? 1 : 0);

    /// <summary>
    /// The ordinary rule: moves on by as many business days as passed since the last reading,
    /// never backwards. An invalid reading gives -1.
    /// </summary>
    public static int AdvanceBusinessDay(int old, int lastRawDay, int lastHhmm, int rawDay, int hhmm)
    {
        int current = GameBusinessDay(rawDay, hhmm);
        if (current < 0) return -1;
        if (old < 0) return current;
        int last = GameBusinessDay(lastRawDay, lastHhmm);
        return last < 0 ? Math.Max(old, current) : old + Math.Max(0, current - last);
    }

    /// <summary>The first reading after a load follows the game's day.</summary>
    public static int AdvanceBusinessDayAfterLoad(int old, int lastRawDay, int lastHhmm, int rawDay, int hhmm) =>
        GameBusinessDay(rawDay, hhmm);

    /// <summary>The game's day of a ledger's last checkpoint reading, or -1 when it has none.</summary>
    public static int AlignCheckpointDay(int oldDay, int lastRawDay, int lastHhmm) =>
        GameBusinessDay(lastRawDay, lastHhmm);
}
