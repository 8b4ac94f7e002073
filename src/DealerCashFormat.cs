using System.Globalization;

namespace NightlyDealerReports;

public static class DealerCashFormat
{
    /// <summary>Money as the dashboard shows it: 1234.5 reads "$1,234.50".</summary>
    public static string Display(decimal cash) => "$" + cash.ToString("#,##0.00", CultureInfo.InvariantCulture);
}
