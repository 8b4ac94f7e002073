/*
 * End-to-end tests that drive the mod through the fake game hosts in World: loading saves, hiring
 * and stocking dealers, completing deals, robberies, clock changes and phone taps. Each test then
 * reads the results back through the mod's phone-facing members and config and ledger files. Every
 * test builds its own World, and disposing it tears the mod down before the next test. Unit counts
 * follow the package sizes checked in RuleTests: a jar is five units.
 */
using System.Text.Json;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Quests;
using NightlyDealerReports;
using Xunit;

public class JobTests
{
    [Fact]
    public void StartWritesDefaultSettingsAndMigratesAndClampsOldOnes()
    {
        // A fresh data folder gets a config with the default 24-hour cadence written on startup.
        using (var fresh = new World())
            Assert.Contains("\"CadenceHours\": 24", File.ReadAllText(Path.Combine(fresh.DataFolder, "config.json")));
        // The old keys are migrated and clamped. An interval of 9 becomes the 12-hour preset. The
        // 5:00 report hour, which is not a reachable time, becomes 4:00 AM. A threshold of 900 is
        // capped at 500, and a retention of 3 days is raised to 30.
        using var old = new World("{\"HourlyIntervalEnabled\": true, \"ReportIntervalHours\": 9, \"ReportHour\": 5, \"LowStockThreshold\": 900, \"HistoryRetentionDays\": 3}");
        Assert.Equal(12, old.Mod.SelectedCadence);
        Assert.True(old.Mod.ClockReportsEnabled);
        Assert.Equal("4:00 AM", old.Mod.SelectedDailyTime);
        Assert.Equal(500, old.Mod.LowStockThreshold);
        Assert.Equal(30, old.Mod.GraphHistoryRetention);
    }

    [Fact]
    public void EachSaveKeepsItsOwnLedgerAndAFailedSaveKeepsTheLastCheckpoint()
    {
        using var w = new World();
        // Ledgers are kept per save slot. The failing save at the end must not overwrite slot 1's
        // last good checkpoint.
        w.Load(1);
        var benji = w.Hire("Benji", "Coleman");
        World.Stock(benji, "ogkush", "Baggie", 9);
        World.Deal(benji, "Kyle Cooley", "ogkush", 3, 75);
        w.Save();
        World.Deal(benji, "Jessi Waters", "ogkush", 2, 50);
        w.Save(error: true);
        w.Load(2);
        // Slot 2 never saw a deal, so its ledger starts empty.
        Assert.Equal("0 deals | 0 units", w.Mod.PhoneSummary);
        w.Load(1);
        // Only the first deal (3 units) survives in slot 1, because the second was followed by a
        // failed save.
        Assert.Equal("1 deals | 3 units", w.Mod.PhoneSummary);
    }

    [Fact]
    public void ADealIsRecordedOnceWithCustomerProductsGrossAndShare()
    {
        using var w = new World();
        var benji = w.Start(2);
        World.Deal(benji, "Kyle Cooley", "ogkush", 5, 75);
        // Hank is never hired into the player's dealer list, so his deal raises the callbacks but
        // is not recorded.
        World.Deal(new Dealer("Hank", "Stone", 0.5f), "Jessi Waters", "ogkush", 1, 20);
        var sale = Assert.Single(w.Mod.PhoneDealerSales(benji.GUID));
        Assert.Equal(("Kyle Cooley", "OG Kush", 5, 75m), (sale.Customer, Assert.Single(sale.Products).Product, sale.Quantity, sale.Gross));
        // Benji's default cut is 0.2, so the player's estimated share is 75 × 0.8 = 60.
        Assert.Equal(60m, sale.EstimatedPlayerShare);
        // Each Deal call raises both a contract and a dealer callback, yet each hired dealer's
        // deal is recorded only once.
        Assert.Equal("2 contract callbacks | 2 dealer callbacks | 1 recorded", w.Mod.PhoneDiagnosticCounts);
    }

    [Fact]
    public void AGameSaveWritesTheLedgerFile()
    {
        using var w = new World();
        var benji = w.Start(2);
        World.Deal(benji, "Kyle Cooley", "ogkush", 5, 75);
        // Deals stay in memory until the game saves, so no ledger file exists yet.
        Assert.Empty(Directory.GetFiles(w.DataFolder, "ledger-*.json"));
        w.Save();
        var ledger = JsonSerializer.Deserialize<Ledger>(File.ReadAllText(Assert.Single(Directory.GetFiles(w.DataFolder, "ledger-*.json"))));
        Assert.Equal(0, ledger.BusinessDayId);
        Assert.Equal("Kyle Cooley", Assert.Single(ledger.Sales).Customer);
    }

    [Fact]
    public void TheSalesDayRollsOverAtSevenNotMidnightCarryingDebtAndArchivingTheDay()
    {
        using var w = new World();
        var benji = w.Start(4);
        benji.ChangeCash(1000);
        World.Deal(benji, "Kyle Cooley", "ogkush", 5, 100);
        // These ticks record the cash baseline and then let the robbery be reconciled over several
        // passes.
        w.Tick();
        benji.TryRobDealer();
        w.Tick(4);
        // At 1:00 AM the calendar day has changed, but the sales day has not, so the deal still
        // belongs to business day 0.
        w.Clock(100);
        Assert.Equal(0, w.Mod.PhoneCurrentBusinessDay);
        Assert.Single(w.Mod.PhoneDealerSales(benji.GUID));
        // Sleeping past seven is what moves the business day to 1.
        TimeManager.Instance.Sleep();
        w.Tick();
        Assert.Equal(1, w.Mod.PhoneCurrentBusinessDay);
        Assert.Empty(w.Mod.PhoneDealerSales(benji.GUID));
        // The carryover is the day's 80 in sales (100 × 0.8) less its 540 loss: 80 − 540 = −460.
        Assert.Equal(-460m, w.Mod.PhoneDealerFinance(benji.GUID).Carryover);
        var archived = w.Mod.PhoneDailyGraph(benji.GUID, 7)[0];
        Assert.Equal(("D0", 80m, 540m, true), (archived.Label, archived.Sales, archived.Loss, archived.HasData));
    }

    [Fact]
    public void StockAndCashChangesReachTheDealerSnapshot()
    {
        using var w = new World();
        w.Load(1);
        var benji = w.Hire("Benji", "Coleman");
        // The dashboard is read and ticked once before any change, so the changes below arrive
        // against an existing snapshot.
        w.Mod.PhoneDealerDashboard();
        w.Tick();
        World.Stock(benji, "ogkush", "Jar", 3);
        w.Tick();
        // Three jars at five units each give 15 units.
        Assert.Equal(15, w.Mod.PhoneDealerDashboard().Single().InventoryUnits);
        benji.ChangeCash(50);
        w.Tick();
        Assert.Equal("$50.00", w.Mod.PhoneDealerDashboard().Single().CurrentCash);
    }

    [Fact]
    public void ALowStockNoticeIsSentAtTheThresholdAndClearedOnRestock()
    {
        using var w = new World();
        var benji = w.Start(2);
        w.Mod.PhoneDealerDashboard();
        w.Tick();
        Assert.Equal(0, w.Mod.PhoneUnreadLowStock);
        // Console output is captured to check the log line, and restored in finally even if the
        // deal throws.
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // Two jars are 10 units; selling 5 leaves 5, which reaches the low-stock threshold and
        // sends one notice.
        try { World.Deal(benji, "Kyle Cooley", "ogkush", 5, 75); w.Tick(); }
        finally { Console.SetOut(console); }
        Assert.Equal(1, w.Mod.PhoneUnreadLowStock);
        Assert.Contains("DealerReports: Benji Coleman is low on stock", log.ToString());
        // Restocking one jar lifts the stock back above the threshold and clears the unread
        // notice.
        World.Stock(benji, "ogkush", "Jar", 1);
        w.Tick();
        Assert.Equal(0, w.Mod.PhoneUnreadLowStock);
    }

    [Fact]
    public void AReportIsPostedAtItsSlotUnreadUntilReadAndTimesSkipTheUnreachableMorning()
    {
        using var w = new World();
        var benji = w.Start(4);
        World.Deal(benji, "Kyle Cooley", "ogkush", 5, 75);
        // The default daily slot is 3:00 AM, so nothing is posted at 2:59 and one report is posted
        // at 3:00.
        w.Clock(259);
        Assert.Equal(0, w.Mod.PhoneUnreadReports);
        w.Clock(300);
        Assert.Equal(1, w.Mod.PhoneUnreadReports);
        w.Mod.PhoneMarkReportRead(benji.GUID);
        Assert.Equal(0, w.Mod.PhoneUnreadReports);
        // Moving the time on by one hour gives 4:00 AM. The next step skips the unreachable
        // 4:01–6:59 stretch and lands on 7:00 AM.
        w.Mod.PhoneChangeTime(1, 0);
        Assert.Equal("4:00 AM", w.Mod.SelectedDailyTime);
        w.Mod.PhoneChangeTime(1, 0);
        Assert.Equal("7:00 AM", w.Mod.SelectedDailyTime);
    }

    [Fact]
    public void ARobberyIsRecordedWithTheCashAndItemsTaken()
    {
        using var w = new World();
        var benji = w.Start(2);
        benji.ChangeCash(100);
        w.Tick();
        benji.TryRobDealer();
        // Several ticks give the deferred robbery reconciliation time to run after the robbery
        // attempt.
        w.Tick(4);
        var robbery = Assert.Single(w.Mod.PhoneDealerRobberies(benji.GUID));
        Assert.Equal(50m, robbery.CashStolen);
        Assert.Equal(("OG Kush", 5), (Assert.Single(robbery.Items).Product, robbery.Items[0].Quantity));
        // Losses count only the stolen cash here, so they equal the 50 taken.
        Assert.Equal(50m, w.Mod.PhoneDealerFinance(benji.GUID).Losses);
    }

    [Fact]
    public void ThePhoneAppOpensOnItsBuiltLayoutSwitchesTabsAndChangesSettings()
    {
        using var w = new World();
        w.Load(1);
        w.Hire("Benji", "Coleman");
        var app = w.App();
        app.Open();
        w.Tick();
        Assert.Contains("DEALER OVERVIEW", World.Texts(app.Container.transform));
        // Taps go through the real buttons by object name, so these checks cover the built layout
        // as well as the settings it changes.
        w.Tap("NDR.TabSettings");
        var settings = World.Texts(app.Container.transform);
        Assert.Contains("REPORT INTERVAL", settings);
        Assert.DoesNotContain("DEALER OVERVIEW", settings);
        w.Tap("NDR.Cadence6");
        Assert.Equal(6, w.Mod.SelectedCadence);
    }

    [Fact]
    public void TheHomeIconShowsTheUnreadCount()
    {
        using var w = new World();
        var benji = w.Start(4);
        World.Deal(benji, "Kyle Cooley", "ogkush", 5, 75);
        var app = w.App();
        w.Clock(300);
        // The icon's texts are its label followed by the unread badge.
        Assert.Equal(new[] { "Dealer Reports", "1" }, World.Texts(app.AppIcon.transform));
        w.Mod.PhoneMarkReportRead(benji.GUID);
        w.Tick();
        // After the report is read and a tick runs, the badge is hidden and only the label
        // remains.
        Assert.Equal(new[] { "Dealer Reports" }, World.Texts(app.AppIcon.transform));
    }

    [Fact]
    public void FinanceGraphsShowHourlyAndDailyPointsAfterSalesAndARobbery()
    {
        using var w = new World();
        var benji = w.Start(4);
        w.Clock(930);
        World.Deal(benji, "Kyle Cooley", "ogkush", 5, 100);
        w.Clock(1115);
        World.Deal(benji, "Jessi Waters", "ogkush", 5, 50);
        w.Clock(1200);
        benji.TryRobDealer();
        w.Tick(4);
        var hourly = w.Mod.PhoneHourlyGraph(benji.GUID);
        // Hourly points start at 7:00 AM, so index 2 is the 9:00 hour. That hour's sales are 100 ×
        // 0.8 = 80.
        Assert.Equal(("9:00 AM", 80m, 60m), (hourly[2].Label, hourly[2].Sales, hourly[2].PositiveNet));
        // Index 4 is the 11:00 hour, where the 50 deal gives 50 × 0.8 = 40 in sales.
        Assert.Equal((40m, 0m), (hourly[4].Sales, hourly[4].PositiveNet));
        Assert.Equal(60m, hourly[5].Loss);
        var today = w.Mod.PhoneDailyGraph(benji.GUID, 7)[0];
        // The day totals 80 + 40 = 120 in sales, less a 60 loss, for a positive net of 60.
        Assert.Equal((120m, 60m, 60m), (today.Sales, today.Loss, today.PositiveNet));
    }
}
