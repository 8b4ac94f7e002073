namespace NightlyDealerReports;

/// <summary>The in-game clock as a 12-hour label.</summary>
public static class ClockDisplay
{
    public static string FormatHourMinute(int hour, int minute) =>
        $"{(hour % 12 == 0 ? 12 : hour % 12)}:{minute:D2} {(hour < 12 ? "AM" : "PM")}";

    /// <summary>A slot (business minute) as a clock label; a negative slot is the wake-up check.</summary>
    public static string FormatSlot(int slot)
    {
        if (slot < 0) return "wake-up";
        int clock = (slot + 420) % 1440;
        return FormatHourMinute(clock / 60, clock % 60);
    }
}
