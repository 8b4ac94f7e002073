/*
 * Unit tests for the pure helpers behind scheduling, clock labels, package sizes and buyer names.
 * Each helper is called directly with plain numbers and needs no game host or World. Clock
 * arguments are written as hhmm, while slot results count minutes from the 7:00 AM start of the
 * business day.
 */
using NightlyDealerReports;
using Xunit;

public class ReportSchedulerTests
{
    [Fact]
    public void OnlyTheGamesWakingHoursAreReachable()
    {
        // Reachable clock times run from 7:00 through 4:00 inclusive. 4:01 to 6:59 is never
        // reached, and 24:00 is not a valid clock time.
        Assert.True(ReportScheduler.IsReachableClock(4, 0));
        Assert.False(ReportScheduler.IsReachableClock(4, 1));
        Assert.False(ReportScheduler.IsReachableClock(6, 59));
        Assert.True(ReportScheduler.IsReachableClock(7, 0));
        Assert.False(ReportScheduler.IsReachableClock(24, 0));
        // 1260 has a minute part of 60, so it is rejected with −1.
        Assert.Equal(-1, ReportScheduler.ClockMinutes(1260));
        // 6:59 is the last minute before seven, so it is business minute 1439, the end of the
        // 1440-minute business day.
        Assert.Equal(1439, ReportScheduler.BusinessMinuteOfDay(659));
    }

    [Fact]
    public void OldIntervalsMapToTheNearestPresetAndTiesGoLonger()
    {
        // Zero and anything beyond the longest preset fall back to 24 hours.
        Assert.Equal(24, ReportScheduler.ClosestPreset(0));
        Assert.Equal(1, ReportScheduler.ClosestPreset(3));
        // 9 is equally far from 6 and 12, and the tie goes to the longer preset. Likewise 18 goes
        // to 24 rather than 12.
        Assert.Equal(12, ReportScheduler.ClosestPreset(9));
        Assert.Equal(24, ReportScheduler.ClosestPreset(18));
        Assert.Equal(24, ReportScheduler.ClosestPreset(48));
    }

    [Fact]
    public void DueSlotIsTheLatestReachableAnchorMultipleNotAfterNow()
    {
        // At 8:00 the 3:00 slot belongs to the previous business day, so no slot is due yet.
        Assert.Equal(-1, ReportScheduler.LatestDueSlot(800, 6, 3, 0));
        // At 10:00 the latest 3-anchored six-hour slot is 9:00, which is 120 minutes after seven.
        Assert.Equal(120, ReportScheduler.LatestDueSlot(1000, 6, 3, 0));
        // At 3:30 the 3:00 slot is due, 20 hours into the business day: 20 × 60 = 1200.
        Assert.Equal(1200, ReportScheduler.LatestDueSlot(330, 6, 3, 0));
        // 05:00 never comes, but 11:00 (six hours on) does.
        Assert.Equal(-1, ReportScheduler.LatestDueSlot(400, 24, 5, 0));
        // With anchor 5 and a six-hour cadence, 11:00 is reachable. At 11:30 it is due, 240
        // minutes after seven.
        Assert.Equal(240, ReportScheduler.LatestDueSlot(1130, 6, 5, 0));
        Assert.True(ReportScheduler.HasMissedSlotAfter(2300, 24, 3, 0));
        Assert.False(ReportScheduler.HasMissedSlotAfter(330, 24, 3, 0));
    }

    [Fact]
    public void BusinessDayTurnsAtSevenAndNeverGoesBackOnTheOrdinaryPath()
    {
        // Going from game day 2 at 23:00 to day 3 at 1:00 keeps business day 2, because seven has
        // not been passed.
        Assert.Equal(2, ReportScheduler.AdvanceBusinessDay(2, 2, 2300, 3, 100));
        // Reaching 7:00 on the same game day turns the business day from 2 to 3.
        Assert.Equal(3, ReportScheduler.AdvanceBusinessDay(2, 3, 400, 3, 700));
        // A jump of two game days at the same clock time adds two business days: 5 + 2 = 7.
        Assert.Equal(7, ReportScheduler.AdvanceBusinessDay(5, 3, 900, 5, 900));
        // A game day that goes backwards leaves the business day at 5 on the ordinary path. An
        // invalid clock of 24:60 yields −1.
        Assert.Equal(5, ReportScheduler.AdvanceBusinessDay(5, 6, 900, 4, 900));
        Assert.Equal(-1, ReportScheduler.AdvanceBusinessDay(5, 6, 900, 6, 2460));
        // After a load, the day may go backwards, so it follows the loaded game day to 4.
        Assert.Equal(4, ReportScheduler.AdvanceBusinessDayAfterLoad(9, 9, 900, 4, 900));
        Assert.Equal(8, ReportScheduler.AlignCheckpointDay(2, 9, 300));
        Assert.Equal(-1, ReportScheduler.AlignCheckpointDay(2, -1, -1));
    }
}

public class DisplayAndPackageTests
{
    /// <summary>
    /// 0:05 is written as 12:05 AM. Slot 0 is the 7:00 AM start of the business day, and a negative
    /// slot reads "wake-up".
    /// </summary>
    [Fact]
    public void ClockLabelsUseTwelveHoursAndNegativeSlotsReadWakeUp()
    {
        Assert.Equal("12:05 AM", ClockDisplay.FormatHourMinute(0, 5));
        Assert.Equal("4:30 PM", ClockDisplay.FormatHourMinute(16, 30));
        Assert.Equal("7:00 AM", ClockDisplay.FormatSlot(0));
        Assert.Equal("wake-up", ClockDisplay.FormatSlot(-1));
    }

    [Fact]
    public void PackagesAreRecognizedSizedAndSummedPerProduct()
    {
        // A brick is 20 units. Unknown package names have no size, and a unit count with no
        // matching package maps to "Unknown".
        Assert.Equal(20, PackageUnits.SizeOf("Brick"));
        Assert.Null(PackageUnits.SizeOf("Crate"));
        Assert.Equal("Unknown", PackageUnits.PackageFromUnits(3));
        // The first argument's jar wins over the later hints. With empty hints, the name alone can
        // still yield Brick.
        Assert.Equal("Jar", PackageUnits.RecognizePackage("jar_packaging", "baggie", "Brick Weed"));
        Assert.Equal("Brick", PackageUnits.RecognizePackage("", "", "Brick Weed"));
        Assert.Equal("Unknown", PackageUnits.RecognizePackage("", "", "Weed"));
        // The parenthesised package is stripped from the name and turned into its unit count. On
        // failure the clean name is still the input.
        Assert.True(PackageUnits.TryParsePackagedName("OG Kush (Jar)", out var clean, out var units));
        Assert.Equal(("OG Kush", 5), (clean, units));
        Assert.False(PackageUnits.TryParsePackagedName("OG Kush", out clean, out _));
        Assert.Equal("OG Kush", clean);
        // Product names are summed without regard to case (5 + 1 = 6). Sums at or under the
        // threshold of 6 are reported, while Meth's 20 is not.
        var low = PackageUnits.LowStockProducts(new[] { ("OG Kush", 5), ("og kush", 1), ("Meth", 20) }, 6);
        Assert.Equal(("OG Kush", 6), Assert.Single(low));
        // Known packages take a plural "s" past one, and "Unknown" is shown as a count with ×.
        Assert.Equal("3 Jars", PackageUnits.FormatPackages(3, "Jar"));
        Assert.Equal("1 Baggie", PackageUnits.FormatPackages(1, "Baggie"));
        Assert.Equal("2 × Unknown", PackageUnits.FormatPackages(2, "Unknown"));
    }

    [Fact]
    public void PlaceholderBuyerNamesAreNotRealNames()
    {
        // Blank or "Unknown" buyer names are treated as placeholders.
        Assert.False(CustomerDeals.HasRealName(" "));
        Assert.False(CustomerDeals.HasRealName("Unknown"));
        Assert.True(CustomerDeals.HasRealName("Kyle Cooper"));
    }

    [Fact]
    public void HalfHourStepsSkipTheUnreachableMorning()
    {
        Assert.Equal(-1, HalfHourSchedule.ReconcileBucket(-1, 800));
        Assert.Equal(98, HalfHourSchedule.ReconcileBucket(2, 815));
        // A half-hour step forward from 4:00 lands at 7:00 (420 minutes), and a step back from
        // 7:00 lands at 4:00 (240). A zero step leaves 4:10 as 250.
        Assert.Equal(420, HalfHourSchedule.MoveToReachableHalfHour(4, 0, 30));
        Assert.Equal(240, HalfHourSchedule.MoveToReachableHalfHour(7, 0, -30));
        Assert.Equal(250, HalfHourSchedule.MoveToReachableHalfHour(4, 10, 0));
    }
}
