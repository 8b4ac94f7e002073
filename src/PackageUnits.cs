namespace NightlyDealerReports;

/// <summary>Package sizes in product units: a Baggie holds 1, a Jar 5 and a Brick 20.</summary>
public static class PackageUnits
{
    private static readonly (string Package, int Units)[] Sizes = { ("Baggie", 1), ("Jar", 5), ("Brick", 20) };

    public static int? SizeOf(string package) =>
        Sizes.Where(x => x.Package == package).Select(x => (int?)x.Units).FirstOrDefault();

    public static string PackageFromUnits(int units) =>
        Sizes.Where(x => x.Units == units).Select(x => x.Package).FirstOrDefault() ?? "Unknown";

    /// <summary>The first package named in the packaging hints, then the item hints, then the product name.</summary>
    public static string RecognizePackage(string packageHints, string itemHints, string product)
    {
        foreach (string hints in new[] { packageHints, itemHints, product })
            foreach (var size in Sizes)
                if ((hints ?? "").Contains(size.Package, StringComparison.OrdinalIgnoreCase)) return size.Package;
        return "Unknown";
    }

    /// <summary>"OG Kush (Jar)" gives "OG Kush" and 5. A name without a package in brackets is left as it is.</summary>
    public static bool TryParsePackagedName(string name, out string cleanProduct, out int units)
    {
        cleanProduct = name; units = 0;
        foreach (var size in Sizes)
        {
            string suffix = " (" + size.Package + ")";
            if (!name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) || name.Length == suffix.Length) continue;
            cleanProduct = name.Substring(0, name.Length - suffix.Length).Trim();
            units = size.Units;
            return true;
        }
        return false;
    }

    /// <summary>Sums each product over all its package sizes and keeps those at or below the threshold.</summary>
    public static List<(string Product, int TotalUnits)> LowStockProducts(IEnumerable<(string Product, int Units)> entries, int threshold) =>
        entries.GroupBy(x => x.Product, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Product: g.First().Product, TotalUnits: g.Sum(x => x.Units)))
            .Where(x => x.TotalUnits <= threshold).ToList();

    /// <summary>"1 Baggie", "3 Jars", "2 Bricks"; any other package reads "3 × package".</summary>
    public static string FormatPackages(int items, string package) =>
        SizeOf(package) is null ? $"{items} × {package}" : $"{items} {package}{(items == 1 ? "" : "s")}";
}
