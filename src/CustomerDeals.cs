namespace NightlyDealerReports;

/// <summary>Buyer names and the Activity list's line for one completed deal.</summary>
public static class CustomerDeals
{
    /// <summary>False for blank text and for the "Unknown" placeholder this mod writes.</summary>
    public static bool HasRealName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && !string.Equals(name.Trim(), "Unknown", StringComparison.OrdinalIgnoreCase);

    public static string Format(int time, string customer, IEnumerable<(string, int)> products, string description, decimal? gross)
    {
        string items = string.Join(", ", products.Select(p => $"{p.Item1} x{p.Item2}"));
        return $"{ClockDisplay.FormatHourMinute(time / 100, time % 100)} • {customer} • {(items.Length > 0 ? items : description)} • " +
            (gross is decimal known ? DealerCashFormat.Display(known) : "gross unknown");
    }
}
