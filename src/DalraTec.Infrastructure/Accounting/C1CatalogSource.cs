/*
 * Builds a catalog of product names and units from C1 stock data. Names are trimmed, blank ones
 * are skipped, and duplicates are dropped case-insensitively while first-seen order is kept.
 */
namespace DalraTec.Infrastructure.Accounting;

public sealed record C1Catalog(
    IReadOnlyList<string> Names,
    IReadOnlyDictionary<string, string> UnitByNormalizedName);

/// <summary>Danh mục Tên hàng và Dvt lấy từ dữ liệu tồn kho C1.</summary>
public static class C1CatalogSource
{
    public static C1Catalog From(C1StockLookup lookup)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var units = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in lookup.Products)
        {
            var name = (product.TenC1 ?? string.Empty).Trim();
            if (name.Length == 0) continue;
            if (seen.Add(name)) names.Add(name);
            var key = C1ExistingLookup.NormalizeName(name);
            // Units are keyed by normalized name, and only the first nonblank unit for a key is
            // kept.
            if (key.Length > 0 && !units.ContainsKey(key) && !string.IsNullOrWhiteSpace(product.Dvt))
                units[key] = product.Dvt.Trim();
        }

        return new C1Catalog(names, units);
    }

    public static C1Catalog Load(string c1Path, string account)
        => From(C1StockLookup.Load(c1Path, account));
}
