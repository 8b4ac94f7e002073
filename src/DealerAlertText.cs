namespace NightlyDealerReports;

public static class DealerAlertText
{
    /// <summary>The low-stock notice's subtitle: each dealer named once; empty when there are none.</summary>
    public static string FormatLowStock(IEnumerable<(string Key, string Name)> dealers)
    {
        var names = dealers.GroupBy(d => d.Key, StringComparer.Ordinal).Select(g => g.First().Name).ToList();
        return names.Count switch
        {
            0 => "",
            1 => names[0] + " is low on stock",
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1] + " are low on stock"
        };
    }
}
