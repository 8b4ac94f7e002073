/*
 * Defines the data behind the dealer reports: user settings, sale and robbery records, stock
 * snapshots, unread notices, per-day and per-hour finance rows, view models for the phone screens,
 * and a Ledger holding the stored lists together. Each class is a sealed set of auto-properties
 * with initializers, so an object made with new, or read by System.Text.Json from data missing a
 * field, keeps these defaults. Computed members derive from stored fields, and JsonIgnore members
 * hold Unity objects that stay out of the JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NightlyDealerReports;

public sealed class Settings
{
    public bool Enabled { get; set; } = true;
    public bool TrackingEnabled { get; set; } = true;
    public bool ClockReportsEnabled { get; set; } = true;
    public int CadenceHours { get; set; } = 24;
    /// <summary>
    /// With ReportMinute left at zero, the default report time is 3:00, given as separate hour and
    /// minute as HalfHourSchedule.MoveToReachableHalfHour takes them.
    /// </summary>
    public int ReportHour { get; set; } = 3;
    public int ReportMinute { get; set; }
    public bool Notify { get; set; } = true;
    public bool IncludeNoSaleDealers { get; set; } = true;
    public bool AppOnlyReports { get; set; } = true;
    public bool LowStockAlerts { get; set; } = true;
    public int LowStockThreshold { get; set; } = 5;
    public int HistoryRetentionDays { get; set; } = 30;
    public bool IncludeCustomerBreakdown { get; set; }
    public bool GraphDailyMode { get; set; }
    public bool GraphScaleAuto { get; set; } = true;
    public int GraphScaleMaximum { get; set; } = 2000;
}

public sealed class ProductRecord
{
    public string Product { get; set; } = "Unspecified";
    public int Quantity { get; set; }
}

public sealed class SaleRecord
{
    public string Key { get; set; } = "";
    public string DealerKey { get; set; } = "";
    public string Customer { get; set; } = "Unknown";
    public List<ProductRecord> Products { get; set; } = new();
    public string Description { get; set; } = "";
    /// <summary>
    /// The -1 defaults sit below zero, which HalfHourSchedule.ReconcileBucket rejects, so an unset
    /// sale day cannot fall into a real bucket there.
    /// </summary>
    public int BusinessDay { get; set; } = -1;
    public long BusinessMinute { get; set; } = -1;
    public int Day { get; set; }
    public int Time { get; set; }
    public int Quantity { get; set; }
    public decimal Gross { get; set; }
    /// <summary>
    /// Defaults to true, so a record read without this field counts its Gross as known.
    /// </summary>
    public bool GrossKnown { get; set; } = true;
    public decimal? EstimatedPlayerShare { get; set; }
}

public sealed class DealerStockEntry
{
    public string Product { get; set; } = "";
    public string Package { get; set; } = "";
    public int Items { get; set; }
    public int? UnitsPerItem { get; set; }
    /// <summary>
    /// Null whenever UnitsPerItem is unknown; otherwise Items times UnitsPerItem, for example 3
    /// items of 5 units each gives 15.
    /// </summary>
    public int? ProductUnits => UnitsPerItem is { } units ? Items * units : null;
    /// <summary>
    /// Left out of JSON, so after loading Icon is null until code assigns a sprite again.
    /// </summary>
    [JsonIgnore] public UnityEngine.Sprite? Icon { get; set; }
}

public sealed class DealerInventorySnapshot
{
    public List<DealerStockEntry> Entries { get; set; } = new();
    public int TotalUnits { get; set; }
    public bool Reliable { get; set; }
    public List<string> Warnings { get; set; } = new();
}

public sealed class InAppReportNotice
{
    public string DealerKey { get; set; } = "";
    public int BusinessDay { get; set; }
    public int SlotMinute { get; set; }
    public bool HasNewSales { get; set; } = true;
    public bool Read { get; set; }
}

public sealed class LowStockNotice
{
    public string DealerKey { get; set; } = "";
    public string Product { get; set; } = "";
    public int BusinessDay { get; set; }
    public int Units { get; set; }
    public bool Read { get; set; }
}

public sealed class DealerDashboardView
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Deals { get; set; }
    public int Units { get; set; }
    /// <summary>
    /// Display strings rather than numbers; they read Unavailable until filled in.
    /// </summary>
    public string Gross { get; set; } = "Unavailable";
    public string PlayerShare { get; set; } = "Unavailable";
    public string CurrentCash { get; set; } = "Unavailable";
    public List<string> ProductLines { get; set; } = new();
    public List<string> InventoryLines { get; set; } = new();
    /// <summary>
    /// Not serialized, so a saved view keeps only the text in InventoryLines, not the entries or
    /// their icons.
    /// </summary>
    [JsonIgnore] public List<DealerStockEntry> InventoryEntries { get; set; } = new();
    public int InventoryUnits { get; set; }
    public bool InventoryReliable { get; set; }
    public List<string> LowStockProductNames { get; set; } = new();
    public bool LowStock { get; set; }
    public string LatestReportTime { get; set; } = "";
    public string LatestUnreadReportTime { get; set; } = "";
    public int UnreadReports { get; set; }
    public int UnreadLowStock { get; set; }
    public List<string> CustomerLines { get; set; } = new();
}

public sealed class DeliveryRecord
{
    public string DealerKey { get; set; } = "";
    public int BusinessDay { get; set; }
    public int SlotMinute { get; set; }
    public int CadenceHours { get; set; }
}

public sealed class DealerDailyFinance
{
    public string DealerKey { get; set; } = "";
    public int BusinessDay { get; set; }
    public decimal Gross { get; set; }
    public decimal Earnings { get; set; }
    public decimal RobberyLoss { get; set; }
    public decimal CarryoverAtStart { get; set; }
    public bool PartialEarnings { get; set; }
}

public sealed class DealerHourlyLoss
{
    public string DealerKey { get; set; } = "";
    public int BusinessDay { get; set; }
    public int Hour { get; set; }
    public long BusinessMinute { get; set; } = -1;
    public decimal Amount { get; set; }
}

public sealed class RobberyRecord
{
    public string Id { get; set; } = "";
    public string DealerKey { get; set; } = "";
    public int BusinessDay { get; set; }
    public int Time { get; set; }
    public long BusinessMinute { get; set; }
    public decimal CashStolen { get; set; }
    public List<ProductRecord> Items { get; set; } = new();
}

public sealed class DealerFinancePoint
{
    public string Label { get; set; } = "";
    public decimal Sales { get; set; }
    public decimal Loss { get; set; }
    /// <summary>
    /// Sales minus Loss, for example 120 minus 30 gives 90; read-only, so it is recomputed rather
    /// than restored from JSON, while PositiveNet is stored on its own.
    /// </summary>
    public decimal Net => Sales - Loss;
    public decimal PositiveNet { get; set; }
    public bool Partial { get; set; }
    /// <summary>
    /// Defaults to true, so a point counts as having data unless code clears it.
    /// </summary>
    public bool HasData { get; set; } = true;
}

public sealed class DealerFinanceView
{
    public decimal Gross { get; set; }
    public decimal PlayerEarnings { get; set; }
    public decimal DealerCut { get; set; }
    public decimal Losses { get; set; }
    public decimal Carryover { get; set; }
    /// <summary>
    /// Carryover plus PlayerEarnings minus Losses, for example -50 + 200 - 30 = 120; Gross and
    /// DealerCut do not enter the result.
    /// </summary>
    public decimal FinalResult => Carryover + PlayerEarnings - Losses;
    public bool PartialEarnings { get; set; }
    public int Deals { get; set; }
    public int Units { get; set; }
}

public sealed class Ledger
{
    public int SchemaVersion { get; set; }
    public int DayIdBasis { get; set; }
    /// <summary>
    /// Starts at -1, as do the two LastObserved fields, a value no non-negative day or clock
    /// reading can take.
    /// </summary>
    public int BusinessDayId { get; set; } = -1;
    public List<DealerDailyFinance> UnalignedDailyHistory { get; set; } = new();
    public List<int> UnalignedCompletedDays { get; set; } = new();
    public int LastObservedRawDay { get; set; } = -1;
    public int LastObservedHhmm { get; set; } = -1;
    public List<SaleRecord> Sales { get; set; } = new();
    public List<DeliveryRecord> Deliveries { get; set; } = new();
    public List<InAppReportNotice> ReportNotices { get; set; } = new();
    public List<LowStockNotice> LowStockNotices { get; set; } = new();
    public List<DealerDailyFinance> DailyHistory { get; set; } = new();
    public List<int> ObservedCompletedDays { get; set; } = new();
    public List<DealerHourlyLoss> CurrentDayLosses { get; set; } = new();
    public List<RobberyRecord> CurrentDayRobberies { get; set; } = new();
    /// <summary>
    /// Keys match by ordinal comparison, so dealer keys that differ only in letter case are kept as
    /// separate entries.
    /// </summary>
    public Dictionary<string, decimal> CarryoverDeficits { get; set; } = new(StringComparer.Ordinal);
}
